using System;
using System.Globalization;

namespace AOLUtils
{
    // A formula tag of a data-conditioning run: m_CalculatedTag = m_Formula over the tags it names as [TID].
    public class FormulaTag
    {
        public int TID;
        public string m_Formula = "", m_CalculatedTag = "";

        // Computes the tag's value into its TagCVTB from the current values (bCurrentValues) or, for averaged tags,
        // their averages; the quality is the worst of the inputs; when the result is not a number it takes
        // sValueIfFailed with bad quality.
        public string CalcFormula(string sValueIfFailed, bool bCurrentValues)
        {
            if (!AppContentBase.m_dicTIDTagCVTB.TryGetValue(TID.ToString(), out TagCVTB xOut)) return "";
            short iQual = QualUtils.QualGood;
            string sRet = FormulaUtils.Evaluate(m_Formula, iTID =>
            {
                TagCVTB x = AppContentBase.m_dicTIDTagCVTB[iTID.ToString()];
                bool bAvg = !bCurrentValues && x.AveragePeriod > 0;
                short q = bAvg ? x.AvgQual : x.ValQual;
                if (q == QualUtils.QualBad || (q == QualUtils.QualSuspect && iQual == QualUtils.QualGood)) iQual = q;
                return bAvg ? x.Average : x.Value;
            }, out double dValue);
            if (sRet != "" || double.IsNaN(dValue) || double.IsInfinity(dValue))
            {
                dValue = double.TryParse(sValueIfFailed, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
                iQual = QualUtils.QualBad;
            }
            xOut.Value = dValue;
            xOut.ValQual = iQual;
            if (!bCurrentValues)
            {
                xOut.Average = dValue;
                xOut.AvgQual = iQual;
            }
            return sRet == "" ? "" : m_CalculatedTag + ": " + sRet + "\r\nRoutine=FormulaTag.CalcFormula";
        }
    }
}
