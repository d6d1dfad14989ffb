/*
 * Stands in for SQL Server Management Objects (SMO and its ConnectionInfo): only the members
 * PICSDatabase calls, each doing its work through T-SQL on the SqlConnection it was given.
 * Windows authentication, which new Server(instance) would use, can't work here (Kerberos), so
 * that constructor signs in instead as MACHINE\user with no password: a trusted local login that
 * the SQL Server stand-in (stubs/SqlServer) accepts for the OS user owning the connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ServerConnection
    {
        private readonly SqlConnection connection;

        public ServerConnection(SqlConnection sqlConnection)
        {
            connection = sqlConnection;
        }

        // Like SqlConnection's, it can be changed only while disconnected.
        public string ConnectionString
        {
            get { return connection.ConnectionString; }
            set { connection.ConnectionString = value; }
        }

        public void Connect()
        {
            try
            {
                connection.Open();
            }
            catch (SqlException e)
            {
                throw new ConnectionFailureException("Failed to connect to server " + connection.DataSource + ".", e);
            }
        }

        public void Disconnect()
        {
            connection.Close();
        }

        // Runs a script batch by batch on one session; a line holding only GO ends a batch.
        public int ExecuteNonQuery(string sqlCommand)
        {
            return Run(() =>
            {
                int rows = 0;
                foreach (string batch in Regex.Split(sqlCommand, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0)
                        rows += new SqlCommand(batch, connection).ExecuteNonQuery();
                }
                return rows;
            });
        }

        // The first column of a query's rows; @name is the query's one parameter.
        internal List<string> Query(string sql, string name)
        {
            return Run(() =>
            {
                List<string> values = new List<string>();
                SqlCommand command = new SqlCommand(sql, connection);
                if (name != null)
                    command.Parameters.AddWithValue("@name", name);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        values.Add(Convert.ToString(reader[0]));
                }
                return values;
            });
        }

        // Connects for the work when disconnected, and disconnects again after it.
        private T Run<T>(Func<T> work)
        {
            bool connect = connection.State == ConnectionState.Closed;
            if (connect)
                Connect();
            try
            {
                return work();
            }
            finally
            {
                if (connect)
                    connection.Close();
            }
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType
    {
        SqlLogin = 2
    }

    public enum UserType
    {
        SqlLogin = 0
    }

    public class Server
    {
        public Server(string name)
            : this(new ServerConnection(new SqlConnection("server=" + name + ";database=master;uid=" + Environment.UserDomainName + "\\" + Environment.UserName + ";pwd=")))
        {
        }

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases
        {
            // Runs the query on every read and builds new Database objects each time, so a
            // database created a moment ago is found at once; SMO's Server keeps one cached
            // collection that shows new databases only after Refresh.
            get { return new DatabaseCollection(this, ConnectionContext.Query("SELECT name FROM sys.databases", null)); }
        }

        public LoginCollection Logins
        {
            get { return new LoginCollection(this); }
        }

        internal static string Bracket(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    public class DatabaseCollection : IEnumerable
    {
        private readonly List<Database> databases = new List<Database>();

        internal DatabaseCollection(Server server, List<string> names)
        {
            foreach (string name in names)
                databases.Add(new Database(server, name));
        }

        public Database this[string name]
        {
            get { return databases.Find(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return databases.GetEnumerator();
        }
    }

    public class LoginCollection
    {
        private readonly Server server;

        internal LoginCollection(Server server)
        {
            this.server = server;
        }

        public bool Contains(string name)
        {
            // Asks the server on every call instead of searching a cached collection as SMO does,
            // so a login created since is seen without a Refresh.
            return server.ConnectionContext.Query("SELECT name FROM sys.server_principals WHERE name = @name", name).Count > 0;
        }
    }

    public class Database
    {
        private readonly Server server;

        public Database(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public void Grant(DatabasePermissionSet permission, string granteeName)
        {
            Execute("GRANT " + permission + " TO " + Server.Bracket(granteeName));
        }

        // Runs one statement in this database.
        internal void Execute(string statement)
        {
            server.ConnectionContext.ExecuteNonQuery("USE " + Server.Bracket(Name) + ";\n" + statement);
        }
    }

    public class Login
    {
        private readonly Server server;

        public Login(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public LoginType LoginType { get; set; }

        // CREATE LOGIN takes no variables, so the password goes in as a quoted literal.
        public void Create(string password)
        {
            // LoginType is never read: every login is made with CREATE LOGIN ... WITH PASSWORD,
            // whereas SMO picks the statement from LoginType, for instance FROM WINDOWS for a
            // Windows user.
            server.ConnectionContext.ExecuteNonQuery("CREATE LOGIN " + Server.Bracket(Name) + " WITH PASSWORD = N'" + password.Replace("'", "''") + "'");
        }
    }

    public class User
    {
        private readonly Database database;

        public User(Database database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        public string Login { get; set; }

        public UserType UserType { get; set; }

        public void Create()
        {
            // UserType is not read either; the user is always made FOR LOGIN, as SMO does for
            // UserType.SqlLogin, the only value this stub defines.
            database.Execute("CREATE USER " + Server.Bracket(Name) + " FOR LOGIN " + Server.Bracket(Login));
        }
    }

    public class DatabasePermissionSet
    {
        public bool Connect { get; set; }
        public bool Select { get; set; }
        public bool Insert { get; set; }
        public bool Delete { get; set; }
        public bool Execute { get; set; }

        // The granted permissions as GRANT lists them.
        public override string ToString()
        {
            List<string> names = new List<string>();
            if (Connect) names.Add("CONNECT");
            if (Select) names.Add("SELECT");
            if (Insert) names.Add("INSERT");
            if (Delete) names.Add("DELETE");
            if (Execute) names.Add("EXECUTE");
            return string.Join(", ", names);
        }
    }

    public class DatabaseRole
    {
        private readonly Database database;

        public DatabaseRole(Database database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        public void AddMember(string name)
        {
            database.Execute("ALTER ROLE " + Server.Bracket(Name) + " ADD MEMBER " + Server.Bracket(name));
        }
    }
}
