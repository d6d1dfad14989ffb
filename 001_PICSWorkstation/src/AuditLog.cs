/*
 * Writes audit rows through PICSDatabase.CreateAuditLogEntry, stamped with the signed-on NT and
 * VistA users. The enum values are the ids of the lookup tables that the build script fills.
 */
namespace PICSWorkstation
{
    public enum EnumAuditLogType
    {
        INFO = 1,
        WARNING = 2,
        ERROR = 3
    }

    public enum EnumAuditLogSeverity
    {
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3
    }

    public enum EnumAuditLogCategory
    {
        APPLICATION = 1,
        DATABASE = 2,
        NCMD = 3,
        PIMS = 4,
        REQUEST = 5
    }

    public class AuditLog
    {
        private static AuditLog singleton = null;

        public static AuditLog GetSingleton()
        {
            if (singleton == null)
                singleton = new AuditLog();
            return singleton;
        }

        /// <summary>
        /// A failed write is only reported through the return value, since callers log from
        /// inside their own error handling.
        /// </summary>
        public bool logMessage(string message, EnumAuditLogType type, EnumAuditLogSeverity severity, EnumAuditLogCategory category)
        {
            string ErrorMsg = "";
            return PICSDatabase.CreateAuditLogEntry(type, severity, category, message, "",
                ConfigSettings.UserNT, ConfigSettings.UserVistA, ref ErrorMsg);
        }
    }
}
