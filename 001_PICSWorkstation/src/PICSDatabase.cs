/*
 * Manages the workstation's SQL Server store through one shared static SqlConnection. It opens and
 * closes that connection, builds the database and its login on first run, and runs upgrade scripts
 * when the stored version differs from PICS_DATABASE_VERSION. A card request is written inside one
 * transaction as three rows: PatientData, CardData, and a Request row that points to both. It is
 * read back through a three-table join that PackRequestData maps into the Request's PatientData
 * and CardData string arrays by the index constants. Most methods report failure through a bool
 * return and a ref ErrorMsg rather than by throwing. SaveDeletedPatientInfoAndPicture reads a
 * request back with GetRequest, so it has to run before DeleteRequest removes the rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

using System.IO;
using System.Windows.Forms;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace PICSWorkstation
{
    /// <summary>
    /// Summary description for PICSDatabase.
    /// </summary>
    public static class PICSDatabase
    {

        /// <summary>
        /// UpgradeDatabase compares this value with the DatabaseVersion stored in the Version
        /// table. When they differ, UpdateVersion chooses the script to run, so raising this value
        /// needs a matching branch there.
        /// </summary>
        public const string PICS_DATABASE_VERSION = "1.01";

        // Make sure that these are actually the same Instance Name the database is contained within!
        public static string PICS_SERVER = Environment.MachineName + @"\PICS";

        // Database Connection To Use Globally
        public static SqlConnection DatabaseConnection = null;

        // Database To Use Globally
        private const string PICS_DATABASE = "PICSWorkstation";

        // Indexes into Request.PatientData
        private const int PatientData_LeafPath = 0;
        /// <summary>
        /// These are positions 0 to 20 of PatientData, and ValidateRequest requires exactly 21
        /// entries.
        /// </summary>
        private const int PatientData_NameOfPatient = 1;
        private const int PatientData_NamePrefix = 2;
        private const int PatientData_GivenName = 3;
        private const int PatientData_MiddleName = 4;
        private const int PatientData_FamilyName = 5;
        private const int PatientData_SSN = 6;
        private const int PatientData_NameSuffix = 7;
        private const int PatientData_DateOfBirth = 8;
        private const int PatientData_ICN = 9;
        private const int PatientData_PicturePath = 10;
        private const int PatientData_City = 11;
        private const int PatientData_State = 12;
        private const int PatientData_Email = 13;
        private const int PatientData_Address1 = 14;
        private const int PatientData_Address2 = 15;
        private const int PatientData_Address3 = 16;
        private const int PatientData_Zip = 17;
        private const int PatientData_ServiceConnect = 18;
        private const int PatientData_Full_Name = 19;
        private const int PatientData_ImageTrackingID = 20;

        // Indexes into Request.CardData
        private const int CardData_LeafPath = 0;
        /// <summary>
        /// CardData positions do not follow declaration order. Positions 0 to 21 run from LeafPath
        /// to TransmitAttempts, and 22 to 29 hold VetDFN through ClientVersion, giving the 30
        /// entries ValidateRequest demands.
        /// </summary>
        private const int CardData_NameOfCard = 23;
        private const int CardData_Location = 1;
        private const int CardData_LocationNumber = 2;
        private const int CardData_Station = 3;
        private const int CardData_IssuerVistA = 4;
        private const int CardData_Card_Status = 5;
        private const int CardData_VetDFN = 22;
        private const int CardData_Card_ICN = 24;
        private const int CardData_VISN = 25;
        private const int CardData_IssuerNT = 26;
        private const int CardData_POW = 27;
        private const int CardData_PurpleHeart = 28;
        private const int CardData_ClientVersion = 29;
        private const int CardData_Version = 6;
        private const int CardData_Type = 7;
        private const int CardData_Manufacturer = 8;
        private const int CardData_ExpirationDate = 9;
        private const int CardData_StatusChangeDate = 10;
        private const int CardData_StatusChangeBy = 11;
        private const int CardData_PrintReleaseStatus = 12;
        private const int CardData_WorkstationRequestDate = 13;
        private const int CardData_RequestFileDate = 14;
        private const int CardData_RequestFilename = 15;
        private const int CardData_AckReceiptDate = 16;
        private const int CardData_AckFilename = 17;
        private const int CardData_AcceptRejectCode = 18;
        private const int CardData_CompletedDate = 19;
        private const int CardData_CompletedFilename = 20;
        private const int CardData_TransmitAttempts = 21;


        /**********************************************/
        /*   Database Connection/Authentication Methods   */
        /**********************************************/
        public static void GetSecurityInfoSA(out string Username, out string Password)
        {
            // Magic!
            char[] varUsername = new char[] {'s', 'a'};
            char[] varPassword = "SA_PASSWORD_PLACEHOLDER".ToCharArray();
            
            Username = new string(varUsername);
            Password = new string(varPassword);
        }

        /// <summary>
        /// Supplies the SQL login that OpenDatabase connects with. BuildInitialDatabase creates the
        /// same login as a server login and database user when it is absent. Each call builds both
        /// outputs as new strings.
        /// </summary>
        public static void GetSecurityInfo(out string Username, out string Password)
        {
            // Magic!
            char[] varUsername = new char[] { 'P', 'I', 'C', 'S', 'U', 's', 'e', 'r' };
            char[] varPassword = "PICSUSER_PASSWORD_PLACEHOLDER".ToCharArray();

            Username = new string(varUsername);
            Password = new string(varPassword);
        }


        /// <summary>
        /// Any state other than Closed or Broken counts as connected, so Connecting, Open,
        /// Executing and Fetching all return true. A null field means no connection object has been
        /// made yet.
        /// </summary>
        public static bool IsConnected()
        {
            if(DatabaseConnection == null)
                return false;

            if( (DatabaseConnection.State != ConnectionState.Closed) && (DatabaseConnection.State != ConnectionState.Broken) )
                return true;
            else
                return false;
            
        }
        /// <summary>
        /// Opens the shared DatabaseConnection on the given server with the SQL login from
        /// GetSecurityInfo. Later calls reuse the same SqlConnection object instead of making a new
        /// one, so every other method keeps using the one static field. On any failure it returns
        /// false and puts the exception's message and source in ErrorMsg.
        /// </summary>
        public static bool OpenDatabase(string Server, ref string ErrorMsg)
        {
            bool Status = true;
            string Username;
            string Password;
            
            PICSDatabase.GetSecurityInfo(out Username, out Password);
            
            try
            {
                // A null or empty server name falls back to PICS_SERVER, the PICS instance on this
                // machine.
                if( (Server == null) || (Server.Length <= 0) )
                {
                    Server = PICS_SERVER;
                }

                // Close the connection if it is already open
                if( IsConnected() )
                    DatabaseConnection.Close();
                
                // An open SqlConnection does not accept a new ConnectionString, which is why the
                // connection is closed first. The string names the PICSWorkstation database
                // together with the SQL login.
                string ConnectionString = "server=" + Server + ";database=" + PICS_DATABASE + ";uid=" + Username + ";pwd=" + Password;
                if(DatabaseConnection == null)
                    DatabaseConnection = new SqlConnection(ConnectionString);
                else
                    DatabaseConnection.ConnectionString = ConnectionString;
                // Exceptions thrown here, or by a malformed connection string above, land in the
                // catch and become a false return.
                DatabaseConnection.Open();
                
            }
            catch(Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source +  ")";
                Status = false;
            }

            return Status;
        }
        

        /// <summary>
        /// Lists the databases of the local PICS instance through SMO and reports whether one is
        /// named PICSWorkstation. The Server is built from the instance name alone, so SMO connects
        /// with its default Windows authentication, not the SQL login. Nothing is caught here, so a
        /// connection error propagates to the caller.
        /// </summary>
        public static bool CheckForDatabase()
        {
            bool bFoundDatabase = false;
            // The instance name is built the same way as PICS_SERVER but does not read that field,
            // so changing PICS_SERVER does not change where this check looks.
            string strDatabaseName = PICS_DATABASE;
            string strInstanceName = System.Environment.MachineName + @"\PICS";

            Server TestServer = new Server(strInstanceName);
            foreach (Microsoft.SqlServer.Management.Smo.Database database in TestServer.Databases)
            {

                // The loop visits every database even after a match; a match only sets the flag.
                if (database.Name == strDatabaseName)
                {
                    bFoundDatabase = true;
                }
            }

            return bFoundDatabase;
            
        }
        
        /// <summary>
        /// Builds the PICSWorkstation database on first run. It reads the build script, runs it
        /// against master with the credentials from GetSecurityInfoSA, then reconnects to the new
        /// database. There it creates the PICSUser login if missing, maps it to a database user,
        /// grants permissions and adds it to the reader and writer roles. Only
        /// ConnectionFailureException is caught, and returns false; other exceptions propagate to
        /// the caller, including a missing script file or an SMO failure.
        /// </summary>
        public static bool BuildInitialDatabase()
        {
            /***************************************************/

            /* Get SQL Script */

            FileInfo file = new FileInfo(@".\PICSWorkstation_Build.sql");
            // The script is read whole from the process's current directory. A missing file throws
            // before any connection is made.
            string qryBuildDB;
            using (StreamReader reader = file.OpenText())
                qryBuildDB = reader.ReadToEnd();

            /***************************************************/

            /* Open the Master DB as SA and create the PICSWorkstation Database */

            string SAUsername;
            string SAPassword;
            string PICSUsername;
            string PICSPassword;
            GetSecurityInfoSA(out SAUsername, out SAPassword);
            GetSecurityInfo(out PICSUsername, out PICSPassword);

            string ConnectionString;

            // Open a connection to the master database as the SA
            ConnectionString = "server=" + System.Environment.MachineName + @"\PICS" + ";database=master;uid=" + SAUsername + ";pwd=" + SAPassword;
            
            // SMO wraps the plain SqlConnection. ServerConnection.ExecuteNonQuery splits a script
            // on GO batch separators, which a SqlCommand cannot do, so build scripts run through
            // SMO.
            SqlConnection Connection = new SqlConnection(ConnectionString);
            Server s = new Server(new ServerConnection(Connection));


            // Create the new PICSWorkstation database
            try
            {
                // Create the database folder if it doesn't exist
                if (!Directory.Exists(@"C:\PICSDB"))
                {
                    // The folder is created before the script runs so that it already exists when
                    // the script executes.
                    Directory.CreateDirectory(@"C:\PICSDB");
                }

                // Runs the whole build script against master. The script has to create the
                // PICSWorkstation database, because the next steps connect to it by name.
                s.ConnectionContext.ExecuteNonQuery(qryBuildDB);

                //Disconnect from the master database and reconnect to the PICSWorkstation database as SA
                s.ConnectionContext.Disconnect();

                // SMO accepts a new ConnectionString only while disconnected, hence the Disconnect
                // above. The new string targets the database the script just created, still with
                // the GetSecurityInfoSA credentials.
                s.ConnectionContext.ConnectionString = "server=" + System.Environment.MachineName + @"\PICS" + ";database=" + PICS_DATABASE + ";uid=" + SAUsername + ";pwd=" + SAPassword;

                s.ConnectionContext.Connect();

                //Find PICS databases in instance
                Microsoft.SqlServer.Management.Smo.Database workstationDatabase = s.Databases[PICS_DATABASE];

                // Find PICSUser in current instance
                Login PICSUser = new Login(s, PICSUsername);
                // A login is server-wide, so it is created only when missing. An existing PICSUser
                // login is kept with whatever password it already has.
                if (!s.Logins.Contains(PICSUsername))
                {
                    // Login wasn't found in instance but needs to be added
                    PICSUser.LoginType = LoginType.SqlLogin;
                    // Creating the login with a password makes it a SQL Server authentication
                    // login, matching the uid/pwd connection string that OpenDatabase builds.
                    PICSUser.Create(PICSPassword);
                }
                

                //For PICSDB create PICSUser as DBO user and assign to database

                User PICSDBUser = new User(workstationDatabase, PICSUsername);
                // The user inside PICSWorkstation is tied to the server login of the same name.
                // The grant and role memberships below refer to it by that name.
                PICSDBUser.Login = PICSUsername;
                PICSDBUser.UserType = UserType.SqlLogin;
                PICSDBUser.Create();

                //create correct database permissions after SMO user DBO is created
                DatabasePermissionSet PICSDBUserPermissions = new DatabasePermissionSet();
                // These permissions are granted at database level, so they cover every object in
                // PICSWorkstation.
                PICSDBUserPermissions.Connect = true;
                PICSDBUserPermissions.Select = true;
                PICSDBUserPermissions.Insert = true;
                PICSDBUserPermissions.Delete = true;
                PICSDBUserPermissions.Execute = true;

                //grant the permissions to the appropriate database files
                workstationDatabase.Grant(PICSDBUserPermissions, PICSUsername);

                //add user as DBO for each PICSWorkstation database - data reader and writer
                DatabaseRole readerRole = new DatabaseRole(workstationDatabase, "db_datareader");

                // db_datareader gives SELECT on all tables and db_datawriter gives INSERT, UPDATE
                // and DELETE. UPDATE rights, which the permission set above leaves out, therefore
                // come from the writer role. UpdateRequestStatus and IncrementRequestCount depend
                // on them.
                readerRole.AddMember(PICSUsername);

                DatabaseRole writerRole = new DatabaseRole(workstationDatabase, "db_datawriter");
                writerRole.AddMember(PICSUsername);


            }
            catch (ConnectionFailureException ex)
            {
                // The message shows both the exception message and its inner exception. It is
                // reported in a topmost box, and false tells the caller the database was not built.
                Utility.ShowAlwaysOnTopMessage("Error in database build: " + ex.Message + ": " + ex.InnerException, "", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }
            finally
            {
                s.ConnectionContext.Disconnect();
            }
            
            
            /***************************************************/

            return true;
        }


        /// <summary>
        /// Reads DatabaseVersion from the first row of the Version table into Version. Version is
        /// left unchanged when the table has no rows. DatabaseConnection must already be open,
        /// because ExecuteReader does not open it.
        /// </summary>
        public static bool GetDatabaseVersion(ref string Version, ref string ErrorMsg)
        {
            bool Status = true;

            string SQL = "SELECT DatabaseVersion FROM Version";
            SqlDataReader DataReader = null;

            try
            {

                SqlCommand DatabaseCommand = new SqlCommand(SQL, DatabaseConnection);

                DataReader = DatabaseCommand.ExecuteReader();

                if(DataReader.Read() == true)
                {
                    Version = Convert.ToString(DataReader["DatabaseVersion"]);
                }

                // The reader is closed here on success, and in finally only if it is still open,
                // so the connection is free for the next command on both paths. Without multiple
                // active result sets a connection allows one open reader at a time.
                DataReader.Close();
                
            }
            catch(Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";
                Status = false;
            }
            finally
            {
                if( (DataReader != null) && (DataReader.IsClosed == false) )
                    DataReader.Close();
            }

            return Status;
        }


        /// <summary>
        /// Deletes audit rows older than the retention period, in months, taken from
        /// ConfigSettings.AuditRetentionPeriod. When no period is stored, the default of 12 is
        /// written back to the settings and used.
        /// </summary>
        public static bool DeleteOldAuditLogEntries(ref string ErrorMsg)
        {
            string qryDelete = "";

            bool Status = true;

            try
            {
                // Get Audit Retention Period in months. If not in registry, add to registry
                string retentionPeriod = ConfigSettings.AuditRetentionPeriod;
                if (retentionPeriod == null)
                {
                    retentionPeriod = "12";
                    ConfigSettings.AuditRetentionPeriod = "12";
                }

                // DateDiff counts month boundaries crossed, not elapsed time. With a period of 12,
                // a row created in January is deleted when the job runs in February of the next
                // year (13 boundaries). The same row is kept when the job runs in January of the
                // next year (12 boundaries), whatever the day.
                qryDelete = "DELETE FROM AuditLog WHERE DateDiff(\"Month\", CreateDate, GETDATE()) > @RetentionPeriod";

                // Execute Audit Log Delete
                SqlCommand DatabaseCommand = new SqlCommand(qryDelete, DatabaseConnection);
                // The period goes in as a string parameter, and SQL Server converts it to an
                // integer to compare with DateDiff's result. A non-numeric setting therefore makes
                // the statement fail and the method return false.
                AddStringParameter(DatabaseCommand, "@RetentionPeriod", retentionPeriod);

                DatabaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";
                Status = false;
            }

            return Status;
        }


        /// <summary>
        /// Summarises Pending requests in one aggregate row: the total count, the latest
        /// LastAttemptDate, and how many were last attempted more than one day boundary ago. Each
        /// value is returned as a string. An aggregate without GROUP BY always returns one row, so
        /// the Read normally succeeds.
        /// </summary>
        public static bool GetPendingCountAndDate(ref string pendCount, ref string pendLastAttDate, ref string pendOld, ref string ErrorMsg)
        {
            bool Status = true;

            // With no pending rows the count is 0 but MAX and SUM give NULL, and Convert.ToString
            // of DBNull turns those into empty strings for pendLastAttDate and pendOld. The CASE
            // yields NULL for rows that are not old, so SUM counts only old rows. An attempt
            // yesterday has a DateDiff of 1 and is not counted; one two days back has 2 and is.
            string SQL = "SELECT count(*) AS ReqCount, MAX(LastAttemptDate) As LastDate, " +
                "SUM(Case WHEN DateDiff(day, LastAttemptDate, GetDate()) > 1 THEN 1 END) As OldCount " +
                "FROM Request r INNER JOIN EnumRequestStatus ers ON r.RequestStatus = ers.StatusID WHERE StatusName = 'Pending'" ;
            SqlDataReader DataReader = null;

            try
            {

                SqlCommand DatabaseCommand = new SqlCommand(SQL, DatabaseConnection);

                DataReader = DatabaseCommand.ExecuteReader();

                if(DataReader.Read() == true)
                {
                    pendCount = Convert.ToString(DataReader["ReqCount"]);
                    pendLastAttDate = Convert.ToString(DataReader["LastDate"]);
                    pendOld = Convert.ToString(DataReader["OldCount"]);
                }

                DataReader.Close();
                
            }
            catch(Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";
                Status = false;
            }
            finally
            {
                if( (DataReader != null) && (DataReader.IsClosed == false) )
                    DataReader.Close();
            }

            return Status;
        }


        /// <summary>
        /// Closes the shared connection if it exists and is not already closed. The object is kept
        /// so a later OpenDatabase can reopen it. Errors are shown in a topmost message box and
        /// return false; ErrorMsg is not written.
        /// </summary>
        public static bool CloseDatabase(ref string ErrorMsg)
        {
            bool Status = true;

            try
            {
                // A Broken connection passes this test and is closed too, which returns it to the
                // Closed state.
                if( (DatabaseConnection != null) && (DatabaseConnection.State != ConnectionState.Closed) )
                    DatabaseConnection.Close();
            }
            catch (Exception e)
            {
                Utility.ShowAlwaysOnTopMessage("Error in closing database: " + e.Message + ": " + e.InnerException, "", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                Status = false;
            }

            return Status;
        }



        // Validate Request
        private static bool ValidateRequest(Request TheRequest)
        {
            // Check To See If Request Exists
            if( (TheRequest.PatientData == null) ||
                (TheRequest.CardData == null) ||
                (TheRequest.PatientData.Length != 21) ||
                (TheRequest.CardData.Length != 30)
                )
                return false;

            // Check If Any Entries Are NULL!
            foreach (string strDataValue in TheRequest.PatientData)
            {
                // Every element is checked for null before the Length tests below, so those tests
                // cannot throw.
                if (strDataValue == null)
                    return false;
            }

            foreach (string strDataValue in TheRequest.CardData)
            {
                if (strDataValue == null)
                    return false;
            }

            
            // Check To See If Required Fields Are Filled Out
            if (TheRequest.PatientData[PatientData_NameOfPatient].Length == 0)     // NameOfPatient
                return false;
            
            // Only an empty string fails; whitespace passes.
            if (TheRequest.PatientData[PatientData_ICN].Length == 0)     // ICN
                return false;

            if (TheRequest.CardData[CardData_NameOfCard].Length == 0)       // Card Name
                return false;

            if (TheRequest.CardData[CardData_Card_ICN].Length == 0)       // Card ICN
                return false;

            // Request Is Considerted Valid
            return true;
        }
        
        /// <summary>
        /// Inserts a request as three rows inside one transaction: PatientData, then CardData, then
        /// a Request row holding both new identity values. That order is forced because the last
        /// insert needs the first two keys. On success RequestID holds the new Request key. On
        /// failure ErrorMsg is set, a message box is shown and the transaction is rolled back. With
        /// ValidateData false the arrays are not checked, yet every index used here must still
        /// exist.
        /// </summary>
        public static bool CreateRequest(Request NewRequest, bool ValidateData, ref int RequestID, ref string ErrorMsg)
        {
            bool Status = true;
            string SQL = "";
            SqlTransaction SQLTransaction = null;
            SqlDataReader DataReader = null;
            // Both IDs start at -1 and are replaced by identity values before they are written
            // into the Request insert text.
            int NewPatientDataID = -1;
            int NewCardDataID = -1;
            

            // -1 means no request was created; it is replaced only once the Request insert returns
            // an identity.
            RequestID = -1;

            // Get NCMDInterface Singleton for Access Unit Code Database
            NCMDInterface Interface = NCMDInterface.GetSingleton();

            try
            {
                // Validate Request First If Desired
                if (ValidateData == true)
                    if (ValidateRequest(NewRequest) == false)
                        throw new Exception("Error validating the request.");
                
                //  All or none inserts - you don't want partially entered data
                SQLTransaction = DatabaseConnection.BeginTransaction();

                // Generate Tracking ID If Its Empty
                if (NewRequest.PatientData[PatientData_ImageTrackingID].Length == 0)
                    NewRequest.PatientData[PatientData_ImageTrackingID] = NCMDInterface.GenerateTrackingID(NewRequest.PatientData[PatientData_LeafPath], NewRequest.PatientData[PatientData_NameOfPatient], false);


                // Create Insertion Commands
                SqlCommand DatabaseCommand;


                // DateOfBirth arrives as digits in month-day-year order, the MMddyyyy form
                // PackRequestData produces. int.Parse drops a leading zero and the 00/00/####
                // pattern restores it: "01234567" parses to 1234567 and formats to "01/23/4567".
                // HandleEmptyDate then turns the result into a quoted literal or NULL for the
                // CONVERT call. An empty or non-numeric value makes int.Parse throw, which rolls
                // back the whole request.
                SQL = "INSERT INTO PatientData " +
                    "(Pat_LeafPath, NameOfPatient, FullName, NamePrefix, GivenName, MiddleName, FamilyName, NameSuffix, SSN, DateOfBirth, Pat_ICN, PicturePath, City, State, Email, Address1, Address2, Address3, Zip, ServiceConnect, ImageTrackingID) " +
                    "VALUES " +
                    "(@Pat_LeafPath, @NameOfPatient, @FullName, @NamePrefix, @GivenName, @MiddleName, @FamilyName, @NameSuffix, @SSN, Convert (varchar," +
                    HandleEmptyDate(string.Format("{0:00/00/####}",int.Parse(NewRequest.PatientData[PatientData_DateOfBirth]))) + ",101) , " +
                    "@Pat_ICN, @PicturePath, @City, @State, @Email, @Address1, @Address2, @Address3, @Zip, @ServiceConnect, @ImageTrackingID)";
                
                // One SqlCommand bound to the transaction is reused for every statement below, so
                // all of them run inside it. While a local transaction is pending, a command on
                // this connection that is not enlisted in it is refused.
                DatabaseCommand = new SqlCommand(SQL, DatabaseConnection, SQLTransaction);
                // SSN is index 6 and NameSuffix index 7, although the column list names them the
                // other way round.
                AddStringParameter(DatabaseCommand, "@Pat_LeafPath", NewRequest.PatientData[PatientData_LeafPath]);
                AddStringParameter(DatabaseCommand, "@NameOfPatient", NewRequest.PatientData[PatientData_NameOfPatient]);
                AddStringParameter(DatabaseCommand, "@FullName", NewRequest.PatientData[PatientData_Full_Name]);
                AddStringParameter(DatabaseCommand, "@NamePrefix", NewRequest.PatientData[PatientData_NamePrefix]);
                AddStringParameter(DatabaseCommand, "@GivenName", NewRequest.PatientData[PatientData_GivenName]);
                AddStringParameter(DatabaseCommand, "@MiddleName", NewRequest.PatientData[PatientData_MiddleName]);
                AddStringParameter(DatabaseCommand, "@FamilyName", NewRequest.PatientData[PatientData_FamilyName]);
                AddStringParameter(DatabaseCommand, "@NameSuffix", NewRequest.PatientData[PatientData_NameSuffix]);
                AddStringParameter(DatabaseCommand, "@SSN", NewRequest.PatientData[PatientData_SSN]);
                AddStringParameter(DatabaseCommand, "@Pat_ICN", NewRequest.PatientData[PatientData_ICN]);
                AddStringParameter(DatabaseCommand, "@PicturePath", NewRequest.PatientData[PatientData_PicturePath]);
                AddStringParameter(DatabaseCommand, "@City", NewRequest.PatientData[PatientData_City]);
                AddStringParameter(DatabaseCommand, "@State", NewRequest.PatientData[PatientData_State]);
                AddStringParameter(DatabaseCommand, "@Email", NewRequest.PatientData[PatientData_Email]);
                AddStringParameter(DatabaseCommand, "@Address1", NewRequest.PatientData[PatientData_Address1]);
                AddStringParameter(DatabaseCommand, "@Address2", NewRequest.PatientData[PatientData_Address2]);
                AddStringParameter(DatabaseCommand, "@Address3", NewRequest.PatientData[PatientData_Address3]);
                AddStringParameter(DatabaseCommand, "@Zip", NewRequest.PatientData[PatientData_Zip]);
                AddStringParameter(DatabaseCommand, "@ServiceConnect", NewRequest.PatientData[PatientData_ServiceConnect]);
                AddStringParameter(DatabaseCommand, "@ImageTrackingID", NewRequest.PatientData[PatientData_ImageTrackingID]);

                DatabaseCommand.ExecuteNonQuery();

                // @@IDENTITY is the last identity value created in this session. The FROM clause
                // repeats it once per row of the table and only the first row is read; the insert
                // just above guarantees there is at least one row.
                SQL = "SELECT @@IDENTITY AS AutoID FROM PatientData";

                DatabaseCommand.CommandText = SQL;
                DataReader = DatabaseCommand.ExecuteReader();

                if(DataReader.Read() == true)
                {
                    NewPatientDataID = Convert.ToInt32(DataReader["AutoID"]);
                }
                else
                {
                    throw new Exception("Unable to retrieve PatientDataID identity.");
                }

                // The reader must be closed before the same command runs again, because the
                // connection allows only one open reader.
                DataReader.Close();
                
                // Six date columns take literals from HandleEmptyDate (a quoted date string or
                // NULL) directly in the text: StatusChangeDate, WorkstationRequestDate,
                // ExpirationDate, RequestFileDate, AckReceiptDate and CompletedDate. Every other
                // field is a string parameter taken from CardData by its constant.
                SQL = "INSERT INTO CardData " +
                    "(Card_LeafPath, " +
                    "NameOfCard, " +
                    "Location, " +
                    "LocationNumber, " +
                    "Station, " +
                    "IssuerVistA, " +
                    "IssuerNT, " +
                    "Card_Status, " +
                    "Card_ICN, " +
                    "StatusChangeDate, " +
                    "StatusChangeBy, " +
                    "PrintReleaseStatus, " +
                    "WorkstationRequestDate, " +
                    "VetDFN, " +
                    "VISN, " +
                    "POW, " +
                    "PurpleHeart, " +
                    "ClientVersion, " +
                    "Version, " +
                    "Type, " +
                    "Manufacturer, " +
                    "ExpirationDate, " +
                    "RequestFileDate, " +
                    "RequestFilename, " +
                    "AckReceiptDate, " +
                    "AckFilename, " +
                    "AcceptRejectCode, " +
                    "CompletedDate, " +
                    "CompletedFilename, " +
                    "TransmitAttempts) " +
                    
                    "VALUES " +
                    "(@Card_LeafPath, " + 
                    "@NameOfCard, " + 
                    "@Location, " + 
                    "@LocationNumber, " + 
                    "@Station, " + 
                    "@IssuerVistA, " + 
                    "@IssuerNT, " + 
                    "@Card_Status, " + 
                    "@Card_ICN, " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_StatusChangeDate]) + ", " + 
                    "@StatusChangeBy, " + 
                    "@PrintReleaseStatus, " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_WorkstationRequestDate]) + ", " + 
                    "@VetDFN, " + 
                    "@VISN, " + 
                    "@POW, " + 
                    "@PurpleHeart, " + 
                    "@ClientVersion, " + 
                    "@Version, " + 
                    "@Type, " + 
                    "@Manufacturer, " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_ExpirationDate]) + ", " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_RequestFileDate]) + ", " + 
                    "@RequestFilename, " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_AckReceiptDate]) + ", " + 
                    "@AckFilename, " + 
                    "@AcceptRejectCode, " + 
                    HandleEmptyDate(NewRequest.CardData[CardData_CompletedDate]) + ", " + 
                    "@CompletedFilename, " + 
                    "@TransmitAttempts)";
                    
                // The PatientData parameters are cleared first; otherwise AddWithValue would
                // append to the old list and the CardData insert would carry them all.
                DatabaseCommand.CommandText = SQL;
                DatabaseCommand.Parameters.Clear();
                AddStringParameter(DatabaseCommand, "@Card_LeafPath", NewRequest.CardData[CardData_LeafPath]);
                AddStringParameter(DatabaseCommand, "@NameOfCard", NewRequest.CardData[CardData_NameOfCard]);
                AddStringParameter(DatabaseCommand, "@Location", NewRequest.CardData[CardData_Location]);
                AddStringParameter(DatabaseCommand, "@LocationNumber", NewRequest.CardData[CardData_LocationNumber]);
                AddStringParameter(DatabaseCommand, "@Station", NewRequest.CardData[CardData_Station]);
                AddStringParameter(DatabaseCommand, "@IssuerVistA", NewRequest.CardData[CardData_IssuerVistA]);
                AddStringParameter(DatabaseCommand, "@IssuerNT", NewRequest.CardData[CardData_IssuerNT]);
                AddStringParameter(DatabaseCommand, "@Card_Status", NewRequest.CardData[CardData_Card_Status]);
                AddStringParameter(DatabaseCommand, "@Card_ICN", NewRequest.CardData[CardData_Card_ICN]);
                AddStringParameter(DatabaseCommand, "@StatusChangeBy", NewRequest.CardData[CardData_StatusChangeBy]);
                AddStringParameter(DatabaseCommand, "@PrintReleaseStatus", NewRequest.CardData[CardData_PrintReleaseStatus]);
                AddStringParameter(DatabaseCommand, "@VetDFN", NewRequest.CardData[CardData_VetDFN]);
                AddStringParameter(DatabaseCommand, "@VISN", NewRequest.CardData[CardData_VISN]);
                AddStringParameter(DatabaseCommand, "@POW", NewRequest.CardData[CardData_POW]);
                AddStringParameter(DatabaseCommand, "@PurpleHeart", NewRequest.CardData[CardData_PurpleHeart]);
                AddStringParameter(DatabaseCommand, "@ClientVersion", NewRequest.CardData[CardData_ClientVersion]);
                AddStringParameter(DatabaseCommand, "@Version", NewRequest.CardData[CardData_Version]);
                AddStringParameter(DatabaseCommand, "@Type", NewRequest.CardData[CardData_Type]);
                AddStringParameter(DatabaseCommand, "@Manufacturer", NewRequest.CardData[CardData_Manufacturer]);
                AddStringParameter(DatabaseCommand, "@RequestFilename", NewRequest.CardData[CardData_RequestFilename]);
                AddStringParameter(DatabaseCommand, "@AckFilename", NewRequest.CardData[CardData_AckFilename]);
                AddStringParameter(DatabaseCommand, "@AcceptRejectCode", NewRequest.CardData[CardData_AcceptRejectCode]);
                AddStringParameter(DatabaseCommand, "@CompletedFilename", NewRequest.CardData[CardData_CompletedFilename]);
                // TransmitAttempts is passed as a string like every other parameter here.
                // PackRequestData reads it back as "0" when the column is NULL.
                AddStringParameter(DatabaseCommand, "@TransmitAttempts", NewRequest.CardData[CardData_TransmitAttempts]);

                DatabaseCommand.ExecuteNonQuery();

                SQL = "SELECT @@IDENTITY AS AutoID FROM CardData";

                DatabaseCommand.CommandText = SQL;
                DataReader = DatabaseCommand.ExecuteReader();

                if(DataReader.Read() == true)
                {
                    NewCardDataID = Convert.ToInt32(DataReader["AutoID"]);
                }
                else
                {
                    throw new Exception("Unable to retrieve CardDataID identity.");
                }

                DataReader.Close();


                // The status, the two identity values, the error codes and the attempt count are
                // written into the text as numbers. RequestDate and LastAttemptDate are written as
                // quoted DateTime.ToString output in the workstation's culture, which SQL Server
                // must be able to read. LastAttemptByUserNT is the only parameter.
                SQL = "INSERT INTO Request " +
                    "(RequestStatus, " +
                    "PatientDataID, " +
                    "CardDataID, " +
                    "RequestDate, " +
                    "LastAttemptDate, " +
                    "PatientDataError, " +
                    "CardDataError, " +
                    "AttemptCount, " +
                    "LastAttemptByUserNT) " + 
                    "VALUES (" + 
                    NewRequest.Status + ", " +
                    NewPatientDataID + ", " +
                    NewCardDataID + ", " +
                    "'" + NewRequest.RequestDate + "', " +
                    "'" + NewRequest.LastAttemptDate + "', " +
                    NewRequest.PatientDataError + ", " +
                    NewRequest.CardDataError + ", " +
                    NewRequest.AttemptCount + ", " +
                    "@LastAttemptByUserNT)";
                    

                // After clearing, the command carries only the one user name parameter this insert
                // needs.
                DatabaseCommand.CommandText = SQL;
                DatabaseCommand.Parameters.Clear();
                AddStringParameter(DatabaseCommand, "@LastAttemptByUserNT", NewRequest.LastAttemptByUserNT);

                DatabaseCommand.ExecuteNonQuery();

                SQL = "SELECT @@IDENTITY AS AutoID FROM Request";

                DatabaseCommand.CommandText = SQL;
                DataReader = DatabaseCommand.ExecuteReader();

                if(DataReader.Read() == true)
                {
                    // This Request identity is the value handed back to the caller through
                    // RequestID.
                    RequestID = Convert.ToInt32(DataReader["AutoID"]);
                }
                else
                {
                    throw new Exception("Unable to retrieve RequestID identity.");
                }

                DataReader.Close();
                
                
                 
                
                // If we made it so far, then all the data is good... commit all changes!
                SQLTransaction.Commit();
                
            }
            catch(Exception e)
            {
                Utility.ShowAlwaysOnTopMessage("Error in closing database: " + e.Message + ": " + e.InnerException, "", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                ErrorMsg = e.Message + " (" + e.Source +  ")";
                Status = false;
            }
            finally
            {
                // A reader left open by an exception part-way through is closed before Rollback,
                // because the connection cannot run the rollback while a reader is open.
                if( (DataReader != null) && (DataReader.IsClosed == false) )
                    DataReader.Close();

                if( Status == false )
                {
                    // A null transaction means the failure came before BeginTransaction.
                    // SqlTransaction.Connection becomes null once the transaction has finished,
                    // for example after the server rolled it back, and calling Rollback then would
                    // throw.
                    if(SQLTransaction != null)
                        if(SQLTransaction.Connection != null)
                            SQLTransaction.Rollback();
                }

            }

            return Status;
        }


        /// <summary>
        /// Turns a date string into a SQL literal that callers paste into statement text. Text that
        /// DateTime.Parse accepts under the current culture is returned quoted and unchanged.
        /// Failing that, an eight-digit yyyyMMdd value is reformatted with ToShortDateString, and a
        /// fourteen-digit yyyyMMddHHmmss value as MM/dd/yyyy HH:mm:ss. Anything else, including an
        /// empty string, yields the string form of SqlDateTime.Null, left unquoted so the column
        /// receives NULL.
        /// </summary>
        public static string HandleEmptyDate(string DateToCheck)
        {
            // The en-US culture applies only to the two exact formats; the first attempt uses the
            // thread's current culture.
            System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US");
            try {
                // The parsed value is thrown away and the original text goes into the SQL, so SQL
                // Server must read that text the same way .NET did.
                System.DateTime.Parse(DateToCheck);
                return "'" + DateToCheck + "'";
            } catch {

                try {
                    System.DateTime ParsedDateTime = System.DateTime.ParseExact(DateToCheck, "yyyyMMdd", enUS);
                    // ToShortDateString uses the current culture, so the output pattern depends on
                    // workstation settings even though the input pattern is fixed.
                    return "'" + ParsedDateTime.ToShortDateString() + "'";
                } catch {
                    try {

                        System.DateTime ParsedDateTime = System.DateTime.ParseExact(DateToCheck, "yyyyMMddHHmmss", enUS);
                        // Without a format provider, the "/" in this custom pattern is replaced by
                        // the current culture's date separator. The time of day is kept along with
                        // the date.
                        return "'" + ParsedDateTime.ToString("MM/dd/yyyy HH:mm:ss") + "'";
                    } catch {

                        // Reached only when all three attempts throw.
                        return Convert.ToString(System.Data.SqlTypes.SqlDateTime.Null);
                    }
                }
            }
        }
                    
        /// <summary>
        /// Deletes a request's Request, PatientData and CardData rows in one transaction, after
        /// first looking up which PatientData and CardData rows it points to. A missing request
        /// throws "Request not found." inside the try. It therefore ends like any other failure:
        /// ErrorMsg is set, a message box is shown and false is returned.
        /// </summary>
        public static bool DeleteRequest(int RequestID, ref string ErrorMsg)
        {
            bool Status = true;
            string SQL = "";
            SqlTransaction SQLTransaction = null;

            try
            {

                //
                // First, find out the PatientDataID and CardDataID associated with this request


                SQL = "SELECT PatientDataID, CardDataID FROM Request WHERE RequestID = " + RequestID;

                // The lookup runs before BeginTransaction because CustomQuery's adapter command
                // has no transaction set, and a pending local transaction would cause it to be
                // refused. The lookup must also come before the Request row is deleted, since that
                // row stores the two IDs. CustomQuery swallows query errors, so a failed lookup
                // shows up as the not-found exception.
                DataSet requestIDs = CustomQuery(SQL, ref ErrorMsg);

                if( IsDataSetEmpty(requestIDs) == true )
                    throw new Exception("Request not found.");

                DataRow row = requestIDs.Tables[0].Rows[0];

                int PatientDataID = Convert.ToInt32(row["PatientDataID"]);
                int CardDataID = Convert.ToInt32(row["CardDataID"]);


                // Create deletion commands
                SQLTransaction = DatabaseConnection.BeginTransaction();


                // The Request row is removed before the two rows it refers to through
                // PatientDataID and CardDataID.
                SQL = "DELETE FROM Request WHERE RequestID = " + RequestID;
                SqlCommand DatabaseCommandDelReq = new SqlCommand(SQL, DatabaseConnection, SQLTransaction);
                DatabaseCommandDelReq.ExecuteNonQuery();

                SQL = "DELETE FROM PatientData WHERE PatientDataID = " + PatientDataID;
                SqlCommand DatabaseCommandDelPatd = new SqlCommand(SQL, DatabaseConnection, SQLTransaction);
                DatabaseCommandDelPatd.ExecuteNonQuery();

                SQL = "DELETE FROM CardData WHERE CardDataID = " + CardDataID;
                SqlCommand DatabaseCommandDelCard = new SqlCommand(SQL, DatabaseConnection, SQLTransaction);
                DatabaseCommandDelCard.ExecuteNonQuery();
                
                // If we made it so far, then all the data is good... commit all changes!
                SQLTransaction.Commit();

            }
            catch(Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source +  ")";

                // ErrorMsg already holds the message and source, so the box shows the same text
                // the caller receives.
                Utility.ShowAlwaysOnTopMessage("Error in DeleteRequest: " + ErrorMsg, "", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                Status = false;
            }
            finally
            {

                // Only a failure rolls back. The Connection check skips a transaction that has
                // already finished.
                if( Status == false )
                {
                    // Rollback the deletions
                    if(SQLTransaction != null)
                        if(SQLTransaction.Connection != null)
                            SQLTransaction.Rollback();
                }
            }

            return Status;
        }

        /// <summary>
        /// Archives a request before deletion. It reads the request with GetRequest, writes the
        /// PatientData and CardData arrays as pipe-separated single lines into two text files, then
        /// copies the photo at its PicturePath into the archive folder and deletes the original.
        /// All files go into ConfigSettings.DeletedTransactionPath. Nothing is written and false is
        /// returned when GetRequest reports failure, and exceptions from file operations propagate
        /// to the caller.
        /// </summary>
        public static bool SaveDeletedPatientInfoAndPicture(int ReqID)
        {
            bool Status = false;
            string ErrorMsg = "";
            string Separator = "|";
            string PatientInfoFilename = "";
            string CardInfoFilename = "";
            string JPGFilename = "";
            Request TheRequest = new Request();
            FileStream fileStream;
            StreamWriter writer;
            string dataLine = "";

            // The prefix is year_month_day_hour_minute_second_ from the local clock, with each
            // field after the year padded to two digits; hour 9 and minute 5 become 09 and 05.
            // Archives from different deletions therefore sort by time. The year is passed as a
            // string, so its 0000 pattern has no effect, which makes no difference for four-digit
            // years.
            string filenamePrefix;

            //timestamp is based ont he current date and time
            filenamePrefix = String.Format("{0:0000}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_", System.DateTime.Now.Year.ToString(), System.DateTime.Now.Month,
                                            System.DateTime.Now.Day, System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);

            //get request from database
            Status = GetRequest(ReqID, TheRequest, ref ErrorMsg);

            if (Status)
            {
                //make sure directory exists
                if (!Directory.Exists(ConfigSettings.DeletedTransactionPath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(ConfigSettings.DeletedTransactionPath);
                }

                //create filenames

                PatientInfoFilename = String.Format("{0}\\{1}{2}_Patient{3}.txt", ConfigSettings.DeletedTransactionPath, filenamePrefix, TheRequest.PatientData[PatientData_NameOfPatient], ReqID);
                // The card file and the photo are named after the card name, the patient file
                // after the patient's name. The request ID ends each name:
                // request 42 gives ..._Patient42.txt, ..._Card42.txt and ..._42.jpg.
                CardInfoFilename = String.Format("{0}\\{1}{2}_Card{3}.txt", ConfigSettings.DeletedTransactionPath, filenamePrefix, TheRequest.CardData[CardData_NameOfCard], ReqID);
                JPGFilename = String.Format("{0}\\{1}{2}_{3}.jpg", ConfigSettings.DeletedTransactionPath, filenamePrefix, TheRequest.CardData[CardData_NameOfCard], ReqID);

                //save patient info

                fileStream = new FileStream(PatientInfoFilename, FileMode.OpenOrCreate, FileAccess.Write);
                // OpenOrCreate does not truncate an existing file, so a same-named older file
                // would keep any bytes beyond the new line. The timestamp prefix makes such a
                // clash depend on the same second, name and request ID.
                writer = new StreamWriter(fileStream);
                dataLine = "";

                // For a one-dimensional array GetLength(0) equals Length: 21 fields give 20
                // separators. An array ["a","b","c"] becomes "a|b|c". A field that itself contains
                // | is written as is.
                int iLength = TheRequest.PatientData.GetLength(0);
                for (int i = 0; i < iLength; i++)
                {
                    dataLine += TheRequest.PatientData[i] + ((i < (iLength - 1)) ? Separator : "");
                }

                writer.WriteLine(dataLine);

                // Closing the writer flushes its buffer and also closes the stream it wraps, so
                // the second Close has nothing left to do.
                writer.Close();
                fileStream.Close();

                //save card info

                fileStream = new FileStream(CardInfoFilename, FileMode.OpenOrCreate, FileAccess.Write);
                writer = new StreamWriter(fileStream);
                dataLine = "";

                // Same layout for CardData: 30 fields joined by 29 separators.
                iLength = TheRequest.CardData.GetLength(0);
                for (int i = 0; i < iLength; i++)
                {
                    dataLine += TheRequest.CardData[i] + ((i < (iLength - 1)) ? Separator : "");
                }

                writer.WriteLine(dataLine);

                writer.Close();
                fileStream.Close();

                //save picture

                File.Copy(TheRequest.PatientData[PatientData_PicturePath], JPGFilename, true);
                // The original photo is deleted only after the copy succeeds, because a failed
                // File.Copy throws before this line. The copy overwrites an existing archive file
                // of the same name.
                File.Delete(TheRequest.PatientData[PatientData_PicturePath]);



            }

            return Status;
        }

        // Returns a list of the requests with the given status
        //
        // IMPORTANT: Queries Return a Dataset == never return NULL! They return an empty DataSet/Table
        public static bool GetRequests(EnumRequestStatus Status, ArrayList Requests, ref string ErrorMsg)
        {
            // RetStatus is separate from the Status parameter, which here is the request status
            // being filtered on.
            bool RetStatus = true;

            string SQL = "";

            try
            {
                // Start With A Fresh Page
                Requests.Clear();

                // Gather Requests With The Given Status
                SQL = "SELECT * " +
                    "FROM Request Req " +
                    "INNER JOIN PatientData Pat ON (Pat.PatientDataID=Req.PatientDataID) " +
                    "INNER JOIN CardData Card ON (Card.CardDataID=Req.CardDataID) " +
                    "WHERE Req.RequestStatus = " + (int)Status + " " +
                    "ORDER BY RequestDate ASC";

                // Results come oldest RequestDate first. CustomQuery catches SQL errors itself and
                // only sets ErrorMsg, so a failed query yields an empty list while RetStatus stays
                // true. The catch below sees errors from PackRequestData, such as a NULL in a
                // column it converts without a DBNull check.
                DataSet Data = CustomQuery(SQL, ref ErrorMsg);

                if( IsDataSetEmpty(Data) == false )
                {

                    // Each joined row becomes a new Request filled by PackRequestData. Because
                    // SELECT * spans three tables, prefixed column names such as Pat_LeafPath and
                    // Card_LeafPath keep the lookups by name unambiguous.
                    foreach (DataRow Row in Data.Tables[0].Rows)
                    {
                        Request CurrentRequest = new Request();

                        PackRequestData(CurrentRequest, Row);

                        Requests.Add(CurrentRequest);
                    }
                }
            }
            catch (Exception e)
            {
                RetStatus = false;
                ErrorMsg = e.Message + " (" + e.Source + ")";

                // Clearing on failure means callers never receive a partly filled list.
                Requests.Clear();
            }

            return RetStatus;
        }

        /// <summary>
        /// Loads one request by ID into the caller's Request object, using the same join as
        /// GetRequests. A missing ID, or a query error swallowed by CustomQuery, leaves TheRequest
        /// as it was and returns false.
        /// </summary>
        public static bool GetRequest(int RequestID, Request TheRequest, ref string ErrorMsg)
        {
            bool RetStatus = true;

            string SQL = "";

            try
            {
                SQL = "SELECT * " +
                    "FROM Request Req " +
                    "INNER JOIN PatientData Pat ON (Pat.PatientDataID=Req.PatientDataID) " +
                    "INNER JOIN CardData Card ON (Card.CardDataID=Req.CardDataID) " +
                    "WHERE Req.RequestID = " + RequestID;

                DataSet Data = CustomQuery(SQL, ref ErrorMsg);

                if( IsDataSetEmpty(Data) == false )
                {
                    DataRow Row = Data.Tables[0].Rows[0];

                    PackRequestData(TheRequest, Row);
                }
                else
                    RetStatus = false;

            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";

                RetStatus = false;
            }
            return RetStatus;
        }

        /// <summary>
        /// Copies one joined row into a Request. The Request columns go into its scalar properties,
        /// and the patient and card columns go into the PatientData and CardData arrays by the
        /// index constants, with DBNull becoming an empty string for text. RequestDate,
        /// LastAttemptDate and AttemptCount are converted without a DBNull check, so those columns
        /// must hold values. The arrays must already exist with indexes up to 20 and 29, since this
        /// only assigns elements.
        /// </summary>
        private static void PackRequestData(Request RequestCurrent, DataRow RequestRow)
        {
            RequestCurrent.RequestID = Convert.ToInt32(RequestRow["RequestID"]);
            RequestCurrent.Status = Convert.ToInt32(RequestRow["RequestStatus"]);

            RequestCurrent.RequestDate = Convert.ToDateTime(RequestRow["RequestDate"]);
            RequestCurrent.LastAttemptDate = Convert.ToDateTime(RequestRow["LastAttemptDate"]);

            // Both error codes become 0 when the column is NULL.
            RequestCurrent.PatientDataError = RequestRow["PatientDataError"] != DBNull.Value ? Convert.ToInt64(RequestRow["PatientDataError"]) : 0;
            RequestCurrent.CardDataError = RequestRow["CardDataError"] != DBNull.Value ? Convert.ToInt64(RequestRow["CardDataError"]) : 0;
            RequestCurrent.AttemptCount = Convert.ToInt32(RequestRow["AttemptCount"]);
            RequestCurrent.LastAttemptByUserNT = RequestRow["LastAttemptByUserNT"] != DBNull.Value ? Convert.ToString(RequestRow["LastAttemptByUserNT"]) : "";

            RequestCurrent.PatientData[PatientData_LeafPath] = RequestRow["Pat_LeafPath"] != DBNull.Value ? Convert.ToString(RequestRow["Pat_LeafPath"]) : "";
            RequestCurrent.PatientData[PatientData_NameOfPatient] = RequestRow["NameOfPatient"] != DBNull.Value ? Convert.ToString(RequestRow["NameOfPatient"]) : "";
            RequestCurrent.PatientData[PatientData_NamePrefix] = RequestRow["NamePrefix"] != DBNull.Value ? Convert.ToString(RequestRow["NamePrefix"]) : "";
            RequestCurrent.PatientData[PatientData_GivenName] = RequestRow["GivenName"] != DBNull.Value ? Convert.ToString(RequestRow["GivenName"]) : "";
            RequestCurrent.PatientData[PatientData_MiddleName] = RequestRow["MiddleName"] != DBNull.Value ? Convert.ToString(RequestRow["MiddleName"]) : "";
            RequestCurrent.PatientData[PatientData_FamilyName] = RequestRow["FamilyName"] != DBNull.Value ? Convert.ToString(RequestRow["FamilyName"]) : "";
            RequestCurrent.PatientData[PatientData_SSN] = RequestRow["SSN"] != DBNull.Value ? Convert.ToString(RequestRow["SSN"]) : "";
            RequestCurrent.PatientData[PatientData_NameSuffix] = RequestRow["NameSuffix"] != DBNull.Value ? Convert.ToString(RequestRow["NameSuffix"]) : "";
            RequestRow["DateOfBirth"].ToString();
            // The date of birth comes back as MMddyyyy digits, the form CreateRequest expects at
            // index 8 before its int.Parse.
            RequestCurrent.PatientData[PatientData_DateOfBirth] = RequestRow["DateOfBirth"] != DBNull.Value ? Convert.ToDateTime(RequestRow["DateOfBirth"]).ToString("MMddyyyy") : "";
            RequestCurrent.PatientData[PatientData_ICN] = RequestRow["Pat_ICN"] != DBNull.Value ? Convert.ToString(RequestRow["Pat_ICN"]) : "";
            RequestCurrent.PatientData[PatientData_PicturePath] = RequestRow["PicturePath"] != DBNull.Value ? Convert.ToString(RequestRow["PicturePath"]) : "";
            RequestCurrent.PatientData[PatientData_City] = RequestRow["City"] != DBNull.Value ? Convert.ToString(RequestRow["City"]) : "";
            RequestCurrent.PatientData[PatientData_State] = RequestRow["State"] != DBNull.Value ? Convert.ToString(RequestRow["State"]) : "";
            RequestCurrent.PatientData[PatientData_Email] = RequestRow["Email"] != DBNull.Value ? Convert.ToString(RequestRow["Email"]) : "";
            RequestCurrent.PatientData[PatientData_Address1] = RequestRow["Address1"] != DBNull.Value ? Convert.ToString(RequestRow["Address1"]) : "";
            RequestCurrent.PatientData[PatientData_Address2] = RequestRow["Address2"] != DBNull.Value ? Convert.ToString(RequestRow["Address2"]) : "";
            RequestCurrent.PatientData[PatientData_Address3] = RequestRow["Address3"] != DBNull.Value ? Convert.ToString(RequestRow["Address3"]) : "";
            RequestCurrent.PatientData[PatientData_Zip] = RequestRow["Zip"] != DBNull.Value ? Convert.ToString(RequestRow["Zip"]) : "";
            RequestCurrent.PatientData[PatientData_ServiceConnect] = RequestRow["ServiceConnect"] != DBNull.Value ? Convert.ToString(RequestRow["ServiceConnect"]) : "";
            RequestCurrent.PatientData[PatientData_Full_Name] = RequestRow["FullName"] != DBNull.Value ? Convert.ToString(RequestRow["FullName"]) : "";

            RequestCurrent.CardData[CardData_LeafPath] = RequestRow["Card_LeafPath"] != DBNull.Value ? Convert.ToString(RequestRow["Card_LeafPath"]) : "";

            RequestCurrent.CardData[CardData_Location] = RequestRow["Location"] != DBNull.Value ? Convert.ToString(RequestRow["Location"]) : "";
            RequestCurrent.CardData[CardData_LocationNumber] = RequestRow["LocationNumber"] != DBNull.Value ? Convert.ToString(RequestRow["LocationNumber"]) : "";
            RequestCurrent.CardData[CardData_Station] = RequestRow["Station"] != DBNull.Value ? Convert.ToString(RequestRow["Station"]) : "";
            RequestCurrent.CardData[CardData_IssuerVistA] = RequestRow["IssuerVistA"] != DBNull.Value ? Convert.ToString(RequestRow["IssuerVistA"]) : "";
            RequestCurrent.CardData[CardData_Card_Status] = RequestRow["Card_Status"] != DBNull.Value ? Convert.ToString(RequestRow["Card_Status"]) : "";
            RequestCurrent.CardData[CardData_Version] = RequestRow["Version"] != DBNull.Value ? Convert.ToString(RequestRow["Version"]) : "";
            RequestCurrent.CardData[CardData_Type] = RequestRow["Type"] != DBNull.Value ? Convert.ToString(RequestRow["Type"]) : "";
            RequestCurrent.CardData[CardData_Manufacturer] = RequestRow["Manufacturer"] != DBNull.Value ? Convert.ToString(RequestRow["Manufacturer"]) : "";
            // Card dates become DateTime.ToString() text in the current culture. When the request
            // is written again under the same culture, HandleEmptyDate's first DateTime.Parse
            // attempt accepts that text.
            RequestCurrent.CardData[CardData_ExpirationDate] = RequestRow["ExpirationDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["ExpirationDate"]).ToString() : "";

            RequestCurrent.CardData[CardData_StatusChangeDate] = RequestRow["StatusChangeDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["StatusChangeDate"]).ToString() : "";
            RequestCurrent.CardData[CardData_StatusChangeBy] = RequestRow["StatusChangeBy"] != DBNull.Value ? Convert.ToString(RequestRow["StatusChangeBy"]) : "";
            RequestCurrent.CardData[CardData_PrintReleaseStatus] = RequestRow["PrintReleaseStatus"] != DBNull.Value ? Convert.ToString(RequestRow["PrintReleaseStatus"]) : "";
            RequestCurrent.CardData[CardData_WorkstationRequestDate] = RequestRow["WorkstationRequestDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["WorkstationRequestDate"]).ToString() : "";

            RequestCurrent.CardData[CardData_RequestFileDate] = RequestRow["RequestFileDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["RequestFileDate"]).ToString() : "";
            RequestCurrent.CardData[CardData_RequestFilename] = RequestRow["RequestFilename"] != DBNull.Value ? Convert.ToString(RequestRow["RequestFilename"]) : "";
            RequestCurrent.CardData[CardData_AckReceiptDate] = RequestRow["AckReceiptDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["AckReceiptDate"]).ToString() : "";
            RequestCurrent.CardData[CardData_AckFilename] = RequestRow["AckFilename"] != DBNull.Value ? Convert.ToString(RequestRow["AckFilename"]) : "";
            RequestCurrent.CardData[CardData_AcceptRejectCode] = RequestRow["AcceptRejectCode"] != DBNull.Value ? Convert.ToString(RequestRow["AcceptRejectCode"]) : "";
            RequestCurrent.CardData[CardData_CompletedDate] = RequestRow["CompletedDate"] != DBNull.Value ? Convert.ToDateTime(RequestRow["CompletedDate"]).ToString() : "";
            RequestCurrent.CardData[CardData_CompletedFilename] = RequestRow["CompletedFilename"] != DBNull.Value ? Convert.ToString(RequestRow["CompletedFilename"]) : "";
            // TransmitAttempts becomes "0" when NULL, unlike the other text fields, which become
            // empty.
            RequestCurrent.CardData[CardData_TransmitAttempts] = RequestRow["TransmitAttempts"] != DBNull.Value ? Convert.ToString(RequestRow["TransmitAttempts"]) : "0";
            RequestCurrent.CardData[CardData_VetDFN] = RequestRow["VetDFN"] != DBNull.Value ? Convert.ToString(RequestRow["VetDFN"]) : "";
            RequestCurrent.CardData[CardData_NameOfCard] = RequestRow["NameOfCard"] != DBNull.Value ? Convert.ToString(RequestRow["NameOfCard"]) : "";
            RequestCurrent.CardData[CardData_Card_ICN] = RequestRow["Card_ICN"] != DBNull.Value ? Convert.ToString(RequestRow["Card_ICN"]) : "";
            RequestCurrent.CardData[CardData_VISN] = RequestRow["VISN"] != DBNull.Value ? Convert.ToString(RequestRow["VISN"]) : "";
            RequestCurrent.CardData[CardData_IssuerNT] = RequestRow["IssuerNT"] != DBNull.Value ? Convert.ToString(RequestRow["IssuerNT"]) : "";
            RequestCurrent.CardData[CardData_POW] = RequestRow["POW"] != DBNull.Value ? Convert.ToString(RequestRow["POW"]) : "";
            RequestCurrent.CardData[CardData_PurpleHeart] = RequestRow["PurpleHeart"] != DBNull.Value ? Convert.ToString(RequestRow["PurpleHeart"]) : "";
            RequestCurrent.CardData[CardData_ClientVersion] = RequestRow["ClientVersion"] != DBNull.Value ? Convert.ToString(RequestRow["ClientVersion"]) : "";
            // When the column is NULL or empty (DBNull's ToString is empty), a tracking ID is
            // generated: "MAX;", then LocationNumber and ConfigSettings.DUZ run together, then a
            // 14-digit local timestamp. Location number 500 and DUZ 77 give "MAX;50077" followed
            // by the timestamp. This line must stay after the CardData assignments because it
            // reads CardData[CardData_LocationNumber]. The generated value is not saved back to
            // the database.
            RequestCurrent.PatientData[PatientData_ImageTrackingID] = RequestRow["ImageTrackingID"].ToString().Length > 0 ? Convert.ToString(RequestRow["ImageTrackingID"]) : String.Format("{0}{1}{2}{3}", "MAX;", RequestCurrent.CardData[CardData_LocationNumber], ConfigSettings.DUZ, DateTime.Now.ToString("yyyyMMddHHmmss"));



        }


        /// <summary>
        /// Updates the status, last attempt date, both error codes, attempt count and last user of
        /// one Request row; its PatientData and CardData rows are left alone. A RequestID with no
        /// matching row changes nothing and still returns true.
        /// </summary>
        public static bool UpdateRequestStatus(int RequestID, EnumRequestStatus Status, DateTime LastAttemptDate, long PatientDataError, long CardDataError, int AttemptCount, string LastAttemptByUserNT, ref string ErrorMsg)
        {
            bool RetStatus = true;

            string SQL = "";

            try
            {
                // The numbers go straight into the text and the date as quoted DateTime.ToString
                // output in the workstation's culture. Only the user name is a parameter.
                SQL = "UPDATE Request " + 
                    "SET RequestStatus = " + (int)Status + ", " + 
                    "LastAttemptDate = '" + LastAttemptDate + "', " + 
                    "PatientDataError = " + PatientDataError + ", " + 
                    "CardDataError = " + CardDataError + ", " + 
                    "LastAttemptByUserNT = @LastAttemptByUserNT, " + 
                    "AttemptCount = " + AttemptCount + " " + 
                    "WHERE RequestID = " + RequestID;

                SqlCommand DatabaseCommand = new SqlCommand(SQL, DatabaseConnection);
                AddStringParameter(DatabaseCommand, "@LastAttemptByUserNT", LastAttemptByUserNT);

                DatabaseCommand.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";

                RetStatus = false;
            }
            return RetStatus;
        }

        /// <summary>
        /// Keeps one row per day in RequestCount. It reads that day's NumberOfRequests, adds to it,
        /// and writes it back with UPDATE, or INSERTs a new row when the day has none. The read and
        /// the write are separate statements run outside any transaction.
        /// </summary>
        public static bool IncrementRequestCount(DateTime RequestDate, int IncrementBy, ref string ErrorMsg)
        {
            bool RetStatus = true;

            string SQL = "";

            try
            {

                bool UpdateRow = false;

                int Count = 0;

                //  Check to see if an entry for the request date already exists;
                SQL = "SELECT NumberOfRequests FROM RequestCount WHERE RequestDate = '"
                    + RequestDate.ToShortDateString() + "'";

                // The day is matched by the quoted RequestDate.ToShortDateString(), so the time
                // part is ignored and the text follows the workstation's short date format. A
                // query error swallowed by CustomQuery looks like a missing row and leads to an
                // INSERT.
                DataSet Data = CustomQuery(SQL, ref ErrorMsg);

                if( IsDataSetEmpty(Data) == false )
                {

                    DataRow Row = Data.Tables[0].Rows[0];

                    Count = Convert.ToInt32(Row["NumberOfRequests"]);
                    // Found an existing entry...

                    UpdateRow = true;


                }

                // A stored count of 4 with IncrementBy 3 becomes 7. IncrementBy -2 adds 1 instead,
                // giving 5. IncrementBy 0 leaves 4, or inserts a row holding 0 when the day had
                // none.
                if (IncrementBy >= 0)
                {
                    Count += IncrementBy;
                }
                else
                {
                    Count++;
                }


                if (UpdateRow == true)
                {
                    // Update Existing Entry
                    SQL = "UPDATE RequestCount SET NumberOfRequests = " + Count +
                        " WHERE RequestDate = '" +
                        RequestDate.ToShortDateString() + "'";
                }
                else
                {
                    // Insert New Entry
                    SQL = "INSERT INTO RequestCount (RequestDate, NumberOfRequests) " +
                        "VALUES ('" + RequestDate.ToShortDateString() +
                        "'," + Count + ")";
                }

                SqlCommand DatabaseCommand = new SqlCommand(SQL, DatabaseConnection);

                DatabaseCommand.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";

                RetStatus = false;
            }
            return RetStatus;
        }

        /// <summary>
        /// Inserts one AuditLog row with the three enum values written as integers and the four
        /// text fields as parameters. SingleLine flattens each text field to one line, and null
        /// text becomes an empty string. CreateDate is not in the column list, so its value is left
        /// to the table definition.
        /// </summary>
        public static bool CreateAuditLogEntry(EnumAuditLogType Type, EnumAuditLogSeverity Severity, EnumAuditLogCategory Category, string Description, string Details, string UserNT, string UserVistA, ref string ErrorMsg)
        {
            bool RetStatus = true;

            string SQL = "";

            try
            {
                if (UserVistA == null)
                    UserVistA = "";

                SQL = "INSERT INTO AuditLog" +
                    " (Type, Severity, Description, Details, UserNT, UserVista, Category)" +
                    " VALUES (" + (int)Type + "," + (int)Severity + "," +
                    "@Description,@Details," +
                    "@UserNT,@UserVistA, " +
                    (int)Category + ")";

                SqlCommand DatabaseCommand = new SqlCommand(SQL, DatabaseConnection);
                AddStringParameter(DatabaseCommand, "@Description", SingleLine(Description));
                AddStringParameter(DatabaseCommand, "@Details", SingleLine(Details));
                AddStringParameter(DatabaseCommand, "@UserNT", SingleLine(UserNT));
                AddStringParameter(DatabaseCommand, "@UserVistA", SingleLine(UserVistA));

                DatabaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";

                RetStatus = false;
            }
            return RetStatus;
        }


        /// <summary>
        /// Builds an audit log query joined to the three lookup tables, so the result shows type,
        /// severity and category names instead of IDs. Each non-empty filter adds one AND clause
        /// with its own parameter, and the date range always applies. Every string argument must be
        /// non-null, since .Length is read on each. The result is whatever CustomQuery returns, so
        /// an error gives an empty DataSet and its message is dropped.
        /// </summary>
        public static DataSet GetAuditLog(string AuditLogType, string AuditLogSeverity, string AuditLogCategory, string AuditLogUserNT, string AuditLogUserVistA, string StartDate, string EndDate)
        {
            string ErrorMsg = "";

            string strSelect = "SELECT LogTypeName As Type, SeverityName As Severity, CategoryName As Category, CreateDate, Description, Details, UserNT, UserVistA \n";
            string strFromClause = "FROM AuditLog al,  EnumAuditLogType ealt, EnumAuditLogSeverity eals,  EnumAuditLogCategory ealc ";
            string strWhereClause = "WHERE al.Type = ealt.LogTypeID AND al.Severity = eals.SeverityID AND al.Category = ealc.CategoryID ";
            string strOrderClause = " ORDER BY CreateDate ";
            ArrayList Parameters = new ArrayList();

            // Name filters compare with equality, so partial names match nothing.
            if (AuditLogType.Length > 0)
            {
                strWhereClause += "AND ealt.LogTypeName = @LogTypeName ";
                Parameters.Add(new SqlParameter("@LogTypeName", AuditLogType));
            }

            if (AuditLogSeverity.Length > 0)
            {
                strWhereClause += "AND eals.SeverityName = @SeverityName ";
                Parameters.Add(new SqlParameter("@SeverityName", AuditLogSeverity));
            }

            if (AuditLogCategory.Length > 0)
            {
                strWhereClause += "AND ealc.CategoryName = @CategoryName ";
                Parameters.Add(new SqlParameter("@CategoryName", AuditLogCategory));
            }

            if (AuditLogUserNT.Length > 0)
            {
                strWhereClause += "AND UserNT = @UserNT ";
                Parameters.Add(new SqlParameter("@UserNT", AuditLogUserNT));
            }

            if (AuditLogUserVistA.Length > 0)
            {
                strWhereClause += "AND UserVistA = @UserVistA ";
                Parameters.Add(new SqlParameter("@UserVistA", AuditLogUserVistA));
            }

            // The bounds cover whole days: StartDate gets " 00:00:00 AM" and EndDate " 11:59:59
            // PM". Equal start and end dates therefore select that single day. SQL Server converts
            // these strings, so StartDate and EndDate must be date-only text in a form it accepts.
            strWhereClause += "AND CreateDate >= @StartDate AND CreateDate <= @EndDate ";
            Parameters.Add(new SqlParameter("@StartDate", StartDate + " 00:00:00 AM"));
            Parameters.Add(new SqlParameter("@EndDate", EndDate + " 11:59:59 PM"));

            string SQL = strSelect + strFromClause + strWhereClause + strOrderClause;

            // ArrayList.ToArray(typeof(SqlParameter)) returns an Array whose elements are
            // SqlParameter, hence the cast. The private CustomQuery overload attaches the
            // parameters to the adapter's select command.
            return CustomQuery(SQL, (SqlParameter[])Parameters.ToArray(typeof(SqlParameter)), ref ErrorMsg);
        }




        // Returns DataSet (never NULL)
        public static DataSet CustomQuery(string SQLCustom, ref string ErrorMsg)
        {
            // IMPORTANT: Dataset is never NULL!!! check dataset.tables.count first!
            DataSet ResultSet = new DataSet();

            try
            {
                // Fill opens DatabaseConnection itself when it is closed and closes it again
                // afterwards; an already open connection stays open. Any exception, including one
                // caused by a null connection, is caught below.
                SqlDataAdapter da = new SqlDataAdapter(SQLCustom, DatabaseConnection);
                da.Fill(ResultSet);
            }
            catch (Exception e)
            {
                // ErrorMsg is the only sign of failure. Callers that test with IsDataSetEmpty see
                // a failed query as one with no rows.
                ErrorMsg = e.Message + " (" + e.Source + ")";
            }

            return ResultSet;
        }

        /// <summary>
        /// Works like the public CustomQuery but attaches parameters to the adapter's select
        /// command; GetAuditLog uses it for its filters.
        /// </summary>
        private static DataSet CustomQuery(string SQLCustom, SqlParameter[] Parameters, ref string ErrorMsg)
        {
            DataSet ResultSet = new DataSet();

            try
            {
                SqlDataAdapter da = new SqlDataAdapter(SQLCustom, DatabaseConnection);
                // AddRange attaches these SqlParameter objects themselves. A parameter can belong
                // to only one collection, so the same array cannot be passed to another command.
                da.SelectCommand.Parameters.AddRange(Parameters);
                da.Fill(ResultSet);
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message + " (" + e.Source + ")";
            }

            return ResultSet;
        }

        private static void AddStringParameter(SqlCommand Command, string Name, string Value)
        {
            // A parameter whose value is null counts as not supplied and makes the statement fail,
            // so null becomes an empty string. Columns filled through this helper therefore
            // receive empty strings, never NULL. AddWithValue infers nvarchar from the string.
            Command.Parameters.AddWithValue(Name, Value == null ? "" : Value);
        }

        /// <summary>
        /// Flattens text to one line for the audit log; null becomes an empty string.
        /// </summary>
        private static string SingleLine(string Text)
        {
            if (Text == null)
                return "";

            // "a\r\nb\tc" loses the \r to give "a\nb\tc", the \n becomes a space for "a b\tc", and
            // the tab is dropped, ending as "a bc". A Windows line break thus becomes one space,
            // not two.
            return Text.Replace("\r", "").Replace("\n", " ").Replace("\t", "");
        }

        /// <summary>
        /// Treats null, a DataSet with no tables, and a first table with no rows all as empty. Only
        /// the first table is checked.
        /// </summary>
        public static bool IsDataSetEmpty(DataSet TheDataSet)
        {
            if (TheDataSet == null || TheDataSet.Tables.Count <= 0 || TheDataSet.Tables[0].Rows.Count <= 0)
                return true;

            return false;
        }


        /// <summary>
        /// Brings the schema up to PICS_DATABASE_VERSION: it reads the stored version and, when
        /// that differs, lets UpdateVersion run scripts. A failed version read returns false with
        /// its ErrorMsg, and equal versions return true without changing anything. The shared
        /// connection must be open, because GetDatabaseVersion uses ExecuteReader.
        /// </summary>
        public static bool UpgradeDatabase(ref string strErrorMsg)
        {
            bool Status = true;

            string strVersion = "";
 
            if (GetDatabaseVersion(ref strVersion, ref strErrorMsg))
            {
                // The comparison is exact string equality, so "1.0" and "1.00" count as different
                // versions.
                if (!strVersion.Equals(PICS_DATABASE_VERSION))
                {
                    Status = UpdateVersion(strVersion, ref strErrorMsg);
                }
            }
            else
            {
                Status = false;
            }

            return Status;
        }

        /// <summary>
        /// Maps a stored version to the script that raises it. Only "1.00" has one,
        /// PICSWorkstation_1_01.sql; any other version runs nothing and returns true. Each newer
        /// database version needs a branch here for every version it can be reached from.
        /// </summary>
        public static bool UpdateVersion(string strVersion, ref string strErrorMsg)
        {
            bool Status = true;

            if (strVersion.Equals("1.00"))
            {
                Status = RunUpdateScript(@"PICSWorkstation_1_01.sql", ref strErrorMsg);
                // strVersion is a by-value parameter, so this assignment does not reach the
                // caller. The Version table holds whatever the script leaves in it.
                strVersion = PICS_DATABASE_VERSION;
            }

            return Status;
        }

        /// <summary>
        /// Runs one SQL script file against PICSWorkstation with the credentials from
        /// GetSecurityInfoSA. It uses its own connection, separate from DatabaseConnection, and
        /// goes through SMO so GO batch separators work. Script errors return false with ErrorMsg
        /// set. The file is read before the try, so a missing script throws to the caller.
        /// </summary>
        public static bool RunUpdateScript(string strScriptName, ref string strErrorMsg)
        {
            bool Status = true;

            FileInfo file = new FileInfo(strScriptName);
            string qryUpdateDB;
            using (StreamReader reader = file.OpenText())
                qryUpdateDB = reader.ReadToEnd();

            string SAUsername;
            string SAPassword;
            PICSDatabase.GetSecurityInfoSA(out SAUsername, out SAPassword);

            string ConnectionString;

            // Open a connection to the PICSWorkstation database as the SA
            ConnectionString = "server=" + System.Environment.MachineName + @"\PICS" + ";database=" + PICS_DATABASE + ";uid=" + SAUsername + ";pwd=" + SAPassword;

            SqlConnection Connection = new SqlConnection(ConnectionString);
            Server s = new Server(new ServerConnection(Connection));


            try
            {
                s.ConnectionContext.ExecuteNonQuery(qryUpdateDB);
            }
            catch (Exception e)
            {
                strErrorMsg = e.Message + " (" + e.Source + ")";

                Status = false;
            }
            finally
            {
                s.ConnectionContext.Disconnect();
            }

            return Status;
        }



    }
}
