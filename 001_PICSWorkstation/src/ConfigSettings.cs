/*
 * Holds the workstation's settings in one static class with three kinds of backing. Plain static
 * fields last only for the session, fixed paths ignore writes, and other values are keys in the
 * appSettings section of the config file. Config-backed getters read through ConfigurationManager.
 * Setters go through WriteSetting, which loads the file as XML, adds or updates the key, saves the
 * file and refreshes the cached section so that the next read sees the new value.
 * GetServerAndPortFromRegistry separately reads a server value from the local machine registry.
 */
using System;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PICSWorkstation
{
    public static class ConfigSettings
    {
        // init a version number with the currently loaded assembly
        private static Version appVersion = new Version(Application.ProductVersion);

        /// <summary>
        /// These fields live only in memory and start null on each run; nothing here loads them
        /// from the config file.
        /// </summary>
        private static string userNT;
        private static string userVistA;
        private static string picModifiedDate;

        private static string picturePath; // Holds path to picture directory (assigned from config file)
        private static string ncmdpicturePath; // Holds path to NCMD picture directory (assigned from config file)

        private static String duz;
        private static string locationNumber;

        /// <summary>
        /// Starts false on each run and changes only through its setter.
        /// </summary>
        private static bool vistAImagingConnected = false;
        private static bool init = false;


        public static string UserNT
        {
            get
            {
                return userNT;
            }
            set
            {
                userNT = value;
            }
        }

        public static string PicturePath
        {
            get
            {
                return picturePath;
            }
            set
            {
                picturePath = value;
            }
        }

        public static string NCMDPicturePath
        {
            get
            {
                return ncmdpicturePath;
            }
            set
            {
                ncmdpicturePath = value;
            }
        }

        public static string TempFileName
        {
            get
            {
                // Starts with a backslash so that callers can append it to a directory path. The
                // setter discards any value, as with the other fixed values below.
                return @"\temp.jpg";
            }
            set
            {
            }
        }

        public static string TempZStatusFileName
        {
            get
            {
                return @"\tempZPic.jpg";
            }
            set
            {

            }
        }

        /// <summary>
        /// Derived on each read: a PicturePath of C:\Pics gives C:\Pics\Deleted Transactions. With
        /// PicturePath null the result is just \Deleted Transactions, since concatenating null adds
        /// nothing.
        /// </summary>
        public static string DeletedTransactionPath
        {
            get
            {
                return PicturePath + @"\Deleted Transactions";
            }
            set
            {
            }
        }

        public static string PictureModifiedDate
        {
            get
            {
                return picModifiedDate;
            }
            set
            {
                picModifiedDate = value;
            }
        }

        public static string UserVistA
        {
            get
            {
                return userVistA;
            }
            set
            {
                userVistA = value;
            }
        }

        public static string DUZ
        {
            get
            {
                return duz;
            }
            set
            {
                duz = value;
            }
        }

        /// <summary>
        /// Returns the version parsed when the class was initialized; writes are ignored.
        /// </summary>
        public static string AppVersion
        {
            get
            {
                return appVersion.ToString();
            }
            set
            {
            }
        }

        /// <summary>
        /// Setting this also saves the value to the config file, so a later run can read it back
        /// through LastLocationNumber. The in-memory field itself starts null on each run.
        /// </summary>
        public static string LocationNumber
        {
            get
            {
                return locationNumber;
            }
            set
            {
                locationNumber = value;
                LastLocationNumber = value;
            }
        }


        /// <summary>
        /// Returns null if the key is absent. Writing saves the whole config file at once.
        /// </summary>
        public static string LastLocationNumber
        {
            get
            {
                return ReadSetting("LastLocationNumber");
            }
            set
            {
                WriteSetting("LastLocationNumber", value);
            }
        }

        public static bool VistAImagingConnected
        {
            get
            {
                return vistAImagingConnected;
            }
            set
            {
                vistAImagingConnected = value;
            }
        }

        /// <summary>
        /// Every config-backed property from here on follows the same pattern: the getter returns
        /// null for a missing key, and the setter rewrites the config file through WriteSetting.
        /// </summary>
        public static string NCMDUserName
        {
            get
            {
                return ReadSetting("NCMDUserName");
            }
            set
            {
                WriteSetting("NCMDUserName", value);
            }
        }

        public static string NCMDPassword
        {
            get
            {
                return ReadSetting("NCMDPassword");
            }
            set
            {
                WriteSetting("NCMDPassword", value);
            }
        }

        public static string NCMDTestUserName
        {
            get
            {
                return ReadSetting("NCMDTestUserName");
            }
            set
            {
                WriteSetting("NCMDTestUserName", value);
            }
        }

        public static string NCMDTestPassword
        {
            get
            {
                return ReadSetting("NCMDTestPassword");
            }
            set
            {
                WriteSetting("NCMDTestPassword", value);
            }
        }

        public static string NCMDRootPath
        {
            get
            {
                return ReadSetting("NCMDRootPath");
            }
            set
            {
                WriteSetting("NCMDRootPath", value);
            }
        }

        public static string NCMDTestRootPath
        {
            get
            {
                return ReadSetting("NCMDTestRootPath");
            }
            set
            {
                WriteSetting("NCMDTestRootPath", value);
            }
        }

        public static string PIMMSServer
        {
            get
            {
                return ReadSetting("PIMMSServer");
            }
            set
            {
                WriteSetting("PIMMSServer", value);
            }
        }

        public static string PIMMSPort
        {
            get
            {
                return ReadSetting("PIMMSPort");
            }
            set
            {
                WriteSetting("PIMMSPort", value);
            }
        }

        public static string UseLDAPCredentials
        {
            get
            {
                return ReadSetting("UseLDAPCredentials");
            }
            set
            {
                WriteSetting("UseLDAPCredentials", value);
            }
        }

        public static string UseLDAPTestCredentials
        {
            get
            {
                return ReadSetting("UseLDAPTestCredentials");
            }
            set
            {
                WriteSetting("UseLDAPTestCredentials", value);
            }
        }

        public static string UseVistAImaging
        {
            get
            {
                return ReadSetting("UseVistAImaging");
            }
            set
            {
                WriteSetting("UseVistAImaging", value);
            }
        }

        public static string QueueTestRequests
        {
            get
            {
                return ReadSetting("QueueTestRequests");
            }
            set
            {
                WriteSetting("QueueTestRequests", value);
            }
        }

        public static string DatabaseIsInstalled
        {
            get
            {
                return ReadSetting("DatabaseIsInstalled");
            }
            set
            {
                WriteSetting("DatabaseIsInstalled", value);
            }
        }

        /// <summary>
        /// Stored under the key Init, not under the property name.
        /// </summary>
        public static string ApplicationFirstRun
        {
            get
            {
                return ReadSetting("Init");
            }
            set
            {
                WriteSetting("Init", value);
            }
        }



        public static string AuditRetentionPeriod
        {
            get
            {
                return ReadSetting("AuditRetentionPeriod");
            }
            set
            {
                WriteSetting("AuditRetentionPeriod", value);
            }
        }

        /// <summary>
        /// Fixed location; the setter discards any value, as does the one for CameraConfigPath.
        /// </summary>
        public static string BatchPath
        {
            get { return @"C:\Windows\PICSPictures\CPRS"; }
            set { }
        }

        public static string CameraConfigPath
        {
            get { return @"C:\Windows\PICSPictures\CameraConfig"; }
            set { }
        }

        /// <summary>
        /// Appends .config to the full path of the assembly that contains this class; for example,
        /// C:\App\PICS.exe gives C:\App\PICS.exe.config.
        /// </summary>
        static string getConfigFilePath()
        {
            return Assembly.GetExecutingAssembly().Location + ".config";
        }

        /// <summary>
        /// AppSettings returns null for a missing key, and it serves the cached section until
        /// RefreshSection is called.
        /// </summary>
        internal static string ReadSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Each call reloads, edits and saves the whole file, so setting several properties
        /// rewrites it several times. The process needs write access to the folder that holds the
        /// config file.
        /// </summary>
        internal static void WriteSetting(string key, string value)
        {

            // load config document for current assembly
            XmlDocument doc = loadConfigDocument();

            // retrieve appSettings node
            XmlNode node = doc.SelectSingleNode("//appSettings");

            // A file without an appSettings section is rejected; no new section is created for it.
            if (node == null)
                throw new InvalidOperationException("appSettings section not found in config file.");


            try
            {
                // select the 'add' element that contains the key
                XmlElement elem = (XmlElement)node.SelectSingleNode(string.Format("//add[@key='{0}']", key));

                // An existing entry keeps its place, and only its value changes. A missing key is
                // appended as a new add element at the end of appSettings.
                if (elem != null)
                {
                    // if it exists, set the value
                    elem.SetAttribute("value", value);
                }
                else
                {
                    // if value does not exist, create new 'add' element
                    elem = doc.CreateElement("add");
                    elem.SetAttribute("key", key);
                    elem.SetAttribute("value", value);
                    node.AppendChild(elem);
                }

                // save the config document
                doc.Save(getConfigFilePath());

                // refresh AppSettings
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
                // The bare rethrow keeps the original stack trace, so failures such as an access
                // error on save reach the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Only a missing file is wrapped, in a general Exception with the original as its inner
        /// exception. Malformed XML or access errors propagate as Load throws them.
        /// </summary>
        static XmlDocument loadConfigDocument()
        {
            XmlDocument doc = null;
            try
            {
                doc = new XmlDocument();
                doc.Load(getConfigFilePath());
                return doc;
            }
            catch (FileNotFoundException e)
            {
                throw new Exception("No configuration file found.", e);
            }
        }


        /// <summary>
        /// This function is used to get the server name (and port)
        /// of the VistA server that the application is connected
        /// to.
        /// </summary>
        /// <returns>String - the server name and port.
        /// </returns>
        public static string GetServerAndPortFromRegistry()
        {
            string sSubKeyName =
                "SOFTWARE\\Vista\\Broker";

            string serverName = "";

            // LocalMachine is a RegistryHive, SubTree and Value are a RegistryKey
            RegistryKey localMachine = Registry.LocalMachine;

            // Stays null if the key is missing or cannot be opened; the method then returns an
            // empty string.
            RegistryKey softwareVista = null;
            try
            {
                // ReadSubTree opens the key for reading only, which is enough for GetValue.
                softwareVista = localMachine.OpenSubKey(sSubKeyName, RegistryKeyPermissionCheck.ReadSubTree);
            }
            catch (Exception e)
            {
                // The error is shown to the user and not rethrown, so a read failure ends in the
                // same empty result as a missing key.
                Utility.ShowAlwaysOnTopMessage("Could not read SOFTWARE/vista/broker registry key.  Error: " +
                    e.Message + ": " + e.InnerException, "Registry Read Failure", MessageBoxButtons.OK,
                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }

            if (softwareVista == null)
            {
                serverName = "";
            }
            else
            {
                // The stored Server value is converted to a string and returned as it is; a missing
                // value gives an empty string.
                serverName = Convert.ToString(softwareVista.GetValue("Server"));
            }

            // The opened key is closed only when it was actually opened, which releases its
            // handle.
            if (softwareVista != null)
                softwareVista.Close();
            localMachine.Close();
            return serverName;
            
        }
    }
}
