/*
 * Keeps one photo ID card request as two fixed-length string arrays, one for patient fields and
 * one for card fields, each slot addressed by a position in a private enum. A new request has an
 * empty string in every slot, Waiting status and zero attempts, and a lazily created shared
 * instance lets the workstation reuse one object. ParsePIMS fills both arrays from a list of
 * caret-separated reply lines, pulling each value through getPIMSDataField by line tag and
 * position. It then stamps the machine, the configured user, the version and the current times. It
 * stops early when the reply message says the person is not in the database.
 */
using System;
using System.Collections.Generic;

namespace PICSWorkstation
{
    /// <summary>
    ///  Holds the patient and card data of a request, with a shared singleton instance.
    /// </summary>
    public class Request
    {

        #region **** Field/Property Declarations ----------------------------

        /// <summary>
        /// Zero means no error bits are set; the constructor starts both error masks at this value.
        /// </summary>
        public const int DEFAULT_DATA_ERROR = 0;

        /// <summary>
        /// Slot positions in PatientData. The 21 values 0 through 20 match the array size made in
        /// the constructor, so a new member also needs a larger array.
        /// </summary>
        private enum PatientField
        {
            CODE_SOURCE = 0,
            INFO_FULL_NAME = 1,
            NAME_PSEUDONYM = 2,
            NAME_PREFIX = 3,
            NAME_SUFFIX = 4,
            NAME_LAST2 = 5,
            NAME_MIDDLE = 6,
            NAME_DEGREE = 7,
            NAME_LAST1 = 8,
            INFO_MEDICALID = 9,
            CODE_SERVER = 10,
            EXT_ID_INTERNAL = 11,
            EXT_ID_EXTERNAL = 12,
            VISTA_LOCAL_PTR = 13,
            PATH_ONSERVER = 14,
            PATH_ONSITE = 15,
            PATH_OFFSITE = 16,
            EXT_ID_TYPE = 17,
            INFO_TYPE = 18,
            NAME_FIRST = 19,
            INFO_TRACKID = 20
        }

        /// <summary>
        /// Slot positions in CardData. The 30 values 0 through 29 match the array size of 30, so
        /// adding a member means growing the array too.
        /// </summary>
        private enum CardField
        {
            CODE_SOURCE = 0,
            PIMS_CID = 1,
            LASTPIMS_SITE = 2,
            CODE_COMPUTER = 3,
            CODE_VISTA = 4,
            DATA_SOURCE = 5,
            CODE_CARDPTR = 6,
            CODE_XMLPATH = 7,
            CODE_TIUIEN = 8,
            CODE_USERDUZ = 9,
            DATE_CODEDATE = 10,
            CODE_CAPTUREBOX = 11,
            PMIS_CODE = 12,
            DATE_STUDYDATE = 13,
            TIU_SECONDREVIEW = 14,
            TIU_EXTERNAL = 15,
            TIU_PATIENTQUEUE = 16,
            TIU_HOSPITALCARD = 17,
            TIU_BOXNUMBER = 18,
            TIU_VISITVAS = 19,
            DATE_VISITDATE = 20,
            CODE_NOTEIEN = 21,
            PIMS_MPICHECKSUM = 22,
            LASTPIMS_LASTFIRST = 23,
            LASTPIMS_MPICODE = 24,
            PIMS_SITENAME = 25,
            SYS_MDWSUSRNT = 26,
            PIMS_TYPE_SC = 27,
            PIMS_TYPE_REMARK = 28,
            SYS_MDWSVERS = 29
        }

        public int RequestID;

        /// <summary>
        /// Set by ParsePIMS from the reply's message line and read back through PimsMsg, so a
        /// caller can show the message text after a failed lookup.
        /// </summary>
        private string pimsMsg;

        public int Status;

        public System.DateTime RequestDate;

        public System.DateTime LastAttemptDate;

        /// <summary>
        /// Used to hold a bitmask of any errors associated with the patient data.
        /// </summary>
        public long PatientDataError;

        /// <summary>
        /// Used to hold a bitmask of any errors associated with the card data.
        /// </summary>
        public long CardDataError;

        public int AttemptCount;

        public string LastAttemptByUserNT;

        public string[] PatientData;

        public string[] CardData;

        public string PimsMsg
        {
            get { return pimsMsg; }
            set { pimsMsg = value; }
        }

        #endregion

