/*
 * Field positions in the lines of a PIMS reply, counted from the first field after the line's tag.
 */
namespace PICSWorkstation
{
    public enum PIMSData
    {
        // <RESULT>^code^transaction id
        CODE_MSG_LINE = 0,
        TRANSACTION_ID_LINE = 1,
        // <MSG>^message
        MSG_LINE1 = 0,
        // <NAME>^full name^SSN^date of birth
        FULL_NAME_LINE_FIRST = 0,
        FULL_NAME_LINE_MIDDLE = 1,
        FULL_NAME_LINE_LAST = 2,
        // <NAME1>^family^given^middle^suffix^prefix
        LAST_NAME_LINE = 0,
        PRFIX_LINE = 1,
        SUFIX_LINE = 2,
        DEGREE_LINE = 3,
        PSEUDONYM_LINE = 4,
        // <TYPE>^service connected^POW^purple heart
        MILITARY_STATUS_LINE = 0,
        SERVICE_CONNECTED_LINE = 1,
        TYPE_REMARK_LINE = 2,
        // <PATAS>^street 1^street 2^street 3
        ON_SERVER_LINE = 0,
        ON_SITE_LINE = 1,
        OFF_SITE_LINE = 2,
        // <PATAZ>^city^state^zip
        INTERNAL_ID_LINE = 0,
        EXTERNAL_ID_LINE = 1,
        EXTERNAL_ID_TYPE_LINE = 2,
        // <MPI>^ICN^DFN
        MPI_LINE1 = 0,
        MPI_LINE2 = 1,
        // <SITE>^location^location number^VISN
        SITE_LINE1 = 0,
        SITE_LINE2 = 1,
        SITE_LINE3 = 2
    }
}
