/*
 * Stands in for SQL Server (the instance MACHINE\PICS). It answers SQL Browser requests on UDP
 * 1434 with its TCP port, and each TCP connection is a TDS 7.4 session (Session.cs) handed to
 * PostgreSQL: one PostgreSQL connection per session, a schema per SQL Server database. Its own
 * catalog lives in the PostgreSQL schema sys: server_principals (SQL logins with a SHA-256 of
 * the password), users (database users), spellings (column names as CREATE TABLE spelled them)
 * and the view databases. Settings come from the environment: PICS_PG (Npgsql connection string),
 * PICS_PORT (TCP port, 1433 when unset) and SA_PASSWORD (sa's password, stored only when sa is
 * first set up).
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    public static class Program
    {
        public const string Instance = "PICS";

        public static string PgConnectionString;

        // Lower-case column name -> the spelling CREATE TABLE used; PostgreSQL folds names to
        // lower case, SQL Server hands them back as written.
        public static ConcurrentDictionary<string, string> Spellings = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            PgConnectionString = Environment.GetEnvironmentVariable("PICS_PG");
            int port = int.Parse(Environment.GetEnvironmentVariable("PICS_PORT") ?? "1433");

            Setup(Environment.GetEnvironmentVariable("SA_PASSWORD"));

            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() => Browser(port)) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in: instance " + Instance + " on TCP " + port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        private static void Setup(string saPassword)
        {
            using (NpgsqlConnection pg = new NpgsqlConnection(PgConnectionString))
            {
                pg.Open();
                string sql =
                    "CREATE SCHEMA IF NOT EXISTS sys;" +
                    "CREATE SCHEMA IF NOT EXISTS master;" +
                    // SQL Server's default collation compares text without regard to case.
                    "CREATE COLLATION IF NOT EXISTS sys.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);" +
                    "CREATE TABLE IF NOT EXISTS sys.server_principals (name varchar(128) COLLATE sys.ci PRIMARY KEY, password_hash text);" +
                    "CREATE TABLE IF NOT EXISTS sys.users (db text, name varchar(128) COLLATE sys.ci, login varchar(128) COLLATE sys.ci, PRIMARY KEY (db, name));" +
                    "CREATE TABLE IF NOT EXISTS sys.spellings (name text PRIMARY KEY, spelling text);" +
                    "CREATE OR REPLACE VIEW sys.databases AS SELECT nspname::varchar(128) COLLATE sys.ci AS name FROM pg_namespace " +
                    "WHERE nspname NOT IN ('sys', 'public', 'information_schema') AND nspname NOT LIKE 'pg\\_%';" +
                    "CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp(3) LANGUAGE sql AS 'SELECT statement_timestamp()::timestamp(3)';" +
                    // DATEDIFF counts the boundaries crossed between the two dates, as SQL Server does.
                    "CREATE OR REPLACE FUNCTION public.datediff(part text, a timestamp, b timestamp) RETURNS int LANGUAGE plpgsql AS $$ BEGIN " +
                    "IF lower(part) IN ('month', 'mm', 'm') THEN RETURN (date_part('year', b) - date_part('year', a)) * 12 + date_part('month', b) - date_part('month', a); END IF; " +
                    "IF lower(part) IN ('day', 'dd', 'd') THEN RETURN b::date - a::date; END IF; " +
                    "RAISE EXCEPTION 'datediff: datepart % is not supported', part; END $$;";
                new NpgsqlCommand(sql, pg).ExecuteNonQuery();

                NpgsqlCommand sa = new NpgsqlCommand("INSERT INTO sys.server_principals VALUES ('sa', @hash) ON CONFLICT DO NOTHING", pg);
                sa.Parameters.AddWithValue("hash", Hash(saPassword ?? ""));
                sa.ExecuteNonQuery();

                using (NpgsqlDataReader reader = new NpgsqlCommand("SELECT name, spelling FROM sys.spellings", pg).ExecuteReader())
                {
                    while (reader.Read())
                        Spellings[reader.GetString(0)] = reader.GetString(1);
                }
            }
        }

        public static string Hash(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }

        // SQL Browser: a CLNT_UCAST_INST request (0x04, instance name, 0) for this instance gets
        // SVR_RESP (0x05, length, "ServerName;...;tcp;port;;").
        private static void Browser(int port)
        {
            using (UdpClient udp = new UdpClient(1434))
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (request.Length < 2 || request[0] != 0x04)
                        continue;
                    string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                    if (!name.Equals(Instance, StringComparison.OrdinalIgnoreCase))
                        continue;

                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + Instance +
                        ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                    byte[] reply = new byte[3 + text.Length];
                    reply[0] = 0x05;
                    BitConverter.TryWriteBytes(new Span<byte>(reply, 1, 2), (ushort)text.Length);
                    text.CopyTo(reply, 3);
                    udp.Send(reply, reply.Length, from);
                }
            }
        }
    }
}