        #region **** Constructors/Destructors -------------------------------

        /// <summary>
        /// Starts with RequestID -1, Waiting status, both times set to now and every data slot an
        /// empty string, so readers of the arrays get empty strings rather than nulls before any
        /// parse.
        /// </summary>
        public Request()
        {

            this.RequestID = -1;
            this.Status = (int)RequestStatus.eRequestState.Waiting;
            this.RequestDate = DateTime.Now;
            this.LastAttemptDate = DateTime.Now;
            this.PatientDataError = DEFAULT_DATA_ERROR;
            this.CardDataError = DEFAULT_DATA_ERROR;
            this.AttemptCount = 0;
            this.LastAttemptByUserNT = "";

            PatientData = new string[21];
            for (int index = 0; index < PatientData.Length; index++)
            {
                PatientData[index] = "";
            }

            CardData = new string[30];
            for (int index = 0; index < CardData.Length; index++)
            {
                CardData[index] = "";
            }
        }

        #endregion

        #region **** Singleton Code -----------------------------------------

        private static Request singleton = null;

        /// <summary>
        /// Creates the shared Request on the first call and returns that same object afterwards, so
        /// its data carries over between uses until ClearDataElements or ParsePIMS overwrites it.
        /// </summary>
        public static Request GetSingleton()
        {
            if (singleton == null)
            {
                singleton = new Request();
            }

            return singleton;
        }

        #endregion

        /// <summary>
        /// Blanks every patient and card slot but leaves the ID, status, dates, error masks and
        /// attempt count untouched, and keeps both arrays at their sizes.
        /// </summary>
        public void ClearDataElements()
        {
            for (int index = 0; index < PatientData.Length; index++)
            {
                PatientData[index] = "";
            }

            for (int index = 0; index < CardData.Length; index++)
            {
                CardData[index] = "";
            }
        }

        /// <summary>
        /// An out-of-range index is ignored without error and leaves the array unchanged.
        /// </summary>
        public void addPatientData(string patientData, int index)
        {

            if (index >= 0 && index < PatientData.Length)
            {
                PatientData[index] = patientData;
            }
        }

        /// <summary>
        /// Returns an empty string for an out-of-range index, the same value an unset slot holds,
        /// so an empty result may mean either.
        /// </summary>
        public string getPatientData(int index)
        {

            if (index >= 0 && index < PatientData.Length)
            {
                return PatientData[index];
            }

            return "";
        }

        /// <summary>
        /// Card counterpart of addPatientData: it writes only when the index is in range and
        /// otherwise does nothing.
        /// </summary>
        public void cardData(string cardData, int index)
        {

            if (index >= 0 && index < CardData.Length)
            {
                CardData[index] = cardData;
            }
        }

        /// <summary>
        /// Gives an empty string for any index outside 0 to 29.
        /// </summary>
        public string getCardData(int index)
        {

            if (index >= 0 && index < CardData.Length)
            {
                return CardData[index];
            }

            return "";
        }


