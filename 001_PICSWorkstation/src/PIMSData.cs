/*
 * Field positions in the lines of a PIMS reply, counted from the first field after the line's tag.
 */
namespace PICSWorkstation
{
    public enum PIMSData
    {
        // <RESULT>^code^transaction id
        RESULT_CODE = 0,
        RESULT_TRANSACTION_ID = 1,
        // <MSG>^message
        MSG_TEXT = 0,
        // <NAME>^full name^SSN^date of birth
        NAME_FULL_NAME = 0,
        NAME_SSN = 1,
        NAME_DATE_OF_BIRTH = 2,
        // <NAME1>^family^given^middle^suffix^prefix
        NAME1_FAMILY = 0,
        NAME1_GIVEN = 1,
        NAME1_MIDDLE = 2,
        NAME1_SUFFIX = 3,
        NAME1_PREFIX = 4,
        // <TYPE>^service connected^POW^purple heart
        TYPE_SERVICE_CONNECTED = 0,
        TYPE_POW = 1,
        TYPE_PURPLE_HEART = 2,
        // <PATAS>^street 1^street 2^street 3
        PATAS_STREET1 = 0,
        PATAS_STREET2 = 1,
        PATAS_STREET3 = 2,
        // <PATAZ>^city^state^zip
        PATAZ_CITY = 0,
        PATAZ_STATE = 1,
        PATAZ_ZIP = 2,
        // <MPI>^ICN^DFN
        MPI_ICN = 0,
        MPI_DFN = 1,
        // <SITE>^location^location number^VISN
        SITE_LOCATION = 0,
        SITE_LOCATION_NUMBER = 1,
        SITE_VISN = 2
    }
}
