/*
 * Part of the SQL Server stand-in: turns the T-SQL that the PICS workstation and the SMO stand-in
 * send into PostgreSQL. A batch is split into statements at semicolons once its string literals
 * are masked and its comments and identifier brackets removed. Only the T-SQL this program uses is
 * translated: @@IDENTITY, DateDiff(datepart, ...), CONVERT(varchar, string, 101), IDENTITY(s, i),
 * datetime and nvarchar. GETDATE() and DATEDIFF are PostgreSQL functions that Program.Setup
 * makes, and nvarchar columns take a case-insensitive collation as SQL Server's default does.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private readonly List<string> literals = new List<string>();

        // The batch's statements with every string literal replaced by \u0001index\u0001.
        public readonly List<string> Statements = new List<string>();

        public TSql(string batch)
        {
            // Comments and literals are found in one pass, so quotes in comments and dashes in
            // literals mean nothing.
            string masked = Regex.Replace(batch, @"--[^\n]*|/\*.*?\*/|(\b[Nn])?'(?:[^']|'')*'", m =>
            {
                if (m.Value.StartsWith("-") || m.Value.StartsWith("/"))
                    return " ";
                literals.Add(m.Value.Substring(m.Value.IndexOf('\'')));
                return "\u0001" + (literals.Count - 1) + "\u0001";
            }, Options);
            masked = Regex.Replace(masked, @"\[([^\]]*)\]", "$1");

            foreach (string statement in masked.Split(';'))
            {
                if (statement.Trim().Length > 0)
                    Statements.Add(statement.Trim());
            }
        }

        // The text of a masked literal, without its quotes.
        public string Literal(string placeholder)
        {
            string quoted = literals[int.Parse(placeholder.Trim('\u0001'))];
            return quoted.Substring(1, quoted.Length - 2).Replace("''", "'");
        }

        public string ToPostgres(string statement)
        {
            string s = Regex.Replace(statement, @"@@IDENTITY\b", "lastval()", Options);
            s = Regex.Replace(s, @"\bDateDiff\s*\(\s*""?(\w+)""?\s*,", "datediff('$1',", Options);
            // CONVERT of a date string (or NULL) to varchar in style 101 leaves the string as it is.
            s = Regex.Replace(s, @"\bCONVERT\s*\(\s*n?varchar\s*(\(\s*\d+\s*\))?\s*,\s*([^,()]+?)\s*,\s*101\s*\)", "$2", Options);
            s = Regex.Replace(s, @"\bIDENTITY\s*\(\s*(\d+)\s*,\s*(\d+)\s*\)", "GENERATED ALWAYS AS IDENTITY (START WITH $1 INCREMENT BY $2)", Options);
            s = Regex.Replace(s, @"\bdatetime\b", "timestamp(3)", Options);
            s = Regex.Replace(s, @"\bnvarchar\s*\(\s*max\s*\)", "text COLLATE sys.ci", Options);
            s = Regex.Replace(s, @"\bnvarchar\s*(\(\s*\d+\s*\))", "varchar$1 COLLATE sys.ci", Options);
            return Regex.Replace(s, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }
    }
}
