using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace AOLUtils
{
    public static class StringUtils
    {
        // Format of numbers written to variable text tables.
        public const string DigitalFormat = "G15";

        // Pads (or cuts) s to iLen characters, left-justified when bLeft.
        public static string AOLFormatStr(string s, int iLen, bool bLeft)
        {
            // Null counts as empty, and iLen must not be negative. For example, ("ab", 4, true)
            // gives "ab  ", ("ab", 4, false) gives "  ab" and ("abcdef", 4, either) gives "abcd".
            s = s ?? "";
            if (s.Length > iLen)
                return s.Substring(0, iLen);
            return bLeft ? s.PadRight(iLen) : s.PadLeft(iLen);
        }

        public static string AOLFormatStr2(string s, short iLen, bool bLeft)
        {
            // The string is trimmed first, so " ab " with length 3, left-justified, gives "ab ".
            return AOLFormatStr((s ?? "").Trim(), iLen, bLeft);
        }

        public static string AddDoubleQuoteToLeftAndRight(string s)
        {
            return "\"" + s + "\"";
        }

        public static string ToDBReadyString(string s)
        {
            // Single quotes are doubled for an SQL string literal, and null becomes "".
            return (s ?? "").Replace("'", "''");
        }

        public static string DecimalToString(double d)
        {
            // "R" round-trips the double, and the invariant culture always writes '.' as the
            // decimal point.
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string GetFirstWord(string s, string sDelimiter)
        {
            int i = (s ?? "").IndexOf(sDelimiter, StringComparison.Ordinal);
            // With no delimiter, s is returned as is, null included.
            return i < 0 ? s : s.Substring(0, i);
        }

        // A user filter as a generic wildcard filter: blank means all ("*").
        public static string GetFormattedFilter(string sFilter)
        {
            sFilter = (sFilter ?? "").Trim();
            return sFilter.Length == 0 ? "*" : sFilter;
        }

        // Generic wildcard filter (* and ?) to a SQL LIKE pattern.
        public static string FormatedGenericFilterToDBFilter(string sFilter)
        {
            // Literal [, % and _ are bracketed before * and ? become % and _. [ goes first so the
            // brackets just added are not escaped again. For example, "a_*" gives "a[_]%".
            return ToDBReadyString(sFilter).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]").Replace('*', '%').Replace('?', '_');
        }

        public static string DBStringFilterPhrase(string sFieldName, string sDBFilter)
        {
            return sFieldName + " LIKE ''" + ToDBReadyString(sDBFilter) + "''"; // inside the export command's quoted query
        }

        // Generic wildcard filter (* and ?) to a regular expression matching the whole name, ignoring case.
        public static string FilterToPattern(string sFilter, out string sPattern)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and . so
            // that "A*.txt" gives "(?i)^A.*\.txt$". This always returns "".
            sPattern = "(?i)^" + Regex.Escape(sFilter ?? "").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return "";
        }

        public static string StartsWithADigit(string s, out bool bStartsWithADigit)
        {
            bStartsWithADigit = !string.IsNullOrEmpty(s) && char.IsDigit(s[0]);
            return "";
        }

        // Cuts a fixed-length C string at its first NUL character.
        public static string TrimRightAsc0(string s)
        {
            int i = (s ?? "").IndexOf('\0');
            return i < 0 ? s : s.Substring(0, i);
        }

        public static string ModelNameToModelFolderName(string sModelName, out string sFolderName)
        {
            sFolderName = Path.GetFileNameWithoutExtension((sModelName ?? "").Trim());
            // " Plant.xyz " gives "Plant". An empty result returns the error with an empty folder
            // name.
            return sFolderName.Length == 0 ? AOLLocalization.Properties.Resources.RetrievedModelNameIsEmpty : "";
        }

        // Run history list of a model, kept in the model's history top folder.
        public static string ModelNameToHistDatFileName(string sModelName, out string sFileName)
        {
            string sErr = ModelNameToModelFolderName(sModelName, out sFileName);
            sFileName = sErr == "" ? sFileName + "_History.dat" : "";
            return sErr;
        }

        public static string GetMessageCannotCleanUpDueToMissingVarListDB(string sPathName)
        {
            return "Cannot clean up because the model variable database is missing: " + sPathName;
        }

        // Dump-file header "Key1=Value1<tab>Key2=Value2<tab>...": the first three values;
        // bMoreFields tells that the header carries further fields (a newer format).
        public static string ParseHeader(string sHeader, out string sValue1, out string sValue2, out string sValue3, out bool bMoreFields)
        {
            sValue1 = sValue2 = sValue3 = "";
            // Empty entries are dropped, and an entry without '=' is taken whole. For example,
            // "A=1\tB=2\tC=3\tD=4" gives 1, 2, 3 and sets bMoreFields to true.
            string[] arr = (sHeader ?? "").Split(new[] { '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bMoreFields = arr.Length > 3;
            if (arr.Length < 3)
                return AOLLocalization.Properties.Resources.FileHeaderCannotBeBlank + " " + sHeader;
            string[] arrValue = new string[3];
            for (int i = 0; i < 3; i++)
            {
                int iEq = arr[i].IndexOf('=');
                arrValue[i] = iEq < 0 ? arr[i].Trim() : arr[i].Substring(iEq + 1).Trim();
            }
            sValue1 = arrValue[0];
            sValue2 = arrValue[1];
            sValue3 = arrValue[2];
            return "";
        }
    }
}
