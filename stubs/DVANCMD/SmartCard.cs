/*
 * Stands in for the NCMD card directory: the COM server DVANCMD.SmartCard and the ActiveDs search
 * scope enum. Entries are kept in an XML file, the one the environment variable DVANCMD_DIRECTORY
 * names, else DVANCMD.directory in the current folder: each new SmartCard reads it and each write
 * saves it, and in between every SmartCard of the process shares them. They are keyed by
 * "CN=name,leaf path,root path", so each root path is a directory of its own and nothing works
 * before rootPath is set. An entry holds its cn and attributes by name; property codes 200-218 are
 * the patient's dvancmdVet names and 400-426 the card's dvancmdCard names. Code 209, the picture,
 * is a file: a write stores the bytes at the given path, a read writes them to the given path.
 * Searches evaluate LDAP filters (&, |, !, =, trailing *, \xx escapes) over the entries under the
 * base and answer each requested attribute of each match followed by '^'. Errors are raised as
 * COM interop raises the directory's HRESULTs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ActiveDs
{
    public enum __MIDL___MIDL_itf_ads_0000_0021
    {
        ADS_SCOPE_SUBTREE = 2
    }
}

namespace DVANCMD
{
    public class SmartCard
    {
        private const int E_ADS_BAD_PATHNAME = unchecked((int)0x80005000);
        private const int E_ADS_PROPERTY_NOT_FOUND = unchecked((int)0x8000500D);
        private const int ERROR_DS_CONSTRAINT_VIOLATION = unchecked((int)0x8007202F);
        private const int ERROR_DS_NO_SUCH_OBJECT = unchecked((int)0x80072030);

        private static readonly string[] VetNames = { "dvancmdVetGivenName", "dvancmdVetNameFull",
            "dvancmdVetNamePrefix", "dvancmdVetMiddleName", "dvancmdVetFamilyName", "dvancmdVetNameSuffix",
            "dvancmdVetSSN", "dvancmdVetDateOfBirth", "dvancmdVetICN", "dvancmdVetPicture", "dvancmdVetState",
            "dvancmdVetCity", "dvancmdVetEMail", "dvancmdVetStreet1", "dvancmdVetStreet2", "dvancmdVetStreet3",
            "dvancmdVetZIP", "dvancmdVetServiceConnected", "dvancmdVetImageTrackingID" };
        private static readonly string[] CardNames = { "dvancmdCardLocation", "dvancmdCardLocationNumber",
            "dvancmdCardStation", "dvancmdCardIssuerVistA", "dvancmdCardStatus", "dvancmdCardVersion",
            "dvancmdCardType", "dvancmdCardManufacturer", "dvancmdCardExpirationDate",
            "dvancmdCardStatusChangeDate", "dvancmdCardStatusChangeBy", "dvancmdCardWorkstationRequestDT",
            "dvancmdCardPrintSendDate", "dvancmdCardPrintReceiveDate", "dvancmdCardPrintDate",
            "dvancmdCardMailDate", "dvancmdCardPrintSendFile", "dvancmdCardPrintReceiveFile",
            "dvancmdCardPrintFile", "dvancmdCardMailFile", "dvancmdCardPrintReleaseStatus", "dvancmdCardVetDFN",
            "dvancmdCardVISN", "dvancmdCardIssuerNT", "dvancmdCardPOW", "dvancmdCardPurpleHeart",
            "dvancmdCardClientVersion" };
        private static readonly Regex Item = new Regex(@"^([A-Za-z][A-Za-z0-9-]*)=((?:[^()*\\]|\\[0-9A-Fa-f]{2})*)(\*?)$");

        private static Dictionary<string, Dictionary<string, string>> entries;

        public SmartCard()
        {
            entries = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(StoreFile))
                foreach (XElement entry in XElement.Load(StoreFile).Elements())
                    entries[entry.Attribute("dn").Value] = entry.Attributes().Where(a => a.Name != "dn")
                        .ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.OrdinalIgnoreCase);
        }

        private static string StoreFile
        {
            get { return Environment.GetEnvironmentVariable("DVANCMD_DIRECTORY") ?? "DVANCMD.directory"; }
        }

        public string rootPath { get; set; }
        public string username { get; set; }
        public string password { get; set; }

        /// <summary>
        /// Names of the patient attributes, each followed by '^'; with setOnly only those holding a value.
        /// </summary>
        public string ListPatientPropertiesSet(ref string leafPath, ref string entryName, ref bool setOnly)
        {
            Dictionary<string, string> entry = Find(leafPath, entryName);
            StringBuilder names = new StringBuilder();
            foreach (string name in VetNames)
                if (!setOnly || entry.ContainsKey(name))
                    names.Append(name + "^");
            return names.ToString();
        }

        public void GetPatientProperties(ref string leafPath, ref string entryName, ref Array properties, ref Array values, bool blankIfMissing)
        {
            Read(Find(leafPath, entryName), properties, values, blankIfMissing, 200, VetNames);
        }

        public void GetCardProperties(ref string leafPath, ref string entryName, ref Array properties, ref Array values, bool blankIfMissing)
        {
            Read(Find(leafPath, entryName), properties, values, blankIfMissing, 400, CardNames);
        }

        public void CreatePatientObject(ref string leafPath, ref string entryName, ref Array properties, ref Array values)
        {
            Write(Create(leafPath, entryName), entryName, properties, values, 200, VetNames);
        }

        public void UpdatePatientObject(ref string leafPath, ref string entryName, ref Array properties, ref Array values)
        {
            Find(leafPath, entryName);
            Write(Dn(leafPath, entryName), entryName, properties, values, 200, VetNames);
        }

        public void CreateCardObject(ref string leafPath, ref string entryName, ref Array properties, ref Array values)
        {
            Write(Create(leafPath, entryName), entryName, properties, values, 400, CardNames);
        }

        public void UpdateCardObject(ref string leafPath, ref string entryName, ref Array properties, ref Array values)
        {
            Find(leafPath, entryName);
            Write(Dn(leafPath, entryName), entryName, properties, values, 400, CardNames);
        }

        /// <summary>
        /// baseName-n for the lowest n from 1 that no entry under leafPath has.
        /// </summary>
        public string GetNextCardCN(ref string leafPath, ref string baseName)
        {
            int n = 1;
            while (entries.ContainsKey(Dn(leafPath, baseName + "-" + n)))
                n++;
            return baseName + "-" + n;
        }

        /// <summary>
        /// Values of the comma-separated attributes of every entry under searchBase matching the
        /// filter, each followed by '^'; an attribute the entry lacks gives an empty value.
        /// </summary>
        public string doADsearchViaLdapQuery(string searchBase, string filter, string attributes, ActiveDs.__MIDL___MIDL_itf_ads_0000_0021 scope)
        {
            string under = "," + searchBase + "," + Root();
            if (!filter.StartsWith("("))
                filter = "(" + filter + ")";
            int pos = 0;
            Predicate<Dictionary<string, string>> match = Parse(filter, ref pos);
            if (pos != filter.Length)
                throw new ArgumentException("The search filter is invalid.");
            StringBuilder result = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in entries)
                if (entry.Key.EndsWith(under, StringComparison.OrdinalIgnoreCase) && match(entry.Value))
                    foreach (string attribute in attributes.Split(','))
                    {
                        string value;
                        entry.Value.TryGetValue(attribute.Trim(), out value);
                        result.Append(value + "^");
                    }
            return result.ToString();
        }

        /// <summary>
        /// Reads one parenthesized filter starting at pos, leaving pos after its closing parenthesis.
        /// </summary>
        private static Predicate<Dictionary<string, string>> Parse(string filter, ref int pos)
        {
            Predicate<Dictionary<string, string>> match;
            if (pos >= filter.Length - 1 || filter[pos] != '(')
                throw new ArgumentException("The search filter is invalid.");
            char op = filter[++pos];
            if (op == '&' || op == '|' || op == '!')
            {
                List<Predicate<Dictionary<string, string>>> parts = new List<Predicate<Dictionary<string, string>>>();
                for (pos++; pos < filter.Length && filter[pos] == '('; )
                    parts.Add(Parse(filter, ref pos));
                if (op == '!' && parts.Count != 1)
                    throw new ArgumentException("The search filter is invalid.");
                if (op == '&')
                    match = e => parts.TrueForAll(p => p(e));
                else if (op == '|')
                    match = e => parts.Exists(p => p(e));
                else
                    match = e => !parts[0](e);
            }
            else
            {
                int close = filter.IndexOf(')', pos);
                Match m = Item.Match(close < 0 ? "" : filter.Substring(pos, close - pos));
                if (!m.Success)
                    throw new ArgumentException("The search filter is invalid.");
                string name = m.Groups[1].Value;
                string value = Regex.Replace(m.Groups[2].Value, @"\\([0-9A-Fa-f]{2})",
                    h => ((char)Convert.ToInt32(h.Groups[1].Value, 16)).ToString());
                bool prefix = m.Groups[3].Length > 0;
                match = e => e.TryGetValue(name, out string v) && (prefix ? v.StartsWith(value, StringComparison.OrdinalIgnoreCase)
                    : v.Equals(value, StringComparison.OrdinalIgnoreCase));
                pos = close;
            }
            if (pos >= filter.Length || filter[pos] != ')')
                throw new ArgumentException("The search filter is invalid.");
            pos++;
            return match;
        }

        private void Read(Dictionary<string, string> entry, Array properties, Array values, bool blankIfMissing, int firstCode, string[] names)
        {
            for (int i = 0; i < properties.Length; i++)
            {
                int code = (int)properties.GetValue(i);
                string value;
                if (!entry.TryGetValue(Name(code, firstCode, names), out value))
                {
                    if (!blankIfMissing)
                        throw new COMException("The directory property cannot be found in the cache.", E_ADS_PROPERTY_NOT_FOUND);
                    value = "";
                }
                if (code == 209)
                    File.WriteAllBytes((string)values.GetValue(i), Convert.FromBase64String(value));
                else
                    values.SetValue(value, i);
            }
        }

        /// <summary>
        /// Stores the entry with the given values set, all or none.
        /// </summary>
        private void Write(string dn, string entryName, Array properties, Array values, int firstCode, string[] names)
        {
            Dictionary<string, string> entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (entries.ContainsKey(dn))
                entry = new Dictionary<string, string>(entries[dn], StringComparer.OrdinalIgnoreCase);
            entry["cn"] = entryName;
            for (int i = 0; i < properties.Length; i++)
            {
                int code = (int)properties.GetValue(i);
                string value = (string)values.GetValue(i);
                entry[Name(code, firstCode, names)] = code == 209 ? Convert.ToBase64String(File.ReadAllBytes(value)) : value;
            }
            entries[dn] = entry;
            new XElement("directory", entries.Select(e => new XElement("entry", new XAttribute("dn", e.Key),
                e.Value.Select(a => new XAttribute(a.Key, a.Value))))).Save(StoreFile);
        }

        private string Create(string leafPath, string entryName)
        {
            string dn = Dn(leafPath, entryName);
            if (entries.ContainsKey(dn))
                throw new COMException("The object already exists.", ERROR_DS_CONSTRAINT_VIOLATION);
            return dn;
        }

        private Dictionary<string, string> Find(string leafPath, string entryName)
        {
            Dictionary<string, string> entry;
            if (!entries.TryGetValue(Dn(leafPath, entryName), out entry))
                throw new COMException("There is no such object on the server.", ERROR_DS_NO_SUCH_OBJECT);
            return entry;
        }

        private string Dn(string leafPath, string entryName)
        {
            return "CN=" + entryName + "," + leafPath + "," + Root();
        }

        private string Root()
        {
            if (string.IsNullOrEmpty(rootPath))
                throw new COMException("An invalid directory pathname was passed.", E_ADS_BAD_PATHNAME);
            return rootPath;
        }

        private static string Name(int code, int firstCode, string[] names)
        {
            if (code < firstCode || code >= firstCode + names.Length)
                throw new ArgumentException("The parameter is incorrect.");
            return names[code - firstCode];
        }
    }
}
