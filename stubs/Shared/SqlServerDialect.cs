// Part of the Shared.Tools stand-in: rewrites the SQL Server forms that the scheduler sends into
// PostgreSQL. String literals are set aside first, so only the statement's own text is rewritten.
// The functions and operators that stay as they are (ISNULL, GETDATE, LEN, CHARINDEX, DATEADD,
// DATEDIFF, text + text, ...) are defined by stubs/db/functions.sql.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Shared
{
    internal static class SqlServerDialect
    {
        private const char Mark = '\u0001';

        public static string Translate(string sSql)
        {
            List<string> oLiterals = new List<string>();
            string s = Regex.Replace(sSql, @"(?:\bN)?('(?:[^']|'')*')", m =>
            {
                oLiterals.Add(m.Groups[1].Value);
                return Mark + (oLiterals.Count - 1).ToString() + Mark;
            });
            s = Regex.Replace(s, @"\[(\w+)\]", "$1");
            s = Regex.Replace(s, @"(\d)(AND|OR)\b", "$1 $2", RegexOptions.IgnoreCase);
            s = Statement(s.Trim());
            return Regex.Replace(s, Mark + @"(\d+)" + Mark, m => oLiterals[int.Parse(m.Groups[1].Value)]);
        }

        private static string Statement(string s)
        {
            Match m = Regex.Match(s, @"^DECLARE\s+@(\w+)[^;]*;\s*EXEC\s+@\1\s*=\s*(\w+)\s*(.*?)\s*;\s*SELECT\s+@\1\s*;?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
                return "SELECT " + m.Groups[2].Value + "(" + Expressions(m.Groups[3].Value) + ")";
            m = Regex.Match(s, @"^EXEC(?:UTE)?\s+(\w+)\s*(.*?)\s*;?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
                return "SELECT * FROM " + m.Groups[1].Value + "(" + Expressions(m.Groups[2].Value) + ")";
            m = Regex.Match(s, @"^IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int iClose = Close(s, m.Length - 1);
                string sThen = s.Substring(iClose + 1);
                string sElse = null;
                Match oElse = Regex.Match(sThen, @"\bELSE\b", RegexOptions.IgnoreCase);
                while (oElse.Success && Depth(sThen, oElse.Index) != 0)
                    oElse = oElse.NextMatch();
                if (oElse.Success)
                {
                    sElse = sThen.Substring(oElse.Index + 4);
                    sThen = sThen.Substring(0, oElse.Index);
                }
                return "DO $do$ BEGIN IF " + m.Groups[1].Value + "EXISTS (" + Expressions(s.Substring(m.Length, iClose - m.Length)) + ") THEN "
                    + Expressions(sThen.Trim().TrimEnd(';')) + ";" + (sElse == null ? "" : " ELSE " + Expressions(sElse.Trim().TrimEnd(';')) + ";")
                    + " END IF; END $do$";
            }
            return Expressions(s);
        }

        private static string Expressions(string s)
        {
            s = Calls(s, "CONVERT", Convert);
            s = Calls(s, "DATEADD", a => "DATEADD('" + a[0].Trim().ToLowerInvariant() + "', " + a[1] + ", " + a[2] + ")");
            s = Calls(s, "DATEDIFF", a => "DATEDIFF('" + a[0].Trim().ToLowerInvariant() + "', " + a[1] + ", " + a[2] + ")");
            s = Calls(s, "STUFF", Stuff);
            s = Regex.Replace(s, @"\bCROSS\s+APPLY\b", "CROSS JOIN LATERAL", RegexOptions.IgnoreCase);
            Match m;
            while ((m = Regex.Match(s, @"\bOUTER\s+APPLY\s*\(", RegexOptions.IgnoreCase)).Success)
            {
                int iClose = Close(s, m.Index + m.Length - 1);
                Match oAlias = Regex.Match(s.Substring(iClose + 1), @"^\s*(?:AS\s+)?\w+", RegexOptions.IgnoreCase);
                int iEnd = iClose + 1 + oAlias.Length;
                s = s.Substring(0, m.Index) + "LEFT JOIN LATERAL (" + s.Substring(m.Index + m.Length, iEnd - m.Index - m.Length) + " ON TRUE" + s.Substring(iEnd);
            }
            while ((m = Regex.Match(s, @"\bTOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase)).Success)
            {
                int iEnd = ScopeEnd(s, m.Index);
                s = s.Substring(0, m.Index) + s.Substring(m.Index + m.Length, iEnd - m.Index - m.Length).TrimEnd() + " LIMIT " + m.Groups[1].Value + s.Substring(iEnd);
            }
            return s;
        }

        private static string Convert(List<string> a)
        {
            string sType = a[0].Trim().ToUpperInvariant();
            string sStyle = a.Count > 2 ? a[2].Trim() : "";
            if (Regex.IsMatch(sType, @"^N?(VAR)?CHAR"))
            {
                switch (sStyle)
                {
                    case "101": return "to_char(" + a[1] + ", 'MM/DD/YYYY')";
                    case "102": return "CAST(" + a[1] + " AS DATE)";
                    case "103": return "to_char(" + a[1] + ", 'DD/MM/YYYY')";
                    case "106": return "to_char(" + a[1] + ", 'DD Mon YYYY')";
                    case "112": return "to_char(" + a[1] + ", 'YYYYMMDD')";
                    case "20":
                    case "120": return "to_char(" + a[1] + ", 'YYYY-MM-DD HH24:MI:SS')";
                    default: return "CAST(" + a[1] + " AS VARCHAR)";
                }
            }
            return "CAST(" + a[1] + " AS " + (sType == "DATETIME" ? "TIMESTAMP" : sType) + ")";
        }

        // STUFF((SELECT sep + x FROM ... FOR XML PATH('')), 1, n, '') joins the values.
        private static string Stuff(List<string> a)
        {
            Match m = Regex.Match(a[0].Trim(), @"^\(\s*SELECT\s+(DISTINCT\s+)?(" + Mark + @"\d+" + Mark + @")\s*\+\s*(.*?)\s+(FROM\s.*?)\s*FOR\s+XML\s+PATH\s*\(\s*" + Mark + @"\d+" + Mark + @"\s*\)\s*\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                return "STUFF(" + string.Join(",", a) + ")";
            string sValue = m.Groups[3].Value;
            return "(SELECT string_agg(" + (m.Groups[1].Success ? "DISTINCT " : "") + sValue + ", " + m.Groups[2].Value + ") " + m.Groups[4].Value + ")";
        }

        // Replaces each NAME( ... ) call, innermost first, with what oBuild makes of its arguments.
        private static string Calls(string s, string sName, Func<List<string>, string> oBuild)
        {
            Regex oCall = new Regex(@"\b" + sName + @"\s*\(", RegexOptions.IgnoreCase);
            Match m = oCall.Match(s);
            while (m.Success)
            {
                int iOpen = m.Index + m.Length - 1;
                int iClose = Close(s, iOpen);
                string sInner = Calls(s.Substring(iOpen + 1, iClose - iOpen - 1), sName, oBuild);
                string sNew = oBuild(Arguments(sInner));
                s = s.Substring(0, m.Index) + sNew + s.Substring(iClose + 1);
                m = oCall.Match(s, m.Index + sNew.Length);
            }
            return s;
        }

        private static List<string> Arguments(string s)
        {
            List<string> oArgs = new List<string>();
            int iDepth = 0, iStart = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') iDepth++;
                else if (s[i] == ')') iDepth--;
                else if (s[i] == ',' && iDepth == 0)
                {
                    oArgs.Add(s.Substring(iStart, i - iStart));
                    iStart = i + 1;
                }
            }
            oArgs.Add(s.Substring(iStart));
            return oArgs;
        }

        private static int Close(string s, int iOpen)
        {
            int iDepth = 0;
            for (int i = iOpen; i < s.Length; i++)
            {
                if (s[i] == '(') iDepth++;
                else if (s[i] == ')' && --iDepth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses in SQL: " + s);
        }

        private static int Depth(string s, int iAt)
        {
            int iDepth = 0;
            for (int i = 0; i < iAt; i++)
                iDepth += s[i] == '(' ? 1 : s[i] == ')' ? -1 : 0;
            return iDepth;
        }

        // The end of the SELECT that holds position iAt: its closing parenthesis, a UNION at its
        // level, or the end of the statement (so the LIMIT follows its ORDER BY).
        private static int ScopeEnd(string s, int iAt)
        {
            int iDepth = 0;
            for (int i = iAt; i < s.Length; i++)
            {
                if (s[i] == '(') iDepth++;
                else if (s[i] == ')' && --iDepth < 0) return i;
                else if (iDepth == 0 && (s[i] == ';' || Regex.IsMatch(s.Substring(i), @"^\sUNION\b", RegexOptions.IgnoreCase))) return i;
            }
            return s.Length;
        }
    }
}
