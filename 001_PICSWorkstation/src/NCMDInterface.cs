/*
 * Keeps one COM SmartCard object, created from a ProgID, and uses it to read and write patient and
 * card entries in a directory and to run LDAP filter searches over them. All state is static: the
 * COM object, the test flag and the connection flag are shared by every instance, and
 * InitNCMDInterface followed by SetupCMD must run before the other methods, which use the object
 * without a null check. Writers build parallel arrays of integer property codes and string values
 * from fixed slots in caller arrays. Search results arrive as one string of '^'-terminated values
 * that each method splits itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using DVANCMD;
using ADS_SCOPE = ActiveDs.__MIDL___MIDL_itf_ads_0000_0021;

namespace PICSWorkstation
{
    public class NCMDInterface
    {
        #region data
        /// <summary>
        /// Selects the test or the normal user name, password and root-path settings inside
        /// SetupCMD, so a change through SetTestMode only takes effect when SetupCMD runs again.
        /// </summary>
        private static bool TestMode = false;
        /// <summary>
        /// Static, so the instance property ConnectedStatus and the static WritePatientData share
        /// it; WritePatientData clears it when a patient create fails with a code outside the
        /// isExisting set, and otherwise only the ConnectedStatus setter changes it.
        /// </summary>
        private static bool connectedStatus = false;
        /// <summary>
        /// Shared audit logger; most failure paths below write to it with category NCMD, differing
        /// only in type and severity.
        /// </summary>
        private static AuditLog Auditor = AuditLog.GetSingleton();
        /// <summary>
        /// Null until InitNCMDInterface succeeds; the other methods use it directly, so calling
        /// them earlier fails, either as an exception leaving the method or as a caught error,
        /// depending on where the call sits.
        /// </summary>
        public static SmartCard sc = null;

        private static NCMDInterface singleton = null;

        #endregion

        #region constants
        /// <summary>
        /// Capacity of the fixed array that CancelPendingRequests fills with matching card names,
        /// so its search must return no more entries than this.
        /// </summary>
        public const int MAX_ACTIVE_CARDS = 100;
        #endregion

        #region constructors
        public NCMDInterface()
        {
        }
        #endregion

        #region NCMDInterface
        /// <summary>
        /// Instance property over a static field, so every instance reads the value
        /// WritePatientData last left.
        /// </summary>
        public bool ConnectedStatus
        {
            get
            {
                return connectedStatus;
            }
            set
            {
                connectedStatus = value;
            }
        }
        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards; since the
        /// constructor is public and all state is static, an instance made with new still shares
        /// the same COM object and flags.
        /// </summary>
        public static NCMDInterface GetSingleton()
        {
            if (singleton == null)
                singleton = new NCMDInterface();
            return singleton;
        }

        /// <summary>
        /// Looks up the COM class by ProgID and creates the object every other method uses; Mono
        /// cannot activate COM by ProgID, so there the SmartCard class of the DVANCMD assembly
        /// beside the exe is created. If the ProgID is not registered, GetTypeFromProgID returns
        /// null and CreateInstance then throws, which lands in the catch: the message and its
        /// source go into ErrorMsg and the audit log at HIGH severity, false is returned, and sc
        /// keeps its earlier value because the assignment never happens.
        /// </summary>
        public bool InitNCMDInterface(ref string ErrorMsg)
        {
            try
            {
                Type t = Type.GetType("Mono.Runtime") == null ? Type.GetTypeFromProgID("DVANCMD.SmartCard") : typeof(SmartCard);
                sc = (SmartCard)Activator.CreateInstance(t);

            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.InitNCMDInterface: " + ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                return false;
            }
            return true;
        }

        public string GetVersion()
        {
            // The relative path resolves against the process's current directory, not necessarily
            // the executable's folder, so a changed working directory makes GetVersionInfo throw
            // FileNotFoundException.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(@".\DVANCMD.dll");
            return versionInfo.FileVersion;

        }

        public void SetTestMode(bool Test)
        {
            TestMode = Test;
        }

        /// <summary>
        /// Requests property 209 of the patient entry under CN=Veterans, passing PicPath itself as
        /// that property's value; the arrays are not read back afterwards, so the caller relies on
        /// what ends up at PicPath. Returns false with ErrorMsg set if either COM call throws, and
        /// only the second failure is written to the audit log.
        /// </summary>
        public bool PictureData(string EntryName, string PicPath, ref string ErrorMsg)
        {
            // Patient entries are read under this fixed leaf here, while GetPatientObject and
            // WritePatientData take the leaf path from PatientValues[0].
            string LeafPath = "CN=Veterans";
            bool pFlag = true;
            string strPropertiesSet;

            try
            {
                // File.Delete does not throw for a missing file; other failures, such as a locked
                // file or missing directory, are swallowed, and the old file then stays at
                // PicPath.
                File.Delete(PicPath);
            }
            catch { }

            try
            {
                // If listing the entry's properties throws, the method returns false before the
                // photo call, without an audit entry.
                strPropertiesSet = sc.ListPatientPropertiesSet(ref LeafPath, ref EntryName, ref pFlag);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                return false;
            }

            // Single-element parallel arrays: slot 0 pairs property code 209 with the target path
            // PicPath.
            Array objProperties = Array.CreateInstance(typeof(int), 1);
            Array objValues = Array.CreateInstance(typeof(string), 1);
            int pos;

            int pIntWSPicture = 209;
            int pIntPosition;
            //Lets Find the the Picture Property and its Position
            pos = strPropertiesSet.IndexOf("Picture^");
            //Lets set the Position for the Photo and its valu PicPath
            pIntPosition = 0;
            objProperties.SetValue(pIntWSPicture, pIntPosition);
            objValues.SetValue(PicPath, pIntPosition);

            //Now we ave the Patient Picture
            try
            {
                sc.GetPatientProperties(ref LeafPath, ref EntryName, ref objProperties, ref objValues, false);
            }
            catch (Exception x)
            {
                ErrorMsg = "Error in sc.GetPatientProperties: Message: " + x.Message + " (" + x.Source + ")";
                Auditor.logMessage(ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.NCMD);

                return (false);
            }

            return true;


        }

        /// <summary>
        /// Requests 23 card properties of the entry named cardID under CN=Cards in one call. The
        /// caller supplies CardPropsValues, which must hold at least 23 elements and accept
        /// strings; every slot is reset to an empty string first, so a field the call leaves
        /// untouched reads as empty rather than as a value from an earlier card. Results are found
        /// by position, so the order of the pairs below is part of what callers depend on.
        /// </summary>
        public bool GetCurrentCardStatus(string cardID, ref Array CardPropsValues, ref string ErrorMsg)
        {
            string LeafPath = "CN=Cards";
            string EntryName = cardID;
            int arrSize = 23;
            Array Props = Array.CreateInstance(typeof(int), arrSize);

            string emp = "";
            // C# has no octal literals, so 0400 is the integer 400, the same code WriteCardData
            // and DeactivateCard write without the leading zero.
            Props.SetValue(0400, 0);
            CardPropsValues.SetValue(emp, 0);		//  LegalName tpned
            Props.SetValue(0401, 1);
            CardPropsValues.SetValue(emp, 1);		//  LegalName comp
            Props.SetValue(0422, 2);
            CardPropsValues.SetValue(emp, 2);		//  LegalName sort
            Props.SetValue(0421, 3);
            CardPropsValues.SetValue(emp, 3);		//  PhotoName
            Props.SetValue(0402, 4);
            CardPropsValues.SetValue(emp, 4);		//  IssuNum
            Props.SetValue(0405, 5);
            CardPropsValues.SetValue(emp, 5);		//  IssuOrg
            Props.SetValue(0406, 6);
            CardPropsValues.SetValue(emp, 6);		//  Print File Name
            Props.SetValue(0407, 7);
            CardPropsValues.SetValue(emp, 7);		// Issue Date
            Props.SetValue(0408, 8);
            CardPropsValues.SetValue(emp, 8);		// Expire data
            Props.SetValue(0409, 9);
            CardPropsValues.SetValue(emp, 9);		// Card status
            Props.SetValue(0410, 10);			// Print SendDate
            CardPropsValues.SetValue(emp, 10);
            Props.SetValue(0411, 11);
            CardPropsValues.SetValue(emp, 11);		// Print ReceiveDate
            Props.SetValue(0412, 12);
            CardPropsValues.SetValue(emp, 12);		//  Print ReleaseDate
            Props.SetValue(0413, 13);
            CardPropsValues.SetValue(emp, 13);		// Print Account
            Props.SetValue(0414, 14);
            CardPropsValues.SetValue(emp, 14);		// Print Order
            Props.SetValue(0415, 15);
            CardPropsValues.SetValue(emp, 15);		// Print Catagory
            Props.SetValue(0416, 16);
            CardPropsValues.SetValue(emp, 16);		// Print BarCode
            Props.SetValue(0419, 17);
            CardPropsValues.SetValue(emp, 17);		// Print filename
            Props.SetValue(0417, 18);
            CardPropsValues.SetValue(emp, 18);		// Print IVButton
            Props.SetValue(0418, 19);
            CardPropsValues.SetValue(emp, 19);		// Print Quantity
            Props.SetValue(0420, 20);
            CardPropsValues.SetValue(emp, 20);		// Print ReleaseStatus
            Props.SetValue(0403, 21);
            CardPropsValues.SetValue(emp, 21);		// AsPatientICN
            Props.SetValue(0404, 22);
            CardPropsValues.SetValue(emp, 22);		// AsPatientName

            try
            {
                // CardPropsValues goes in by reference; if the call throws, it keeps the empty
                // strings set above, the error is audited at HIGH severity and false is returned.
                sc.GetCardProperties(ref LeafPath, ref EntryName, ref Props, ref CardPropsValues, true);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.GetCurrentCardStatus: " + ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a patient entry into the caller's PatientValues: slot 0 is the leaf path and slot
        /// 1 the entry name, and slots 2 to 20 are filled in the same layout WritePatientData
        /// reads, so a read followed by a write carries the fields across. The entry's property
        /// names are listed first, each known name is mapped to a code, all are fetched in one
        /// call, and each returned value is copied to the slot for its code. Slots whose property
        /// is not listed keep what the caller put there.
        /// </summary>
        public bool GetPatientObject(string[] PatientValues, int NumberOfPatientValues, ref string ErrorMsg)
        {
            int i;
            string PropertiesSet;

            string leafPath = PatientValues[0];
            string entryName = PatientValues[1];
            bool Flag = true;
            try
            {
                // The result is parsed below as one string of '^'-terminated property names; a
                // failure here returns false without an audit entry.
                PropertiesSet = sc.ListPatientPropertiesSet(ref leafPath, ref entryName, ref Flag);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                return false;
            }
            int pos = 1;
            int startPos = 0;
            int j = 0;
            string[] propertiesSet = new string[21];

            // GET FIELD PROPERTIES NAMES
            pos = PropertiesSet.IndexOf('^', pos) + 1;
            // Each pass takes the text from startPos up to and including the next '^'. For
            // "dvancmdVetSSN^dvancmdVetICN^" the first '^' is at 13, so pos is 14 and
            // "dvancmdVetSSN" is kept; from startPos 14 the next '^' is at 27, pos becomes 28 and
            // "dvancmdVetICN" is kept; then IndexOf gives -1, pos becomes 0 and the loop ends with
            // j = 2. The picture name is skipped, and at most 21 other names fit in propertiesSet.
            while (pos > 0)
            {
                if (PropertiesSet.Substring(startPos, pos - startPos) != "dvancmdVetPicture^")
                {
                    propertiesSet[j] = PropertiesSet.Substring(startPos, pos - startPos - 1);
                    j = j + 1;
                }
                startPos = pos;
                pos = PropertiesSet.IndexOf('^', pos) + 1;
            }

            //Initialize the Array of Values to be sent to the AD based on corresponding PropertiesSet Array
            //These are the values to be sent to the AD
            Array objProperties = Array.CreateInstance(typeof(int), j);
            Array objValues = Array.CreateInstance(typeof(string), j);

            // Seed value put into each requested slot before the call; the loop after the call
            // replaces it with whatever the call left in objValues.
            string DefValue = "test";
            int[] mapPatient = new int[j];  // patient map

            //Build the Properties with the assicoated value that allows us to get current data in the ad
            for (i = 0; i < j; i++)
            {
                mapPatient[i] = 0;
                // Names not listed leave mapPatient[i] at 0; their slot in objProperties keeps the
                // default 0, objValues stays null there, and the copy-back switch ignores them.
                switch (propertiesSet[i])
                {
                    case "dvancmdVetNameFull":
                        mapPatient[i] = 0201;
                        break;
                    case "dvancmdVetNamePrefix":
                        mapPatient[i] = 0202;
                        break;
                    case "dvancmdVetGivenName":
                        mapPatient[i] = 0200;
                        break;
                    case "dvancmdVetMiddleName":
                        mapPatient[i] = 0203;
                        break;
                    case "dvancmdVetFamilyName":
                        mapPatient[i] = 0204;
                        break;
                    case "dvancmdVetSSN":
                        mapPatient[i] = 0206;
                        break;
                    case "dvancmdVetDateOfBirth":
                        mapPatient[i] = 0207;
                        break;
                    case "dvancmdVetICN":
                        mapPatient[i] = 0208;
                        break;
                    case "dvancmdVetNameSuffix":
                        mapPatient[i] = 0205;
                        break;
                    case "dvancmdVetCity":
                        mapPatient[i] = 0211;
                        break;
                    case "dvancmdVetState":
                        mapPatient[i] = 0210;
                        break;
                    case "dvancmdVetEMail":
                        mapPatient[i] = 0212;
                        break;
                    case "dvancmdVetStreet1":
                        mapPatient[i] = 0213;
                        break;
                    case "dvancmdVetStreet2":
                        mapPatient[i] = 0214;
                        break;
                    case "dvancmdVetStreet3":
                        mapPatient[i] = 0215;
                        break;
                    case "dvancmdVetZIP":
                        mapPatient[i] = 0216;
                        break;
                    case "dvancmdVetServiceConnected":
                        mapPatient[i] = 0217;
                        break;
                    case "dvancmdVetImageTrackingID":
                        mapPatient[i] = 0218;
                        break;
                }
                if (mapPatient[i] != 0)
                {
                    objProperties.SetValue(mapPatient[i], i);
                    objValues.SetValue(DefValue, i);
                }
            }
            try
            {
                // objValues goes in by reference and is read back slot by slot afterwards, in the
                // same order as objProperties and mapPatient.
                sc.GetPatientProperties(ref leafPath, ref entryName, ref objProperties, ref objValues, false);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.GetPatientObject: " + ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                return false;
            }

            for (i = 0; i < j; i++)
            {
                //Convert the current data in the ad  into a string value called DefValue
                DefValue = (string)objValues.GetValue(i);

                // Inverse of WritePatientData's layout: each code returns to the slot that method
                // reads it from, for example 201 to slot 19 and 218 to slot 20, so PatientValues
                // must hold at least 21 elements.
                switch (mapPatient[i])
                {
                    case 0201:
                        PatientValues[19] = DefValue;
                        break;

                    case 0202:
                        PatientValues[2] = DefValue;
                        break;

                    case 0200:
                        PatientValues[3] = DefValue;
                        break;

                    case 0203:
                        PatientValues[4] = DefValue;
                        break;
                    case 0204:
                        PatientValues[5] = DefValue;
                        break;

                    case 0206:
                        PatientValues[6] = DefValue;
                        break;

                    case 0205:
                        PatientValues[7] = DefValue;
                        break;

                    case 0207:
                        PatientValues[8] = DefValue;
                        break;

                    case 0208:
                        PatientValues[9] = DefValue;
                        break;
                    case 0209:
                        PatientValues[10] = DefValue;
                        break;

                    case 0211:
                        PatientValues[11] = DefValue;
                        break;

                    case 0210:
                        PatientValues[12] = DefValue;
                        break;

                    case 0212:
                        PatientValues[13] = DefValue;
                        break;

                    case 0213:
                        PatientValues[14] = DefValue;
                        break;
                    case 0214:
                        PatientValues[15] = DefValue;
                        break;

                    case 0215:
                        PatientValues[16] = DefValue;
                        break;

                    case 0216:
                        PatientValues[17] = DefValue;
                        break;

                    case 0217:
                        PatientValues[18] = DefValue;
                        break;
                    case 0218:
                        PatientValues[20] = DefValue;
                        break;
                }
            }
            return true;
        }


        /// <summary>
        /// Counts card entries under CardData[0] whose cn starts with the patient's entry name
        /// followed by '-'. numCards is zeroed first, so after a failed search, which is audited
        /// and returns false, it reads 0.
        /// </summary>
        public bool GetNumberOfCards(Request currentRequest, ref int numCards)
        {
            string sEntryName = "";
            string SearchResults;
            string strErr = "";
            int posHat;
            numCards = 0;

            try
            {
                sEntryName = currentRequest.PatientData[1];
                // The name is escaped before the wildcard is added, so a '*' or parenthesis in it
                // is matched literally and only the trailing '*' acts as a wildcard; a name A*B
                // becomes cn=A\2aB-*.
                sEntryName = "cn=" + EscapeLdapValue(sEntryName) + "-*";
                SearchResults = sc.doADsearchViaLdapQuery(currentRequest.CardData[0], sEntryName,
                     "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                strErr = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.GetNumberOfCards for " + sEntryName + ": " + strErr, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                return false;
            }
            // Each pass counts one value and drops it along with its '^'. For "A-1^A-2^", IndexOf
            // gives 3, the count becomes 1 and "A-2^" remains; the second pass leaves an empty
            // string, ending with numCards = 2. Only cn is requested, so each value is one card.
            while (SearchResults.Length > 0)
            {
                posHat = SearchResults.IndexOf('^');
                numCards++;
                SearchResults = SearchResults.Substring(posHat + 1);
            }
            return true;
        }

        /// <summary>
        /// Builds one "cn|status|request time" string per card of the patient, using the same
        /// search base and name filter as GetNumberOfCards but asking for three attributes. A
        /// failed search is audited and yields an empty list, the same result as a patient with no
        /// cards, so callers cannot tell the two apart.
        /// </summary>
        public List<string> GetCardHistory(Request currentRequest)
        {
            string sEntryName = "";
            string SearchResults;
            string strErr = "";
            int posHat;
            int posHat1;
            int posHat2;
            List<string> histList = new List<string>();
            histList.Clear();

            try
            {
                sEntryName = currentRequest.PatientData[1];
                sEntryName = "cn=" + EscapeLdapValue(sEntryName) + "-*";
                SearchResults = sc.doADsearchViaLdapQuery(currentRequest.CardData[0], sEntryName,
                     "cn,dvancmdCardStatus,dvancmdCardWorkstationRequestDT", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                strErr = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.GetCardHistory for " + sEntryName + ": " + strErr, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                return histList;
            }
            if (SearchResults.Length == 0)
                return histList;
            string subStr;
            // Each card must contribute exactly three '^'-terminated values in the requested
            // order. For "X-1^S^T1^X-2^A^T2^" the passes produce "X-1|S|T1" and "X-2|A|T2"; Trim
            // removes padding around each value but not spaces inside it.
            while (SearchResults.Length > 0)
            {
                subStr = "";
                posHat = SearchResults.IndexOf('^');
                subStr += SearchResults.Substring(0, posHat).Trim();
                SearchResults = SearchResults.Substring(posHat + 1);
                posHat1 = SearchResults.IndexOf('^');
                subStr += "|" + SearchResults.Substring(0, posHat1).Trim();
                SearchResults = SearchResults.Substring(posHat1 + 1);
                posHat2 = SearchResults.IndexOf('^');
                subStr += "|" + SearchResults.Substring(0, posHat2).Trim();
                histList.Add(subStr);
                SearchResults = SearchResults.Substring(posHat2 + 1);
            }

            return histList;
        }

        /// <summary>
        /// Lists cards at this workstation's location whose release status is Z, the value
        /// ResetCard writes. The location comes from ConfigSettings.LocationNumber, falling back to
        /// LastLocationNumber; with neither set, the list comes back empty without a search. Any
        /// exception, including one from parsing, is audited and the entries added so far are
        /// returned.
        /// </summary>
        public static List<string> CheckForReissuedCards()
        {
            string sEntryName = "";
            string SearchResults;
            string strErr = "";
            int posHat;
            int posHat2;
            string sLocationNumber = "";
            List<string> reIssueList = new List<string>();

            try
            {
                sLocationNumber = ConfigSettings.LocationNumber;
                if (sLocationNumber == null)
                    sLocationNumber = ConfigSettings.LastLocationNumber;
                if (sLocationNumber == null)
                    return reIssueList;
                reIssueList.Clear();
                // Only the location value is escaped; the status letter Z is a fixed part of the
                // filter.
                sEntryName = "(&(dvancmdCardPrintReleaseStatus=Z)(dvancmdCardLocationNumber=" + EscapeLdapValue(sLocationNumber) + "))";
                SearchResults = sc.doADsearchViaLdapQuery("CN=Cards", sEntryName,
                     "dvancmdCardVetICN,cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
                if (SearchResults.Length == 0)
                    return reIssueList;
                string subStr;
                // Each card contributes two '^'-terminated values, the ICN attribute and then cn,
                // so "V1^C-1^" becomes "V1|C-1".
                while (SearchResults.Length > 0)
                {
                    subStr = "";
                    posHat = SearchResults.IndexOf('^');
                    subStr += SearchResults.Substring(0, posHat).Trim();
                    SearchResults = SearchResults.Substring(posHat + 1);
                    posHat2 = SearchResults.IndexOf('^');
                    subStr += "|" + SearchResults.Substring(0, posHat2).Trim();
                    reIssueList.Add(subStr);
                    SearchResults = SearchResults.Substring(posHat2 + 1);
                }
            }
            catch (Exception x)
            {
                strErr = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.CheckForReissuedCards for " + sEntryName + ": " + strErr, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
            }
            return reIssueList;
        }
        /// <summary>
        /// Decides whether a new card request for patientName may go ahead, using two searches
        /// under leafPath on cards whose cn starts with the escaped name. Any card with release
        /// status S or A blocks the request: a message is shown and false returned. Otherwise any
        /// card whose status is none of C, S, A or M counts as pending, and the user either
        /// replaces it (OK sets hasPendingRequest and returns true) or keeps it (Cancel returns
        /// false). With no match in either search it returns true and leaves hasPendingRequest
        /// unchanged; a failed search is rethrown after it is audited.
        /// </summary>
        public bool CheckForPendingRequests(string patientName, string leafPath, ref bool hasPendingRequest)
        {
            string sEntryName = "";
            string SearchResults = "";
            string strErr = "";
            int posHat;
            int iCnt = 0;

            try
            {
                sEntryName = patientName;
                sEntryName =
                    "(&(cn=" + EscapeLdapValue(sEntryName) + "*)" +
                    "(|" +
                    "(dvancmdCardPrintReleaseStatus=S)" +
                    "(dvancmdCardPrintReleaseStatus=A)" +
                    "))";
                SearchResults = sc.doADsearchViaLdapQuery(leafPath, sEntryName,
                     "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                // A failed first search is audited and passed on to the caller, since a card that
                // is printing could not be ruled out.
                strErr = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in NCMDInterface.CheckForPendingRequests for " + sEntryName + ": " + strErr, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                throw;
            }
            iCnt = 0;
            // Counts '^'-terminated cn values; by the end SearchResults is empty.
            while (SearchResults.Length > 0)
            {
                posHat = SearchResults.IndexOf('^');
                iCnt++;
                SearchResults = SearchResults.Substring(posHat + 1);
            }
            if (iCnt > 0)
            {
                Utility.ShowAlwaysOnTopMessage("Patient " + patientName + " has a card request processing in NCMD. " +
                    "You cannot submit a new request until the card has been mailed.",
                    "Already Processing Request",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            try
            {
                sEntryName = patientName;
                sEntryName =
                    "(&(cn=" + EscapeLdapValue(sEntryName) + "*)" +
                    "(!(dvancmdCardPrintReleaseStatus=C))" +      // not available
                    "(!(dvancmdCardPrintReleaseStatus=S))" +      // submitted to print
                    "(!(dvancmdCardPrintReleaseStatus=A))" +      // available: a pending request
                    "(!(dvancmdCardPrintReleaseStatus=M))" +        // Mailed
                    ")";
                SearchResults = sc.doADsearchViaLdapQuery(leafPath, sEntryName,
                     "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                // A failed second search shows an error box, is audited and is passed on to the
                // caller, since a pending card could not be ruled out.
                Utility.ShowAlwaysOnTopMessage("sc.doADsearchViaLdapQuery Error: " + x.Message,
                    "Already Processing Request",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);
                strErr = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Error in sc.doADsearchViaLdapQuery for " + sEntryName + ": " + strErr, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                throw;
            }
            iCnt = 0;
            while (SearchResults.Length > 0)
            {
                posHat = SearchResults.IndexOf('^');
                iCnt++;
                SearchResults = SearchResults.Substring(posHat + 1);
            }
            if (iCnt > 0)
            {
                // The default button is Cancel (Button2), so pressing Enter keeps the existing
                // request and returns false. OK only sets the flag; this method removes nothing
                // itself, while CancelPendingRequests deactivates cards matched by the same
                // filter.
                if (Utility.ShowAlwaysOnTopResponseMessage("Patient " + patientName + " has a card request " +
                    "pending in NCMD. Would you like to remove the existing request and replace it with this " +
                    "new request (press OK), or would you like to cancel the current request and leave the existing " +
                    "request (press Cancel)?", "Card Already Pending", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.OK)
                {
                    hasPendingRequest = true;
                    return true;
                }
                return false;
            }

            return true;
        }
        /// <summary>
        /// Creates a new card entry, or with reIssue updates the existing entry named by CardID,
        /// from fixed slots of CardValues. Slot 0 is the parent path in both cases, slots 1 to 13,
        /// 22 and 25 to 29 carry property values, and slot 23 goes to GetNextCardCN, so CardValues
        /// needs at least 30 elements. For a new card the generated name is handed back through
        /// CardID before any write, so CardID holds it even if the create fails; an exception from
        /// GetNextCardCN is not caught here.
        /// </summary>
        public bool WriteCardData(string[] CardValues, int NumberOfCardValues, ref string CardID,
            ref bool CardRequestPending, ref string ErrorMsg, bool reIssue)
        {
            string strTimeDate = "";
            if (!reIssue)
            {
                strTimeDate = sc.GetNextCardCN(ref CardValues[0], ref CardValues[23]);
                CardID = strTimeDate;
            }
            int i;
            int j;
            int propIndex;
            //Count the valid data items based on the Data Button Array
            int arrSize = 0;
            // Sizes the arrays: the switch lets through only the slots written below and skips all
            // others with continue, and a listed slot counts when its text is non-empty.
            // With only slots 1, 10 and 22 filled, arrSize is 3. NumberOfCardValues bounds this
            // count and the fill code below alike.
            for (i = 0; i < NumberOfCardValues; i++)
            {
                switch (i)
                {
                    case 1:		// LegalName
                        {
                            break;
                        }
                    case 2:		// FirstName
                        {
                            break;
                        }
                    case 3:		// MidName
                        {
                            break;
                        }
                    case 4:		// LastName
                        {
                            break;
                        }
                    case 5:		// LastName
                        {
                            break;
                        }
                    case 6:		// SSN
                        {
                            break;
                        }
                    case 7:		// Suffix
                        {
                            break;
                        }
                    case 8:		// DOB
                        {
                            break;
                        }
                    case 9:		// ICN
                        {
                            break;
                        }
                    case 10:		// DFN
                        {
                            break;
                        }
                    case 11:		// PhotoName
                        {
                            break;
                        }
                    case 12:		// IissuNumber
                        {
                            break;
                        }
                    case 13:		// IssuAgency
                        {
                            break;
                        }
                    case 22:		// Print Card Name
                        {
                            break;
                        }
                    case 25:		// Print Card Name
                        {
                            break;
                        }
                    case 26:		// Print Card Name
                        {
                            break;
                        }
                    case 27:		// Print Card Name
                        {
                            break;
                        }
                    case 28:		// Print Card Name
                        {
                            break;
                        }
                    case 29:		// Print Card Name
                        {
                            break;
                        }
                    default:
                        continue;
                }
                if (CardValues[i] != "")
                    arrSize += 1;
            }

            //Initialize the Array of Values to be sent to the AD calculated from aboce
            Array objProperties = Array.CreateInstance(typeof(int), arrSize);
            Array objValues = Array.CreateInstance(typeof(string), arrSize);

            //Run a test that says if the data field has Data in it then add it to the arrays
            j = 0;

            // Pairs are appended in slot order and j advances only for filled slots, so the arrays
            // are dense: with slots 1 and 10 filled, code 400 lands at index 0 and 409 at index 1.
            // Slot 12 goes to code 420, the code DeactivateCard, ReissueCard and ResetCard use for
            // the release-status letter.
            if (NumberOfCardValues > 1 && CardValues[1] != "")
            {
                propIndex = 400;	//LegalName
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[1], j);
                j = j + 1;

            }
            if (NumberOfCardValues > 2 && CardValues[2] != "")
            {
                propIndex = 401;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[2], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 3 && CardValues[3] != "")
            {
                propIndex = 402;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[3], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 4 && CardValues[4] != "")
            {
                propIndex = 403;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[4], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 5 && CardValues[5] != "")
            {
                propIndex = 404;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[5], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 6 && CardValues[6] != "")
            {
                propIndex = 405;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[6], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 7 && CardValues[7] != "")
            {
                propIndex = 406;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[7], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 8 && CardValues[8] != "")
            {
                propIndex = 407;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[8], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 9 && CardValues[9] != "")
            {
                propIndex = 408;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[9], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 10 && CardValues[10] != "")
            {
                string statusChangeDate = CardValues[10];
                propIndex = 409;
                objProperties.SetValue(propIndex, j);

                try
                {
                    DateTime date;
                    // Slot 10 is stored as yyyyMMdd: text already in that exact invariant form
                    // passes through unchanged, and anything else is parsed with the current
                    // culture and reformatted. If that parse throws, the catch repeats the same
                    // conversion, which throws again out of WriteCardData, so the slot must hold
                    // text the current culture can read as a date.
                    if (DateTime.TryParseExact(CardValues[10], "yyyyMMdd", DateTimeFormatInfo.InvariantInfo,
                                                        DateTimeStyles.None, out date))
                    {
                        objValues.SetValue(statusChangeDate, j);
                    } else
                    {
                        //if fails then parse string as a datetime and then format as correct date
                        objValues.SetValue(Convert.ToDateTime(CardValues[10],
                            DateTimeFormatInfo.CurrentInfo).ToString("yyyyMMdd"), j);
                    }
                } catch
                {
                    objValues.SetValue(Convert.ToDateTime(CardValues[10],
                        DateTimeFormatInfo.CurrentInfo).ToString("yyyyMMdd"), j);
                }
                j = j + 1;
            }
            if (NumberOfCardValues > 11 && CardValues[11] != "")
            {
                propIndex = 410;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[11], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 12 && CardValues[12] != "")
            {
                propIndex = 420;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[12], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 13 && CardValues[13] != "")
            {
                propIndex = 411;
                objProperties.SetValue(propIndex, j);
                try
                {
                    DateTime date;
                    // Same rule for slot 13 in the 14-digit yyyyMMddHHmmss form, sent as code 411.
                    if (DateTime.TryParseExact(CardValues[13], "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo,
                                                        DateTimeStyles.None, out date))
                    {
                        objValues.SetValue(CardValues[13], j);
                    }
                    else
                    {
                        //if fails then parse string as a datetime and then format as correct date
                        objValues.SetValue(Convert.ToDateTime(CardValues[13],
                            DateTimeFormatInfo.CurrentInfo).ToString("yyyyMMddHHmmss"), j);
                    }
                }
                catch
                {
                    objValues.SetValue(Convert.ToDateTime(CardValues[13],
                        DateTimeFormatInfo.CurrentInfo).ToString("yyyyMMddHHmmss"), j);
                }
                j = j + 1;
            }
            if (NumberOfCardValues > 22 && CardValues[22] != "")
            {
                propIndex = 421;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[22], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 25 && CardValues[25] != "")
            {
                propIndex = 422;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[25], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 26 && CardValues[26] != "")
            {
                propIndex = 423;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[26], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 27 && CardValues[27] != "")
            {
                propIndex = 424;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[27], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 28 && CardValues[28] != "")
            {
                propIndex = 425;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[28], j);
                j = j + 1;
            }
            if (NumberOfCardValues > 29 && CardValues[29] != "")
            {
                propIndex = 426;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(CardValues[29], j);
                j = j + 1;
            }

            try
            {
                // A reissue updates the existing entry named CardID; a new card is created under
                // the name GetNextCardCN returned.
                if (reIssue)
                    sc.UpdateCardObject(ref CardValues[0], ref CardID,
                        ref objProperties, ref objValues);
                else
                    sc.CreateCardObject(ref CardValues[0], ref strTimeDate,
                        ref objProperties, ref objValues);
            }
            catch (Exception x)
            {
                int ErrorCode;
                // The exception's HRESULT, a COMException's ErrorCode, goes into ErrorMsg; the audit
                // message names CardID, which for a new card already holds the generated name.
                ErrorCode = x.HResult;
                ErrorMsg = "Card Data Error - " + ErrorCode + ": " + x.Message;
                Auditor.logMessage("Error in NCMDInterface.WriteCardData for " + CardID + ": " +  
                    ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates or updates the patient entry named PatientValues[1] under PatientValues[0],
        /// choosing by a cn search: an empty result means create, anything else update. The
        /// slot-to-code layout is the one GetPatientObject fills, with slot 18 passed through
        /// ConvertBoolToInt. A failed search returns false with ErrorMsg set and no audit entry.
        /// </summary>
        public static bool WritePatientData(string[] PatientValues, int NumberOfPatientValues, ref string ErrorMsg)
        {
            string strCardPatientObjects;
            string _entryName;

            try
            {
                _entryName = PatientValues[1];
                _entryName = "cn=" + EscapeLdapValue(_entryName);
                
                strCardPatientObjects = sc.doADsearchViaLdapQuery(PatientValues[0],
                    _entryName, "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                return (false);
            }

            int i;
            int j;
            int propIndex;

            //Count the valid PatientData items 
            int arrSize = 0;
            // Counts non-empty slots from 2 up to NumberOfPatientValues; the fill code below
            // checks slots 2 to 20, so the count equals the pairs written when
            // NumberOfPatientValues is 21 and PatientValues has at least 21 elements. With only
            // slots 3, 5 and 9 set, arrSize is 3.
            for (i = 2; i < NumberOfPatientValues; i++)
            {
                if (PatientValues[i] != "")
                    arrSize += 1;
            }

            //Initialize the Array of Values to be sent to the AD
            Array objProperties = Array.CreateInstance(typeof(int), arrSize);
            Array objValues = Array.CreateInstance(typeof(string), arrSize);

            //Run a test that says if the data field has Data in it then add it to the arrays
            j = 0;
            propIndex = 0;

            // Slot 19 is written first with code 201, then slots 2 to 18 and 20 in order, so pair
            // order in the arrays differs from slot order.
            if (PatientValues[19] != "")
            {
                propIndex = 201; //LegalName
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[19], j);
                j = j + 1;

            }
            if (PatientValues[2] != "")
            {
                propIndex = 202;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[2], j);
                j = j + 1;
            }
            if (PatientValues[3] != "")
            {
                propIndex = 200;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[3], j);
                j = j + 1;
            }
            if (PatientValues[4] != "")
            {
                propIndex = 203;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[4], j);
                j = j + 1;
            }
            if (PatientValues[5] != "")
            {
                propIndex = 204;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[5], j);
                j = j + 1;
            }
            if (PatientValues[6] != "")
            {
                propIndex = 206;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[6], j);
                j = j + 1;
            }
            if (PatientValues[7] != "")
            {
                propIndex = 205;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[7], j);
                j = j + 1;
            }
            //DOB
            if (PatientValues[8] != "")
            {
                propIndex = 207;
                objProperties.SetValue(propIndex, j);

                objValues.SetValue(PatientValues[8], j);
                j = j + 1;
            }
            if (PatientValues[9] != "")
            {

                propIndex = 208;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[9], j);
                j = j + 1;
            }
            if (PatientValues[10] != "")
            {
                propIndex = 209;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[10], j);
                j = j + 1;
            }
            if (PatientValues[11] != "")
            {
                propIndex = 211;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[11], j);
                j = j + 1;
            }
            if (PatientValues[12] != "")
            {
                propIndex = 210;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[12], j);
                j = j + 1;
            }
            if (PatientValues[13] != "")
            {
                propIndex = 212;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[13], j);
                j = j + 1;
            }
            if (PatientValues[14] != "")
            {
                propIndex = 213;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[14], j);
                j = j + 1;
            }
            if (PatientValues[15] != "")
            {
                propIndex = 214;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[15], j);
                j = j + 1;
            }
            if (PatientValues[16] != "")
            {
                propIndex = 215;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[16], j);
                j = j + 1;
            }
            if (PatientValues[17] != "")
            {
                propIndex = 216;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[17], j);
                j = j + 1;
            }
            if (PatientValues[18] != "")
            {
                propIndex = 217;
                objProperties.SetValue(propIndex, j);
                // Sent as numeric text: "True" becomes "1", "false" becomes "0", and integer text
                // passes through, as ConvertBoolToInt shows.
                objValues.SetValue(ConvertBoolToInt(PatientValues[18]), j);
                j = j + 1;
            }
            if (PatientValues[20] != "")
            {
                propIndex = 218;
                objProperties.SetValue(propIndex, j);
                objValues.SetValue(PatientValues[20], j);
                j = j + 1;
            }

            //This the the one that lets us know if the Patient is in AD already
            if (strCardPatientObjects.Length == 0)
            {
                try
                {
                    // Create is chosen when the escaped cn search found nothing, so a name
                    // containing '*' or parentheses is matched literally rather than as a pattern.
                    sc.CreatePatientObject(ref PatientValues[0],
                        ref PatientValues[1], ref objProperties, ref objValues);
                }
                catch (Exception x)
                {
                    bool isExisting = false;
                    int ErrorCode;
                    // The HRESULT decides only what is logged: codes from -2147219483 to
                    // -2147219478, or exactly -2147016657, set isExisting and log one message; any
                    // other code also logs a "Network Error" message and clears connectedStatus.
                    // Both paths return false.
                    ErrorCode = x.HResult;
                    if ((ErrorCode >= -2147219483 && ErrorCode <= -2147219478) || ErrorCode == -2147016657)
                    {
                        isExisting = true;
                    }

                    ErrorMsg = "Patient Data Error: " + ErrorCode + ": " + x.Message;
                    Auditor.logMessage("Error in NCMDInterface.WritePatientData for " + _entryName + ": " + 
                        ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);

                    if (!isExisting)
                    {
                        ErrorMsg = "Network Error: " + ErrorCode + ": " + x.Message;
                        Auditor.logMessage("Error in NCMDInterface.WritePatientData for " + _entryName + ": " +
                            ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                        connectedStatus = false;
                    }

                    return false;
                }
            }
            else
            {
                try
                {
                    sc.UpdatePatientObject(ref PatientValues[0],
                        ref PatientValues[1], ref objProperties, ref objValues);
                }
                catch (Exception x)
                {
                    // A failed update is audited at HIGH severity and returns false;
                    // connectedStatus is left as it was.
                    int ErrorCode = x.HResult;
                    ErrorMsg = x.Message + " - Patient Data Error";
                    Auditor.logMessage("Error in sc.UpdatePatientObject for " + _entryName + ": " + 
                        ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Updates one card entry with four pairs: code 404 set to "Inactive", 410 to Issuer, 409
        /// to today's local date as yyyyMMdd, and 420 to "C". Cards with release status C are
        /// excluded by the pending filters in CheckForPendingRequests and CancelPendingRequests, so
        /// a deactivated card stops counting as pending. Success and failure are both audited; on
        /// failure ErrorMsg is set and false returned.
        /// </summary>
        public bool DeactivateCard(string LeafPath, string EntryName, string Issuer, ref string ErrorMsg)
        {
            string strTimeDate;
            DateTime currTime = DateTime.Now;

            //theIssueDate
            strTimeDate = currTime.ToString("yyyyMMdd");

            int j = 0;
            int propIndex = 0;
            // The arrays hold exactly the four pairs; j is not advanced after the last one because
            // index 3 is the final slot.
            Array objProperties = Array.CreateInstance(typeof(int), 4);
            Array objValues = Array.CreateInstance(typeof(string), 4);

            string status = "Inactive";
            propIndex = 404;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(status, j);
            j = j + 1;
            propIndex = 410;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(Issuer, j);
            j = j + 1;
            propIndex = 409;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(strTimeDate, j);
            j = j + 1;

            string releaseStatus = "C";
            propIndex = 420;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(releaseStatus, j);

            try
            {
                sc.UpdateCardObject(ref LeafPath, ref EntryName, ref objProperties, ref objValues);
                Auditor.logMessage("Card successfully deactivated for " + EntryName,
                    EnumAuditLogType.INFO, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.NCMD);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Card deactivation failed for " + EntryName + 
                    " : " + ErrorMsg, EnumAuditLogType.ERROR,
                    EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets only the release-status code 420 to "Z", the value CheckForReissuedCards searches
        /// for, so a reset card appears in that list for its location. A failure returns false with
        /// no audit entry and no message.
        /// </summary>
        public bool ResetCard(string LeafPath, string EntryName)
        {
            bool success = true;
            string strTimeDate;
            DateTime currTime = DateTime.Now;

            //theIssueDate
            strTimeDate = currTime.ToString("yyyyMMdd");

            int j = 0;
            int propIndex = 0;
            Array objProperties = Array.CreateInstance(typeof(int), 1);
            Array objValues = Array.CreateInstance(typeof(string), 1);

            string releaseStatus = "Z";
            propIndex = 420;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(releaseStatus, j);

            try
            {
                sc.UpdateCardObject(ref LeafPath, ref EntryName, ref objProperties, ref objValues);
                Auditor.logMessage("Card successfully reissued for " + EntryName,
                    EnumAuditLogType.INFO, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.NCMD);
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// The same four-field update as DeactivateCard, but with "Request" for code 404 and
        /// release status "P". P is none of C, S, A or M, so the card then matches the pending
        /// filters in CheckForPendingRequests and CancelPendingRequests. On failure ErrorMsg is
        /// set, the failure audited, and false returned.
        /// </summary>
        public bool ReissueCard(string LeafPath, string EntryName, string Issuer, ref string ErrorMsg)
        {
            string strTimeDate;
            DateTime currTime = DateTime.Now;

            //theIssueDate
            strTimeDate = currTime.ToString("yyyyMMdd");

            int j = 0;
            int propIndex = 0;
            Array objProperties = Array.CreateInstance(typeof(int), 4);
            Array objValues = Array.CreateInstance(typeof(string), 4);

            string status = "Request";
            propIndex = 404;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(status, j);
            j = j + 1;
            propIndex = 410;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(Issuer, j);
            j = j + 1;
            propIndex = 409;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(strTimeDate, j);
            j = j + 1;

            string releaseStatus = "P";
            propIndex = 420;
            objProperties.SetValue(propIndex, j);
            objValues.SetValue(releaseStatus, j);

            bool success = true;
            try
            {
                sc.UpdateCardObject(ref LeafPath, ref EntryName, ref objProperties, ref objValues);
                Auditor.logMessage("Card successfully reissued for " + EntryName, 
                    EnumAuditLogType.INFO, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.NCMD);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                Auditor.logMessage("Card reissuance failed for " + EntryName + 
                    " : " + ErrorMsg, EnumAuditLogType.ERROR, 
                    EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.NCMD);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns the patient's stored tracking value, property code 218, which WritePatientData
        /// writes from slot 20, unless a new one is wanted. A new value is "MAX;" plus the location
        /// number, the DUZ setting and a 14-digit local timestamp, so location 500 and DUZ 123 give
        /// a value starting "MAX;500123". It is built when newExpected is true, when the stored
        /// value is empty, or when the read throws, which is audited; two calls in the same second
        /// with the same settings give the same value.
        /// </summary>
        public static string GenerateTrackingID(string leafPath, string patName, bool newExpected)
        {
            if (newExpected == false)
            {
                int numParams = 1;

                string strTemp = "";
                string ErrorMsg = "";
                Array objProps = Array.CreateInstance(typeof(int), numParams);
                Array objValues = Array.CreateInstance(typeof(string), numParams);

                objProps.SetValue(218, 0);
                objValues.SetValue(strTemp, 0);
                try
                {
                    // The single value slot starts as an empty string and is read back after the
                    // call; an empty result leads to a newly built value.
                    sc.GetPatientProperties(ref leafPath, ref patName, ref objProps, ref objValues, true);

                    // if string is blank, that means there is no track id in AD, so we must generate one
                    if (objValues.GetValue(0).ToString().Length == 0)
                        return "MAX;" + ConfigSettings.LocationNumber + ConfigSettings.DUZ + DateTime.Now.ToString("yyyyMMddHHmmss");
                    else
                        return objValues.GetValue(0).ToString();
                }
                catch (Exception x)
                {
                    ErrorMsg = x.Message + " (" + x.Source + ")";
                    Auditor.logMessage("Error in NCMDInterface.GenerateTrackingID: " + ErrorMsg, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                    return "MAX;" + ConfigSettings.LocationNumber + ConfigSettings.DUZ + DateTime.Now.ToString("yyyyMMddHHmmss");
                }
            }

            return "MAX;" + ConfigSettings.LocationNumber + ConfigSettings.DUZ + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Rethrows whatever the property assignment raises, so a failure reaches SetupCMD, which
        /// audits it and throws again.
        /// </summary>
        public void SetRootPath(string RootPath)
        {
            try
            {
                sc.rootPath = RootPath;
            }
            catch (Exception x)
            {
                throw x;
            }
        }

        public void SetUserName(string UserName)
        {
            sc.username = UserName;
        }

        /// <summary>
        /// Receives text SetupCMD has already passed through DecryptString.
        /// </summary>
        public void SetPassword(string Password)
        {
            sc.password = Password;
        }

        public void GetRootPath(ref string RootPath)
        {
            RootPath = sc.rootPath;
        }

        public void GetUserName(ref string UserName)
        {
            UserName = sc.username;
        }

        /// <summary>
        /// Decrypts Value through RijndaelSimple.Decrypt with the fixed pass phrase, salt, SHA1
        /// hash name, two iterations, initialization vector and 256-bit key size set here. All of
        /// them must match those used when the configured password was encrypted, so changing any
        /// one makes stored passwords fail to decrypt.
        /// </summary>
        public string DecryptString(string Value)
        {
            string passPhrase = "PASSPHRASE_PLACEHOLDER";
            string saltValue = "SALT_PLACEHOLDER";
            string hashAlgorithm = "SHA1";
            int passwordIterations = 2;
            string initVector = "IV_PLACEHOLDER16";
            int keySize = 256;

            return RijndaelSimple.Decrypt(Value,
                                          passPhrase,
                                          saltValue,
                                          hashAlgorithm,
                                          passwordIterations,
                                          initVector,
                                          keySize);
        }

        /// <summary>
        /// Loads connection settings into the COM object in a fixed order: user name, then
        /// decrypted password, both only when UseCredentials is true, then root path, with TestMode
        /// choosing the test variant of each. A null password or root path is skipped, leaving the
        /// object's earlier value, while a null user name is still assigned. Any exception is
        /// audited at HIGH severity and rethrown, so callers see either true or an exception, never
        /// false.
        /// </summary>
        public bool SetupCMD(bool UseCredentials)
        {
            string Value;
            bool success = true;

            try
            {
                if (UseCredentials)
                {
                    if (TestMode)
                        Value = ConfigSettings.NCMDTestUserName;
                    else
                        Value = ConfigSettings.NCMDUserName;
                    // success is still true at each of these checks, so the steps run in order
                    // until one throws.
                    if (success)
                        SetUserName(Value);
                    if (success)
                    {
                        if (TestMode)
                            Value = ConfigSettings.NCMDTestPassword;
                        else
                            Value = ConfigSettings.NCMDPassword;
                        if (Value != null)
                        {
                            SetPassword(DecryptString(Value));
                        }
                    }
                }
                if (success)
                {
                    if (TestMode)
                        Value = ConfigSettings.NCMDTestRootPath;
                    else
                        Value = ConfigSettings.NCMDRootPath;
                    if (Value != null)
                        SetRootPath(Value);
                }
            }
            catch (Exception x)
            {
                Auditor.logMessage("NCMDInterface.SetupCMD failed: " + x.Message + " : " + x.InnerException,
                    EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.NCMD);
                success = false;
                throw x;
            }
            return success;
        }

        /// <summary>
        /// Deactivates every card under CardValues[0] whose cn starts with the escaped
        /// CardValues[23] and whose release status is none of C, S, A or M, the same set
        /// CheckForPendingRequests offers to replace. Each card goes through DeactivateCard with
        /// CardValues[4] as the issuer, so it is audited and gets status C. A failed search returns
        /// false with ErrorMsg set; otherwise the result is true even when some deactivations fail,
        /// and only their count is shown in a message box.
        /// </summary>
        public bool CancelPendingRequests(string[] CardValues, ref string ErrorMsg)
        {
            string EntryName;
            string SearchResults;
            int posHat;
            //get names of cards that are pending
            string[] pendingCards = new string[MAX_ACTIVE_CARDS];
            try
            {
                // Slot 23 is the same slot WriteCardData passes to GetNextCardCN.
                EntryName = CardValues[23];
                EntryName =
                    "(&(cn=" + EscapeLdapValue(EntryName) + "*)" +
                    "(!(dvancmdCardPrintReleaseStatus=C))" +      // not available
                    "(!(dvancmdCardPrintReleaseStatus=S))" +      // submitted to print
                    "(!(dvancmdCardPrintReleaseStatus=A))" +      // available: a pending request
                    "(!(dvancmdCardPrintReleaseStatus=M))" +        // Mailed
                    ")";
                SearchResults = sc.doADsearchViaLdapQuery(CardValues[0], EntryName,
                     "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE);
            }
            catch (Exception x)
            {
                ErrorMsg = x.Message + " (" + x.Source + ")";
                return false;
            }
            int iCnt = 0;
            int startStrLen = 0;
            // startStrLen stays 0, so posHat serves as both the end index and the length of each
            // cn: "P-3^P-4^" yields "P-3" and then "P-4".
            while (SearchResults.Length > 0)
            {
                posHat = SearchResults.IndexOf('^');
                pendingCards[iCnt++] = SearchResults.Substring(startStrLen, posHat);
                SearchResults = SearchResults.Substring(posHat + 1);
            }

            string strErrors = "";
            int numErrors = 0;
            if (iCnt > 0)
            {
                posHat = 0;
                for (; posHat < iCnt; posHat++)
                {
                    // Each failure increments numErrors; the per-card message from DeactivateCard
                    // goes into strErrors, overwriting the previous one, and into the audit log.
                    if (DeactivateCard(CardValues[0], pendingCards[posHat], CardValues[4], ref strErrors) == false)
                    {
                        numErrors++;
                    }
                }
            }
            if (numErrors > 0)
            {
                Utility.ShowAlwaysOnTopMessage("Error in cancelling request for " + numErrors + " cards.",
                    "", MessageBoxButtons.OK,
                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

            }

            return true;
        }
        
        /// <summary>
        /// Normalizes a flag to numeric text. Integer text is parsed and printed again, so "01"
        /// becomes "1" and surrounding spaces are dropped; other text goes to Convert.ToBoolean,
        /// which ignores case, giving "1" for "true" and "0" for "false". A null string gives "0",
        /// and any other text throws FormatException to the caller.
        /// </summary>
        private static string ConvertBoolToInt(string boolValue)
        {
            int returnValue;
            bool isString = !int.TryParse(boolValue, out returnValue);
            if (isString)
            {
                return Convert.ToBoolean(boolValue) == false ? "0" : "1";
            }
            else
            {
                return returnValue.ToString();
            }
        } 

        /// <summary>
        /// Escapes the characters that change meaning inside an LDAP filter value: backslash, '*',
        /// '(', ')' and NUL each become a backslash plus two hex digits, so "A*(B)" becomes
        /// "A\2a\28B\29". A backslash already in the input is escaped as \5c rather than read as
        /// the start of an escape. Null is returned unchanged, and the callers' string
        /// concatenation then treats it as empty text.
        /// </summary>
        private static string EscapeLdapValue(string value)
        {
            if (value == null)
                return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }
        #endregion
    }
}
