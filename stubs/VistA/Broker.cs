/*
 * Stands in for the VistA RPC broker sign-on. SignOn gives the signed-on user's VistA name and DUZ,
 * read from VistASignOn.settings in the program's folder; it fails when either is missing.
 */
using System;
using System.IO;

namespace VistA
{
    public static class Broker
    {
        public static bool SignOn(string server, out string userName, out string duz)
        {
            userName = "";
            duz = "";
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VistASignOn.settings");
            if (!File.Exists(file))
            {
                return false;
            }

            foreach (string line in File.ReadAllLines(file))
            {
                string[] pair = line.Split(new char[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == "UserName")
                {
                    userName = pair[1].Trim();
                }
                else if (pair.Length == 2 && pair[0].Trim() == "DUZ")
                {
                    duz = pair[1].Trim();
                }
            }

            return userName.Length > 0 && duz.Length > 0;
        }
    }
}
