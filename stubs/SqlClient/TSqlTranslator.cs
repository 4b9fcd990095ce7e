// Stands in for SQL Server's T-SQL dialect: turns the T-SQL forms the code sends into SQLite's. String literals are
// kept as they are; DBCC SHRINKDATABASE/SHRINKFILE become VACUUM; statements SQLite cannot run (EXEC, stored procedures) throw SqlException with the statement.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public static class TSqlTranslator
    {
        const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string Translate(string sSql, SqlConnection cn)
        {
            // mask the string literals as \u0001n\u0002
            var lstLit = new List<string>();
            string s = Regex.Replace(sSql, "'(?:[^']|'')*'", m => { lstLit.Add(m.Value); return "\u0001" + (lstLit.Count - 1) + "\u0002"; });
            if (Regex.IsMatch(s, @"^\s*(EXEC|EXECUTE|sp_\w+|xp_\w+|USE|GO)\b", RO))
                throw new SqlException("Unsupported T-SQL statement: " + sSql, null);
            s = Regex.Replace(s, @"(?<![\w\]])N(?=\u0001)", "");
            s = Regex.Replace(s, @"^\s*DBCC\s+SHRINK(?:DATABASE|FILE)\b.*$", "VACUUM", RO);
            // [db].[dbo].[T], db..T: this connection's catalog -> T; another registered catalog -> attached [db].T
            s = Regex.Replace(s, @"(?:\[([^\]]+)\]|\b([A-Za-z_]\w*))\s*\.\s*(?:\[dbo\]|dbo)?\s*\.\s*(?=[\[\w])", m =>
            {
                string sDB = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (string.Equals(sDB, cn.Database, StringComparison.OrdinalIgnoreCase)) return "";
                cn.AttachCatalog(sDB);
                return "[" + sDB.Replace("]", "]]") + "].";
            }, RO);
            s = Regex.Replace(s, @"(?<![\w\].])(?:\[dbo\]|dbo)\s*\.\s*", "", RO);
            s = Regex.Replace(s, @"\bIF\s+OBJECT_ID\s*\(\s*\u0001\d+\u0002\s*(?:,\s*\u0001\d+\u0002\s*)?\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+", "DROP TABLE IF EXISTS ", RO);
            s = Regex.Replace(s, @"\b(?:BIG)?INT\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RO);
            s = Regex.Replace(s, @"\(\s*max\s*\)", "", RO);
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", RO);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", RO);
            s = Regex.Replace(s, @"\bLEN\s*\(", "LENGTH(", RO);
            s = Regex.Replace(s, @"\u0002\s*\+|\+(?=\s*\u0001)", m => m.Value.StartsWith("\u0002") ? "\u0002 ||" : "||", RO);
            s = Regex.Replace(s, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RO);
            s = Regex.Replace(s, @"^\s*SELECT\s+(.*?)\s+INTO\s+(\S+)\s+FROM\s+", "CREATE TABLE $2 AS SELECT $1 FROM ", RO);
            s = TopToLimit(s);
            s = UpdateFromJoin(s);
            return Regex.Replace(s, "\u0001(\\d+)\u0002", m => lstLit[int.Parse(m.Groups[1].Value)]);
        }

        // SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n (at the end of that SELECT, also in a sub-query)
        static string TopToLimit(string s)
        {
            Match m;
            while ((m = Regex.Match(s, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?(\s+PERCENT)?\s+", RO)).Success)
            {
                if (m.Groups[3].Success) throw new SqlException("Unsupported T-SQL: TOP n PERCENT", null);
                int iEnd = m.Index + m.Length, iDepth = 0;
                for (; iEnd < s.Length && iDepth >= 0 && s[iEnd] != ';'; iEnd++)
                    iDepth += s[iEnd] == '(' ? 1 : s[iEnd] == ')' ? -1 : 0;
                if (iDepth < 0) iEnd--;
                s = s.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + s.Substring(m.Index + m.Length, iEnd - m.Index - m.Length).TrimEnd()
                    + " LIMIT " + m.Groups[2].Value + s.Substring(iEnd);
            }
            return s;
        }

        // UPDATE a SET a.x = ... FROM T [a] [INNER] JOIN U ON c [... JOIN ...] [WHERE w]
        //   -> UPDATE T [AS a] SET x = ... FROM U [... JOIN ...] WHERE c [AND (w)]
        static string UpdateFromJoin(string s)
        {
            Match m = Regex.Match(s, @"^\s*UPDATE\s+(\S+)\s+SET\s+(.*?)\s+FROM\s+(\S+)(?:\s+(?:AS\s+)?(?!INNER\b|JOIN\b)(\w+))?\s+(?:INNER\s+)?JOIN\s+(.*?)\s+ON\s+(.*?)(\s+(?:INNER\s+|LEFT\s+(?:OUTER\s+)?)?JOIN\s+.*?)?(?:\s+WHERE\s+(.*?))?\s*;?\s*$", RO);
            if (!m.Success) return s;
            string sTarget = m.Groups[1].Value, sTable = m.Groups[3].Value, sAlias = m.Groups[4].Value;
            if (!string.Equals(sTarget, sTable, StringComparison.OrdinalIgnoreCase) && !string.Equals(sTarget, sAlias, StringComparison.OrdinalIgnoreCase))
                throw new SqlException("Unsupported T-SQL UPDATE ... FROM form: " + s, null);
            string sSet = Regex.Replace(m.Groups[2].Value, @"(^|,)\s*(?:" + Regex.Escape(sTarget) + @")\s*\.\s*", "$1 ", RO);
            return "UPDATE " + sTable + (sAlias != "" ? " AS " + sAlias : "") + " SET " + sSet + " FROM " + m.Groups[5].Value + m.Groups[7].Value
                + " WHERE " + m.Groups[6].Value + (m.Groups[8].Success ? " AND (" + m.Groups[8].Value + ")" : "");
        }
    }
}