        /// <summary>
        /// Each getPIMSDataField call throws if its tagged line is absent or too short. The reply
        /// must therefore carry RESULT, MSG, NAME, NAME1, TYPE, PATAS, PATAZ, MPI and SITE lines
        /// for this method to finish, while an empty list yields empty fields throughout. Returns
        /// false only for the not-found message, and true after all slots are written.
        /// </summary>
        public bool ParsePIMS(List<string> pimsData)
        {

            CardData[(int)CardField.PMIS_CODE] = getPIMSDataField("<RESULT>", (int)PIMSData.CODE_MSG_LINE, pimsData);
            getPIMSDataField("<RESULT>", (int)PIMSData.TRANSACTION_ID_LINE, pimsData);
            pimsMsg = getPIMSDataField("<MSG>", (int)PIMSData.MSG_LINE1, pimsData);

            // The result code and message are stored before this check, so on a not-found reply
            // the card result slot and PimsMsg are set while the patient slots keep their earlier
            // values.
            if (pimsMsg.Contains("Unable to find veteran in the database"))
            {
                return false;
            }

            PatientData[(int)PatientField.CODE_SOURCE] = "CN=Veterans";
            PatientData[(int)PatientField.NAME_FIRST] = getPIMSDataField("<NAME>", (int)PIMSData.FULL_NAME_LINE_FIRST, pimsData);
            PatientData[(int)PatientField.NAME_MIDDLE] = getPIMSDataField("<NAME>", (int)PIMSData.FULL_NAME_LINE_MIDDLE, pimsData);
            PatientData[(int)PatientField.NAME_LAST1] = getPIMSDataField("<NAME>", (int)PIMSData.FULL_NAME_LINE_LAST, pimsData);
            PatientData[(int)PatientField.NAME_LAST2] = getPIMSDataField("<NAME1>", (int)PIMSData.LAST_NAME_LINE, pimsData);
            PatientData[(int)PatientField.NAME_PREFIX] = getPIMSDataField("<NAME1>", (int)PIMSData.PRFIX_LINE, pimsData);
            PatientData[(int)PatientField.NAME_SUFFIX] = getPIMSDataField("<NAME1>", (int)PIMSData.SUFIX_LINE, pimsData);
            PatientData[(int)PatientField.NAME_DEGREE] = getPIMSDataField("<NAME1>", (int)PIMSData.DEGREE_LINE, pimsData);
            PatientData[(int)PatientField.NAME_PSEUDONYM] = getPIMSDataField("<NAME1>", (int)PIMSData.PSEUDONYM_LINE, pimsData);
            // Built after NAME_MIDDLE and NAME_LAST2 are read; for middle A and last2 B the result
            // is A-B.
            PatientData[(int)PatientField.INFO_FULL_NAME] = PatientData[(int)PatientField.NAME_MIDDLE] + "-" + PatientData[(int)PatientField.NAME_LAST2];

            PatientData[(int)PatientField.INFO_TYPE] = getPIMSDataField("<TYPE>", (int)PIMSData.MILITARY_STATUS_LINE, pimsData);
            CardData[(int)CardField.PIMS_TYPE_SC] = getPIMSDataField("<TYPE>", (int)PIMSData.SERVICE_CONNECTED_LINE, pimsData);
            CardData[(int)CardField.PIMS_TYPE_REMARK] = getPIMSDataField("<TYPE>", (int)PIMSData.TYPE_REMARK_LINE, pimsData);

            PatientData[(int)PatientField.PATH_ONSERVER] = getPIMSDataField("<PATAS>", (int)PIMSData.ON_SERVER_LINE, pimsData);
            PatientData[(int)PatientField.PATH_ONSITE] = getPIMSDataField("<PATAS>", (int)PIMSData.ON_SITE_LINE, pimsData);
            PatientData[(int)PatientField.PATH_OFFSITE] = getPIMSDataField("<PATAS>", (int)PIMSData.OFF_SITE_LINE, pimsData);

            PatientData[(int)PatientField.EXT_ID_INTERNAL] = getPIMSDataField("<PATAZ>", (int)PIMSData.INTERNAL_ID_LINE, pimsData);
            PatientData[(int)PatientField.EXT_ID_EXTERNAL] = getPIMSDataField("<PATAZ>", (int)PIMSData.EXTERNAL_ID_LINE, pimsData);
            PatientData[(int)PatientField.EXT_ID_TYPE] = getPIMSDataField("<PATAZ>", (int)PIMSData.EXTERNAL_ID_TYPE_LINE, pimsData);

            PatientData[(int)PatientField.INFO_MEDICALID] = getPIMSDataField("<MPI>", (int)PIMSData.MPI_LINE1, pimsData);
            CardData[(int)CardField.PIMS_MPICHECKSUM] = getPIMSDataField("<MPI>", (int)PIMSData.MPI_LINE2, pimsData);
            CardData[(int)CardField.PIMS_CID] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_LINE1, pimsData);
            // The chained assignment stores the site value both in the card slot and in
            // ConfigSettings.LocationNumber, so parsing also changes a shared setting.
            ConfigSettings.LocationNumber = CardData[(int)CardField.LASTPIMS_SITE] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_LINE2, pimsData);
            CardData[(int)CardField.PIMS_SITENAME] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_LINE3, pimsData);

            PatientData[(int)PatientField.CODE_SERVER] = ConfigSettings.PicturePath;
            // Must follow the CODE_SOURCE and INFO_FULL_NAME assignments, since both are passed in
            // to build the tracking ID.
            PatientData[(int)PatientField.INFO_TRACKID] = NCMDInterface.GenerateTrackingID(PatientData[(int)PatientField.CODE_SOURCE], PatientData[(int)PatientField.INFO_FULL_NAME], false);

            PatientData[(int)PatientField.VISTA_LOCAL_PTR] = "";
            // Same middle-dash-last2 joining as INFO_FULL_NAME.
            CardData[(int)CardField.LASTPIMS_LASTFIRST] = PatientData[(int)PatientField.NAME_MIDDLE] + "-" + PatientData[(int)PatientField.NAME_LAST2];

            CardData[(int)CardField.CODE_SOURCE] = "CN=Cards";
            // Copies the medical ID read above, so this line must stay after that read.
            CardData[(int)CardField.LASTPIMS_MPICODE] = PatientData[(int)PatientField.INFO_MEDICALID];
            CardData[(int)CardField.CODE_COMPUTER] = Environment.MachineName;
            CardData[(int)CardField.CODE_VISTA] = ConfigSettings.UserVistA;
            CardData[(int)CardField.DATA_SOURCE] = "REQUEST";
            CardData[(int)CardField.CODE_CARDPTR] = "";
            CardData[(int)CardField.CODE_XMLPATH] = "";
            CardData[(int)CardField.CODE_TIUIEN] = "";
            CardData[(int)CardField.CODE_USERDUZ] = "";

            // Eight digits for the local year, month and day; the study date below adds hours,
            // minutes and seconds in 24-hour form, giving fourteen digits.
            CardData[(int)CardField.DATE_CODEDATE] = DateTime.Now.ToString("yyyyMMdd");
            CardData[(int)CardField.CODE_CAPTUREBOX] = ConfigSettings.UserVistA;
            CardData[(int)CardField.DATE_STUDYDATE] = DateTime.Now.ToString("yyyyMMddHHmmss");

            CardData[(int)CardField.TIU_SECONDREVIEW] = "";
            CardData[(int)CardField.TIU_EXTERNAL] = "";
            CardData[(int)CardField.TIU_PATIENTQUEUE] = "";
            CardData[(int)CardField.TIU_HOSPITALCARD] = "";
            CardData[(int)CardField.TIU_BOXNUMBER] = "";
            CardData[(int)CardField.TIU_VISITVAS] = "";
            CardData[(int)CardField.DATE_VISITDATE] = "";
            // The note slot gets 0 while the other TIU and visit slots are blanked.
            CardData[(int)CardField.CODE_NOTEIEN] = "0";

            CardData[(int)CardField.SYS_MDWSUSRNT] = ConfigSettings.UserNT;
            CardData[(int)CardField.SYS_MDWSVERS] = ConfigSettings.AppVersion;

            return true;
        }

        /// <summary>
        /// Finds the first line whose text contains fieldName, ignoring case, splits it on carets
        /// and returns the token after the line name. For a line &lt;NAME&gt;^A^B^C and fieldIndex
        /// 1, the index becomes 2 and the result is B. The closing bracket in each tag keeps
        /// &lt;NAME&gt; from matching a &lt;NAME1&gt; line.
        /// </summary>
        private string getPIMSDataField(string fieldName, int fieldIndex, List<string> pimsData)
        {

            bool sawLine = false;

            // Empty PIMS data shouldn't happen, but can.
            if (pimsData.Count > 0)
            {
                // The 0th field is the data line name, so we need to increase the fieldIndex.
                fieldIndex += 1;

                // Only the first matching line is used; later lines with the same tag are never
                // read.
                foreach (string pimsLine in pimsData)
                {

                    // Compare case insensitive since we can't control PIMS.
                    if (pimsLine.ToLower().Contains(fieldName.ToLower()) == true)
                    {

                        sawLine = true;

                        // Try to protect against fields being missing from the records.
                        string[] tokens = pimsLine.Split('^');

                        // A matching line with too few tokens throws rather than returning empty,
                        // and the message names the index and the line's first token.
                        if ((fieldIndex >= 0) && (fieldIndex < tokens.Length))
                        {
                            return tokens[fieldIndex];
                        }
                        else
                        {
                            throw new Exception("Invalid field index at Request.getDataField()! \n field Index: " +
                                                fieldIndex + "\n Dataline type: " + tokens[0]);
                        }
                    }
                }

                // A non-empty reply with no line carrying the tag is treated as an error.
                if (sawLine == false)
                {
                    throw new Exception("Invalid data line type at Request.getDataField()! \n requested type: " +
                                        fieldName);
                }

                return "";
            }
            else
            {
                return "";
            }
        }
    }
}
