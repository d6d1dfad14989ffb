/*
 * Stands in for the PIMS server the workstation looks veterans up in. Listens on localhost at the
 * port in pims.settings, reads one SSN line from each client, answers with that veteran's reply
 * lines built from the data file (or the not-found reply) and closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Pims
{
    /// <summary>
    /// Main reads Port and DataFile from pims.settings, then accepts clients forever and answers
    /// each one on a thread-pool task. Answer has Find reread the whole data file for every
    /// request, so edits to it take effect without a restart. Each reply is numbered from a counter
    /// that all tasks share and raise atomically. Found replies cut the 21 caret-separated fields
    /// into tagged lines.
    /// </summary>
    public static class Program
    {
        private static int transactionId = 0;

        public static void Main()
        {
            string dir = AppContext.BaseDirectory;
            int port = 19001;
            string dataFile = "veterans.txt";
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "pims.settings")))
            {
                string[] pair = line.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == "Port")
                {
                    port = int.Parse(pair[1].Trim());
                }
                else if (pair.Length == 2 && pair[0].Trim() == "DataFile")
                {
                    dataFile = pair[1].Trim();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("PIMS stand-in listening on localhost:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(client, Path.Combine(dir, dataFile)));
            }
        }

        private static void Answer(TcpClient client, string dataFile)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    string ssn = reader.ReadLine();
                    if (ssn == null)
                    {
                        return;
                    }

                    ssn = ssn.Trim().Replace("-", "");
                    writer.NewLine = "\r\n";
                    int txid = Interlocked.Increment(ref transactionId);
                    string[] v = Find(ssn, dataFile);
                    if (v == null)
                    {
                        writer.WriteLine("<RESULT>^N^" + txid);
                        writer.WriteLine("<MSG>^Unable to find veteran in the database");
                    }
                    else
                    {
                        string fullName = v[1] + "," + v[2] + (v[3].Length > 0 ? " " + v[3] : "") + (v[4].Length > 0 ? " " + v[4] : "");
                        writer.WriteLine("<RESULT>^P^" + txid);
                        writer.WriteLine("<MSG>^Veteran found");
                        writer.WriteLine("<NAME>^" + fullName + "^" + v[0] + "^" + v[6]);
                        writer.WriteLine("<NAME1>^" + string.Join("^", v, 1, 5));
                        writer.WriteLine("<TYPE>^" + string.Join("^", v, 7, 3));
                        writer.WriteLine("<PATAS>^" + string.Join("^", v, 10, 3));
                        writer.WriteLine("<PATAZ>^" + string.Join("^", v, 13, 3));
                        writer.WriteLine("<MPI>^" + string.Join("^", v, 16, 2));
                        writer.WriteLine("<SITE>^" + string.Join("^", v, 18, 3));
                    }

                    Console.WriteLine(DateTime.Now.ToString("s") + " " + ssn + (v == null ? " not found" : " found"));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("PIMS stand-in: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the 21 fields of the data file's line for this SSN, or null.
        /// </summary>
        private static string[] Find(string ssn, string dataFile)
        {
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] fields = line.Split('^');
                if (!line.StartsWith("#") && fields.Length == 21 && fields[0] == ssn)
                {
                    return fields;
                }
            }

            return null;
        }
    }
}
