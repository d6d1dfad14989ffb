/*
 * Part of the SQL Server stand-in: one TDS 7.4 client connection, as Mono's System.Data.SqlClient
 * speaks it. Pre-login offers no encryption; login checks the SQL login's password, or takes
 * MACHINE\user with no password for the OS user that owns the client's socket (the stand-in for
 * Windows authentication, which the SMO stand-in uses). SQL batches, sp_executesql RPC calls and
 * transaction-manager requests run on this session's own PostgreSQL connection, with the
 * database's schema first on the search path. Parameters go to PostgreSQL untyped, so it converts
 * the nvarchar text to the type of the column or value it meets, as SQL Server does. Results come
 * back as int, bigint, bit, float, datetime or nvarchar(max) columns; errors as ERROR tokens.
 * CREATE/DROP DATABASE, USE, CREATE/DROP LOGIN and CREATE USER work on the stand-in's catalog;
 * GRANT and ALTER ROLE ... ADD MEMBER only check that the user exists, as permissions are not
 * enforced here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    public class Session
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly NetworkStream net;
        private readonly MemoryStream output = new MemoryStream();
        private NpgsqlConnection pg;
        private NpgsqlTransaction transaction;
        private long transactionId;
        private string login;
        private string loginDatabase;
        private string database;
        private bool sysadmin;
        private int packetSize = 4096;
        private byte packetId;

        public Session(TcpClient client)
        {
            this.client = client;
            net = client.GetStream();
        }

        /// <summary>
        /// Reads and answers one message at a time, so an attention (0x06) is seen only after the
        /// request it targets has been answered and just gets a DONE with the attention flag; SQL
        /// Server would cancel the request still running.
        /// </summary>
        public void Run()
        {
            try
            {
                byte type;
                byte status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    // RESETCONNECTION: the client reuses a pooled connection.
                    if ((status & 0x18) != 0 && pg != null)
                        Reset();

                    if (type == 0x12)
                        PreLogin();
                    else if (type == 0x10 && !Login(message))
                    {
                        Flush();
                        return;
                    }
                    else if (type == 0x01)
                        Execute(Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message)), new List<NpgsqlParameter>(), false);
                    else if (type == 0x03)
                        Rpc(message);
                    else if (type == 0x0E)
                        TransactionRequest(message);
                    else if (type == 0x06)
                        Done(0xFD, 0x20, 0);
                    Flush();
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                Console.WriteLine(e);
            }
            finally
            {
                pg?.Dispose();
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            byte[] header = new byte[8];
            do
            {
                if (net.ReadAtLeast(header, 8, false) < 8)
                    return null;
                if (message.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                net.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private void Flush()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            int offset = 0;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++packetId, 0 });
                net.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private void Byte(int value) => output.WriteByte((byte)value);
        private void Bytes(byte[] value) => output.Write(value);
        private void U16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        private void I32(int value) => Bytes(BitConverter.GetBytes(value));
        private void I64(long value) => Bytes(BitConverter.GetBytes(value));

        private void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        private long BeginToken(int token)
        {
            Byte(token);
            U16(0);
            return output.Position;
        }

        private void EndToken(long start)
        {
            long end = output.Position;
            output.Position = start - 2;
            U16((int)(end - start));
            output.Position = end;
        }

        private void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            long token = BeginToken(0xE3);
            Byte(type);
            Byte(newValue.Length);
            Bytes(newValue);
            Byte(oldValue.Length);
            Bytes(oldValue);
            EndToken(token);
        }

        private void EnvChange(int type, string newValue, string oldValue)
        {
            long token = BeginToken(0xE3);
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
            EndToken(token);
        }

        // token DONE 0xFD, DONEPROC 0xFE or DONEINPROC 0xFF; status 1 more, 2 error, 0x10 count, 0x20 attention
        private void Done(int token, int status, long rows)
        {
            Byte(token);
            U16(status);
            U16(0);
            I64(rows);
        }

        private void Error(int number, int severity, string message)
        {
            long token = BeginToken(0xAA);
            I32(number);
            Byte(1);
            Byte(severity);
            U16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(Environment.MachineName + "\\" + Program.Instance);
            BVarChar("");
            I32(1);
            EndToken(token);
        }

        private void PreLogin()
        {
            // VERSION 15.0.2000, ENCRYPTION 2 (not supported), INSTOPT 0 (instance matches), MARS 0
            Bytes(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        private static string LoginField(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
        }

        private bool Login(byte[] message)
        {
            packetSize = Math.Clamp(BitConverter.ToInt32(message, 8), 512, 32767);
            string user = LoginField(message, 40);
            string db = LoginField(message, 68);
            // The password's bytes have their nibbles swapped and are XORed with 0xA5.
            byte[] password = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = message[BitConverter.ToUInt16(message, 44) + i] ^ 0xA5;
                password[i] = (byte)((b >> 4) | (b << 4));
            }

            pg = new NpgsqlConnection(Program.PgConnectionString);
            pg.Open();
            bool valid;
            if (user.Contains('\\'))
            {
                string[] parts = user.Split('\\');
                valid = password.Length == 0 && parts[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) && parts[1] == PeerUser();
                sysadmin = true;
            }
            else
            {
                valid = Scalar("SELECT password_hash FROM sys.server_principals WHERE name = @p0", user) as string == Program.Hash(Encoding.Unicode.GetString(password));
                sysadmin = user.Equals("sa", StringComparison.OrdinalIgnoreCase);
            }
            login = user;

            Exec("SET DateStyle = 'ISO, MDY'; SET TimeZone = '" + TimeZoneInfo.Local.Id + "'");
            if (valid && OpenDatabase(db.Length > 0 ? db : "master") == null)
            {
                Error(4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
                valid = false;
            }
            if (!valid)
            {
                Error(18456, 14, "Login failed for user '" + user + "'.");
                Done(0xFD, 2, 0);
                return false;
            }
            loginDatabase = database;

            EnvChange(1, database, "master");
            EnvChange(7, Collation, new byte[0]);
            long token = BeginToken(0xAD);
            Byte(1);
            Bytes(new byte[] { 0x74, 0, 0, 4 });
            BVarChar("Microsoft SQL Server");
            Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            EndToken(token);
            EnvChange(4, packetSize.ToString(), "4096");
            Done(0xFD, 0, 0);
            return true;
        }

        // The OS user owning the client's end of a connection from this machine (/proc/net/tcp*).
        private string PeerUser()
        {
            IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
            IPEndPoint local = (IPEndPoint)client.Client.LocalEndPoint;
            if (!IPAddress.IsLoopback(remote.Address) && !remote.Address.Equals(local.Address))
                return null;

            foreach (string file in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
            {
                foreach (string line in File.ReadLines(file).Skip(1))
                {
                    string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields[1].EndsWith(":" + remote.Port.ToString("X4")) && fields[2].EndsWith(":" + local.Port.ToString("X4")))
                        return File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(p => p[2] == fields[7])?[0];
                }
            }
            return null;
        }

        // Makes the named database current for a login allowed into it; gives its name as stored.
        private string OpenDatabase(string name)
        {
            string schema = Scalar("SELECT name FROM sys.databases WHERE name = @p0", name) as string;
            if (schema == null || (!sysadmin && schema != "master" && Scalar("SELECT name FROM sys.users WHERE db = @p0 AND login = @p1", schema, login) == null))
                return null;

            Exec("SET search_path TO \"" + schema.Replace("\"", "\"\"") + "\", public");
            return database = schema;
        }

        /// <summary>
        /// Rolls back an open transaction for either reset flag, though SQL Server keeps it when
        /// only RESETCONNECTIONSKIPTRAN (0x10) is set, and restores only the login's database, not
        /// SET options or temporary tables.
        /// </summary>
        private void Reset()
        {
            transaction?.Rollback();
            transaction = null;
            OpenDatabase(loginDatabase);
        }

        private NpgsqlCommand Command(string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, pg, transaction);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i]);
            return command;
        }

        private object Scalar(string sql, params object[] values)
        {
            object value = Command(sql, values).ExecuteScalar();
            return value is DBNull ? null : value;
        }

        private void Exec(string sql, params object[] values)
        {
            Command(sql, values).ExecuteNonQuery();
        }

        // The length of ALL_HEADERS, which starts every batch, RPC and transaction request.
        private static int Headers(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private void Rpc(byte[] message)
        {
            int at = Headers(message);
            int nameLength = BitConverter.ToUInt16(message, at);
            string procedure = nameLength == 0xFFFF ? (BitConverter.ToUInt16(message, at + 2) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(message, at + 2))
                : Encoding.Unicode.GetString(message, at + 2, nameLength * 2);
            at += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;

            // sp_executesql: @stmt, the parameter declarations, then the parameters themselves.
            List<string> values = new List<string>();
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            while (at < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                // The status byte after the name is skipped, so an output parameter is handled as
                // input and no RETURNVALUE token comes back, where SQL Server would return its
                // value.
                at += 1 + message[at] * 2 + 1;
                string value = ReadString(message, ref at);
                if (values.Count > 1)
                    parameters.Add(new NpgsqlParameter(name.TrimStart('@'), NpgsqlDbType.Unknown) { Value = (object)value ?? DBNull.Value });
                values.Add(value);
            }

            // Any procedure but sp_executesql, such as sp_prepare, sp_execute or a stored
            // procedure called by name, gets error 2812 here, where SQL Server would run it.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                Error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
                Done(0xFE, 2, 0);
                return;
            }
            Execute(values[0], parameters, true);
        }

        // An nvarchar (plain or PLP) or ntext parameter value, the types SqlClient sends for strings.
        private static string ReadString(byte[] message, ref int at)
        {
            byte type = message[at];
            if (type == 0xE7 && BitConverter.ToUInt16(message, at + 1) == 0xFFFF)
            {
                at += 8;
                if (BitConverter.ToInt64(message, at) == -1)
                {
                    at += 8;
                    return null;
                }
                MemoryStream text = new MemoryStream();
                int chunk;
                for (at += 8; (chunk = BitConverter.ToInt32(message, at)) != 0; at += 4 + chunk)
                    text.Write(message, at + 4, chunk);
                at += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            }

            int length;
            if (type == 0xE7)
            {
                length = BitConverter.ToUInt16(message, at + 8);
                at += 10;
                if (length == 0xFFFF)
                    return null;
            }
            else if (type == 0x63)
            {
                length = BitConverter.ToInt32(message, at + 10);
                at += 14;
                if (length < 0)
                    return null;
            }
            else
            {
                // Any other parameter type (int, datetime, varbinary and the rest) throws out of
                // Rpc into Run, which logs it and closes the connection; SQL Server takes every
                // TDS type.
                throw new NotSupportedException("RPC parameter type 0x" + type.ToString("X2"));
            }
            at += length;
            return Encoding.Unicode.GetString(message, at - length, length);
        }

        private void TransactionRequest(byte[] message)
        {
            int request = BitConverter.ToUInt16(message, Headers(message));
            try
            {
                // 5 begin, 7 commit, 8 rollback; the client names the transaction by the id sent back.
                if (request == 5)
                {
                    // A second begin while one is open makes Npgsql throw, as it allows one
                    // transaction per connection, and the client gets error 50000, where SQL
                    // Server would nest the transaction.
                    transaction = pg.BeginTransaction();
                    EnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
                }
                else if (transaction == null)
                    throw new SqlError(3902, "The transaction request has no corresponding BEGIN TRANSACTION.");
                else
                {
                    NpgsqlTransaction ending = transaction;
                    transaction = null;
                    // Every request other than begin and commit rolls back, including save (9),
                    // which SQL Server would answer with a savepoint.
                    if (request == 7)
                        ending.Commit();
                    else
                        ending.Rollback();
                    EnvChange(request == 7 ? 9 : 10, new byte[0], BitConverter.GetBytes(transactionId));
                }
                Done(0xFD, 0, 0);
            }
            catch (Exception e)
            {
                Error(e is SqlError ? ((SqlError)e).Number : 50000, 16, e.Message);
                Done(0xFD, 2, 0);
            }
        }

        // Runs a batch statement by statement; the first error ends it.
        private void Execute(string batch, List<NpgsqlParameter> parameters, bool rpc)
        {
            TSql sql = new TSql(batch);
            bool failed = false;
            for (int i = 0; i < sql.Statements.Count && !failed; i++)
            {
                long mark = output.Position;
                try
                {
                    Statement(sql, sql.Statements[i], parameters, rpc ? 0xFF : 0xFD, rpc || i < sql.Statements.Count - 1 ? 1 : 0);
                }
                catch (Exception e)
                {
                    output.SetLength(mark);
                    // PostgreSQL errors reach the client as number 50000 with PostgreSQL's
                    // message, so code testing SqlException.Number, say for 2627 on a duplicate
                    // key, sees 50000.
                    Error(e is SqlError ? ((SqlError)e).Number : 50000, 16, e is PostgresException ? ((PostgresException)e).MessageText : e.Message);
                    // SQL Server carries on to the next statement after many severity 16 errors;
                    // here any error stops the batch, and the truncation above drops what the
                    // failed statement had written.
                    failed = true;
                }
            }

            if (rpc)
            {
                Byte(0x79);
                I32(0);
                Done(0xFE, failed ? 2 : 0, 0);
            }
            else if (failed || sql.Statements.Count == 0)
                Done(0xFD, failed ? 2 : 0, 0);
        }

        private void Statement(TSql sql, string statement, List<NpgsqlParameter> parameters, int doneToken, int more)
        {
            Match m;
            if ((m = Regex.Match(statement, @"^CREATE\s+DATABASE\s+(\w+)", RegexOptions.IgnoreCase)).Success)
            {
                Admin();
                if (Scalar("SELECT name FROM sys.databases WHERE name = @p0", m.Groups[1].Value) != null)
                    throw new SqlError(1801, "Database '" + m.Groups[1].Value + "' already exists. Choose a different database name.");
                Exec("CREATE SCHEMA \"" + m.Groups[1].Value + "\"");
            }
            else if ((m = Regex.Match(statement, @"^DROP\s+(DATABASE|LOGIN)\s+(\w+)$", RegexOptions.IgnoreCase)).Success)
            {
                Admin();
                bool isDatabase = m.Groups[1].Value.Equals("DATABASE", StringComparison.OrdinalIgnoreCase);
                string name = Scalar(isDatabase ? "SELECT name FROM sys.databases WHERE name = @p0" : "SELECT name FROM sys.server_principals WHERE name = @p0", m.Groups[2].Value) as string;
                if (name == null)
                    throw new SqlError(isDatabase ? 3701 : 15151, "Cannot drop the " + m.Groups[1].Value.ToLowerInvariant() + " '" + m.Groups[2].Value + "', because it does not exist or you do not have permission.");
                if (isDatabase)
                    Exec("DROP SCHEMA \"" + name + "\" CASCADE");
                Exec(isDatabase ? "DELETE FROM sys.users WHERE db = @p0" : "DELETE FROM sys.server_principals WHERE name = @p0", name);
            }
            else if ((m = Regex.Match(statement, @"^USE\s+(\w+)$", RegexOptions.IgnoreCase)).Success)
            {
                string old = database;
                if (OpenDatabase(m.Groups[1].Value) == null)
                    throw new SqlError(911, "Database '" + m.Groups[1].Value + "' does not exist or you cannot open it.");
                EnvChange(1, database, old);
            }
            else if ((m = Regex.Match(statement, @"^CREATE\s+LOGIN\s+(\w+)\s+WITH\s+PASSWORD\s*=\s*(\u0001\d+\u0001)$", RegexOptions.IgnoreCase)).Success)
            {
                Admin();
                if (Scalar("SELECT name FROM sys.server_principals WHERE name = @p0", m.Groups[1].Value) != null)
                    throw new SqlError(15025, "The server principal '" + m.Groups[1].Value + "' already exists.");
                Exec("INSERT INTO sys.server_principals VALUES (@p0, @p1)", m.Groups[1].Value, Program.Hash(sql.Literal(m.Groups[2].Value)));
            }
            else if ((m = Regex.Match(statement, @"^CREATE\s+USER\s+(\w+)\s+FOR\s+LOGIN\s+(\w+)$", RegexOptions.IgnoreCase)).Success)
            {
                Admin();
                if (Scalar("SELECT name FROM sys.server_principals WHERE name = @p0", m.Groups[2].Value) == null)
                    throw new SqlError(15007, "'" + m.Groups[2].Value + "' is not a valid login or you do not have permission.");
                Exec("INSERT INTO sys.users VALUES (@p0, @p1, @p2)", database, m.Groups[1].Value, m.Groups[2].Value);
            }
            else if ((m = Regex.Match(statement, @"^(GRANT\s.+\sTO|ALTER\s+ROLE\s+\w+\s+ADD\s+MEMBER)\s+(\w+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                Admin();
                if (Scalar("SELECT name FROM sys.users WHERE db = @p0 AND name = @p1", database, m.Groups[2].Value) == null)
                    throw new SqlError(15151, "Cannot find the user '" + m.Groups[2].Value + "', because it does not exist or you do not have permission.");
            }
            else
            {
                NpgsqlCommand command = new NpgsqlCommand(sql.ToPostgres(statement), pg, transaction);
                foreach (NpgsqlParameter parameter in parameters)
                    command.Parameters.Add(parameter.Clone());
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                        Done(doneToken, more | 0x10, SendRows(reader, statement));
                    else
                        Done(doneToken, more | (reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
                }

                // Keep the column names as CREATE TABLE spells them.
                if (Regex.IsMatch(statement, @"^CREATE\s+TABLE", RegexOptions.IgnoreCase))
                {
                    foreach (Match column in Regex.Matches(statement, @"[(,]\s*([A-Za-z_]\w*)\s+(int|bigint|nvarchar|datetime)\b", RegexOptions.IgnoreCase))
                    {
                        string name = column.Groups[1].Value;
                        // The key is the lower-case name alone, so a name spelled two ways in
                        // different tables keeps only the latest spelling for all tables and
                        // databases, while SQL Server returns each column as its own table
                        // declared it.
                        Exec("INSERT INTO sys.spellings VALUES (@p0, @p1) ON CONFLICT (name) DO UPDATE SET spelling = @p1", name.ToLowerInvariant(), name);
                        Program.Spellings[name.ToLowerInvariant()] = name;
                    }
                }
                return;
            }
            Done(doneToken, more, 0);
        }

        private void Admin()
        {
            if (!sysadmin)
                throw new SqlError(15247, "User does not have permission to perform this action.");
        }

        // A result column's name as the statement or CREATE TABLE spelled it.
        private static string Spell(string name, string statement)
        {
            if (name == "?column?")
                return "";
            Match m = Regex.Match(statement, @"(?<!@)\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);
            if (m.Success)
                return m.Value;
            string spelled;
            return Program.Spellings.TryGetValue(name, out spelled) ? spelled : name;
        }

        private long SendRows(NpgsqlDataReader reader, string statement)
        {
            // i int, l bigint, b bit, f float, d datetime, s nvarchar(max)
            char[] kinds = new char[reader.FieldCount];
            Byte(0x81);
            U16(kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                Type type = reader.GetFieldType(i);
                kinds[i] = type == typeof(int) || type == typeof(short) ? 'i' : type == typeof(long) ? 'l' : type == typeof(bool) ? 'b'
                    : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? 'f' : type == typeof(DateTime) ? 'd' : 's';
                I32(0);
                // Marks every column nullable, even a NOT NULL or key column that SQL Server would
                // report as not nullable.
                U16(0x0001);
                if (kinds[i] == 's')
                {
                    Byte(0xE7);
                    U16(0xFFFF);
                    Bytes(Collation);
                }
                else
                {
                    Byte(kinds[i] == 'i' || kinds[i] == 'l' ? 0x26 : kinds[i] == 'b' ? 0x68 : kinds[i] == 'f' ? 0x6D : 0x6F);
                    Byte(kinds[i] == 'i' ? 4 : kinds[i] == 'b' ? 1 : 8);
                }
                BVarChar(Spell(reader.GetName(i), statement));
            }

            long rows = 0;
            for (; reader.Read(); rows++)
            {
                Byte(0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (kinds[i] == 's')
                    {
                        byte[] text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        I64(text == null ? -1 : text.Length);
                        if (text != null && text.Length > 0)
                        {
                            I32(text.Length);
                            Bytes(text);
                        }
                        if (text != null)
                            I32(0);
                    }
                    else if (value == null)
                        Byte(0);
                    else if (kinds[i] == 'i')
                    {
                        Byte(4);
                        I32(Convert.ToInt32(value));
                    }
                    else if (kinds[i] == 'l')
                    {
                        Byte(8);
                        I64((long)value);
                    }
                    else if (kinds[i] == 'b')
                    {
                        Byte(1);
                        Byte((bool)value ? 1 : 0);
                    }
                    else if (kinds[i] == 'f')
                    {
                        Byte(8);
                        Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    }
                    else
                    {
                        // days since 1900-01-01 and the time of day in 1/300 seconds
                        DateTime date = (DateTime)value;
                        int ticks = (int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3);
                        Byte(8);
                        I32((date.Date - new DateTime(1900, 1, 1)).Days + ticks / 25920000);
                        I32(ticks % 25920000);
                    }
                }
            }
            return rows;
        }
    }
}
