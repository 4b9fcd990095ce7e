/*
 * Evaluates formulas by recursive descent: ParseSum calls ParseProduct, which calls ParsePower,
 * which calls ParseUnary, and all of them advance one shared position. A callback from the caller
 * resolves each [TID], so the same parser both checks formulas (CheckAOLExcel gives 1.0 or throws)
 * and computes them (FormulaTag.CalcFormula). Parse errors are thrown inside and returned as
 * message text by Evaluate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AOLUtils
{
    // Formulas of formula tags: numbers, tags as [TID], + - * / ^, unary minus and parentheses.
    public static class FormulaUtils
    {
        // every formula of the run must be computable from the loaded tags (the role AOLExcel had)
        public static string CheckAOLExcel()
        {
            List<string> lstErr = new List<string>();
            foreach (FormulaTag x in AppContentBase.m_dicTIDFormulaTag.Values)
            {
                // Each tag gets the dummy value 1.0, so only syntax and tag presence are checked;
                // a tag missing from m_dicTIDTagInSsd throws, Evaluate turns that into text, and
                // every formula's error is collected.
                string s = Evaluate(x.m_Formula, iTID => AppContentBase.m_dicTIDTagInSsd.ContainsKey(iTID.ToString()) ? 1.0 : throw new Exception(string.Format(AOLLocalization.Properties.Resources.NotFound, "[" + iTID + "]")), out _);
                if (s != "") lstErr.Add(x.m_CalculatedTag + ": " + x.m_Formula + ": " + s);
            }
            return lstErr.Count == 0 ? "" : string.Join("\r\n", lstErr) + "\r\nRoutine=FormulaUtils.CheckAOLExcel";
        }

        public static string Evaluate(string sFormula, Func<int, double> getTagValue, out double dResult)
        {
            dResult = 0;
            try
            {
                int iPos = 0;
                // Only spaces are removed, so "[12] + 3" parses like "[12]+3".
                string s = (sFormula ?? "").Replace(" ", "");
                dResult = ParseSum(s, ref iPos, getTagValue);
                // Text left after a complete expression is an error: "2)3" stops at ")" and
                // reports ")3".
                if (iPos != s.Length) return string.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, s.Substring(iPos));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        static double ParseSum(string s, ref int i, Func<int, double> f)
        {
            double d = ParseProduct(s, ref i, f);
            // Left-associative: "8-3-2" is (8-3)-2 = 3.
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
                d = s[i++] == '+' ? d + ParseProduct(s, ref i, f) : d - ParseProduct(s, ref i, f);
            return d;
        }

        static double ParseProduct(string s, ref int i, Func<int, double> f)
        {
            double d = ParsePower(s, ref i, f);
            while (i < s.Length && (s[i] == '*' || s[i] == '/'))
                d = s[i++] == '*' ? d * ParsePower(s, ref i, f) : d / ParsePower(s, ref i, f);
            return d;
        }

        static double ParsePower(string s, ref int i, Func<int, double> f)
        {
            double d = ParseUnary(s, ref i, f);
            // Right-associative through recursion: 2^3^2 is 2^9 = 512. Because the sign is parsed
            // below the power, "-2^2" gives (-2)^2 = 4.
            if (i < s.Length && s[i] == '^') { i++; d = Math.Pow(d, ParsePower(s, ref i, f)); }
            return d;
        }

        static double ParseUnary(string s, ref int i, Func<int, double> f)
        {
            // Repeated signs are allowed: "--3" gives 3.
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) return s[i++] == '-' ? -ParseUnary(s, ref i, f) : ParseUnary(s, ref i, f);
            if (i < s.Length && s[i] == '(')
            {
                i++;
                double d = ParseSum(s, ref i, f);
                if (i >= s.Length || s[i] != ')') throw new Exception(string.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, "("));
                i++;
                return d;
            }
            if (i < s.Length && s[i] == '[')
            {
                int j = s.IndexOf(']', i);
                // The text between the brackets must parse as an int, so "[abc]" or a missing "]"
                // is an error.
                if (j < 0 || !int.TryParse(s.Substring(i + 1, j - i - 1), out int iTID)) throw new Exception(string.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, "["));
                i = j + 1;
                return f(iTID);
            }
            // Accepts forms such as "12", "12.", ".5" and "1.5e-3", with no sign (signs are
            // handled above). An empty formula fails here because nothing matches.
            Match m = Regex.Match(s.Substring(i), @"^(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
            if (!m.Success) throw new Exception(string.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, s.Substring(i)));
            i += m.Length;
            // Parsed in the invariant culture, so "." is the decimal separator.
            return double.Parse(m.Value, CultureInfo.InvariantCulture);
        }
    }
}
