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
            LeafPath = 0,
            NameOfPatient = 1,
            NamePrefix = 2,
            GivenName = 3,
            MiddleName = 4,
            FamilyName = 5,
            SSN = 6,
            NameSuffix = 7,
            DateOfBirth = 8,
            ICN = 9,
            PicturePath = 10,
            City = 11,
            State = 12,
            Email = 13,
            Address1 = 14,
            Address2 = 15,
            Address3 = 16,
            Zip = 17,
            ServiceConnect = 18,
            Full_Name = 19,
            ImageTrackingID = 20
        }

        /// <summary>
        /// Slot positions in CardData. The 30 values 0 through 29 match the array size of 30, so
        /// adding a member means growing the array too.
        /// </summary>
        private enum CardField
        {
            LeafPath = 0,
            Location = 1,
            LocationNumber = 2,
            Station = 3,
            IssuerVistA = 4,
            Card_Status = 5,
            Version = 6,
            Type = 7,
            Manufacturer = 8,
            ExpirationDate = 9,
            StatusChangeDate = 10,
            StatusChangeBy = 11,
            PrintReleaseStatus = 12,
            WorkstationRequestDate = 13,
            RequestFileDate = 14,
            RequestFilename = 15,
            AckReceiptDate = 16,
            AckFilename = 17,
            AcceptRejectCode = 18,
            CompletedDate = 19,
            CompletedFilename = 20,
            TransmitAttempts = 21,
            VetDFN = 22,
            NameOfCard = 23,
            Card_ICN = 24,
            VISN = 25,
            IssuerNT = 26,
            POW = 27,
            PurpleHeart = 28,
            ClientVersion = 29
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
        public void addCardData(string cardData, int index)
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

            CardData[(int)CardField.PrintReleaseStatus] = getPIMSDataField("<RESULT>", (int)PIMSData.RESULT_CODE, pimsData);
            getPIMSDataField("<RESULT>", (int)PIMSData.RESULT_TRANSACTION_ID, pimsData);
            pimsMsg = getPIMSDataField("<MSG>", (int)PIMSData.MSG_TEXT, pimsData);

            // The result code and message are stored before this check, so on a not-found reply
            // the card result slot and PimsMsg are set while the patient slots keep their earlier
            // values.
            if (pimsMsg.Contains("Unable to find veteran in the database"))
            {
                return false;
            }

            PatientData[(int)PatientField.LeafPath] = "CN=Veterans";
            PatientData[(int)PatientField.Full_Name] = getPIMSDataField("<NAME>", (int)PIMSData.NAME_FULL_NAME, pimsData);
            PatientData[(int)PatientField.SSN] = getPIMSDataField("<NAME>", (int)PIMSData.NAME_SSN, pimsData);
            PatientData[(int)PatientField.DateOfBirth] = getPIMSDataField("<NAME>", (int)PIMSData.NAME_DATE_OF_BIRTH, pimsData);
            PatientData[(int)PatientField.FamilyName] = getPIMSDataField("<NAME1>", (int)PIMSData.NAME1_FAMILY, pimsData);
            PatientData[(int)PatientField.GivenName] = getPIMSDataField("<NAME1>", (int)PIMSData.NAME1_GIVEN, pimsData);
            PatientData[(int)PatientField.MiddleName] = getPIMSDataField("<NAME1>", (int)PIMSData.NAME1_MIDDLE, pimsData);
            PatientData[(int)PatientField.NameSuffix] = getPIMSDataField("<NAME1>", (int)PIMSData.NAME1_SUFFIX, pimsData);
            PatientData[(int)PatientField.NamePrefix] = getPIMSDataField("<NAME1>", (int)PIMSData.NAME1_PREFIX, pimsData);
            // Built after SSN and FamilyName are read; for SSN A and family name B the result
            // is A-B.
            PatientData[(int)PatientField.NameOfPatient] = PatientData[(int)PatientField.SSN] + "-" + PatientData[(int)PatientField.FamilyName];

            PatientData[(int)PatientField.ServiceConnect] = getPIMSDataField("<TYPE>", (int)PIMSData.TYPE_SERVICE_CONNECTED, pimsData);
            CardData[(int)CardField.POW] = getPIMSDataField("<TYPE>", (int)PIMSData.TYPE_POW, pimsData);
            CardData[(int)CardField.PurpleHeart] = getPIMSDataField("<TYPE>", (int)PIMSData.TYPE_PURPLE_HEART, pimsData);

            PatientData[(int)PatientField.Address1] = getPIMSDataField("<PATAS>", (int)PIMSData.PATAS_STREET1, pimsData);
            PatientData[(int)PatientField.Address2] = getPIMSDataField("<PATAS>", (int)PIMSData.PATAS_STREET2, pimsData);
            PatientData[(int)PatientField.Address3] = getPIMSDataField("<PATAS>", (int)PIMSData.PATAS_STREET3, pimsData);

            PatientData[(int)PatientField.City] = getPIMSDataField("<PATAZ>", (int)PIMSData.PATAZ_CITY, pimsData);
            PatientData[(int)PatientField.State] = getPIMSDataField("<PATAZ>", (int)PIMSData.PATAZ_STATE, pimsData);
            PatientData[(int)PatientField.Zip] = getPIMSDataField("<PATAZ>", (int)PIMSData.PATAZ_ZIP, pimsData);

            PatientData[(int)PatientField.ICN] = getPIMSDataField("<MPI>", (int)PIMSData.MPI_ICN, pimsData);
            CardData[(int)CardField.VetDFN] = getPIMSDataField("<MPI>", (int)PIMSData.MPI_DFN, pimsData);
            CardData[(int)CardField.Location] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_LOCATION, pimsData);
            // The chained assignment stores the site value both in the card slot and in
            // ConfigSettings.LocationNumber, so parsing also changes a shared setting.
            ConfigSettings.LocationNumber = CardData[(int)CardField.LocationNumber] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_LOCATION_NUMBER, pimsData);
            CardData[(int)CardField.VISN] = getPIMSDataField("<SITE>", (int)PIMSData.SITE_VISN, pimsData);

            PatientData[(int)PatientField.PicturePath] = ConfigSettings.PicturePath;
            // Must follow the LeafPath and NameOfPatient assignments, since both are passed in
            // to build the tracking ID.
            PatientData[(int)PatientField.ImageTrackingID] = NCMDInterface.GenerateTrackingID(PatientData[(int)PatientField.LeafPath], PatientData[(int)PatientField.NameOfPatient], false);

            PatientData[(int)PatientField.Email] = "";
            // Same SSN-dash-family-name joining as NameOfPatient.
            CardData[(int)CardField.NameOfCard] = PatientData[(int)PatientField.SSN] + "-" + PatientData[(int)PatientField.FamilyName];

            CardData[(int)CardField.LeafPath] = "CN=Cards";
            // Copies the ICN read above, so this line must stay after that read.
            CardData[(int)CardField.Card_ICN] = PatientData[(int)PatientField.ICN];
            CardData[(int)CardField.Station] = Environment.MachineName;
            CardData[(int)CardField.IssuerVistA] = ConfigSettings.UserVistA;
            CardData[(int)CardField.Card_Status] = "REQUEST";
            CardData[(int)CardField.Version] = "";
            CardData[(int)CardField.Type] = "";
            CardData[(int)CardField.Manufacturer] = "";
            CardData[(int)CardField.ExpirationDate] = "";

            // Eight digits for the local year, month and day; the workstation request date below
            // adds hours, minutes and seconds in 24-hour form, giving fourteen digits.
            CardData[(int)CardField.StatusChangeDate] = DateTime.Now.ToString("yyyyMMdd");
            CardData[(int)CardField.StatusChangeBy] = ConfigSettings.UserVistA;
            CardData[(int)CardField.WorkstationRequestDate] = DateTime.Now.ToString("yyyyMMddHHmmss");

            CardData[(int)CardField.RequestFileDate] = "";
            CardData[(int)CardField.RequestFilename] = "";
            CardData[(int)CardField.AckReceiptDate] = "";
            CardData[(int)CardField.AckFilename] = "";
            CardData[(int)CardField.AcceptRejectCode] = "";
            CardData[(int)CardField.CompletedDate] = "";
            CardData[(int)CardField.CompletedFilename] = "";
            // TransmitAttempts gets 0 while the file, acknowledgement and completion slots are blanked.
            CardData[(int)CardField.TransmitAttempts] = "0";

            CardData[(int)CardField.IssuerNT] = ConfigSettings.UserNT;
            CardData[(int)CardField.ClientVersion] = ConfigSettings.AppVersion;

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
