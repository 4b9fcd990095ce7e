using System;
using System.Collections.Generic;
using System.Linq;

namespace AOLUtils
{
    // The conditioned value of a tag in a data-conditioning run with its trend (one value a minute, ring buffer of
    // AppContentBase.m_NumDataPoints), the average over its average period and the steady-state test over its
    // SS time span.
    public class TagCVTB
    {
        public int TID, Section;
        public string Name = "", ValueString = "", SSOutTID = "0", AvgOutTID = "0";
        public short TagType, SSType, SSMethod, BadFlagFrozenVal;
        public int AveragePeriod, SSTimeSpan;
        public bool TrendOn, OnPlot;
        public double SSTol, SSTrendTol, LightFilter, HeavyFilter;
        public double Value, Average, SSDev, SsdIndicator = 1;
        public short ValQual = QualUtils.QualBad, AvgQual = QualUtils.QualBad;
        public string SSDQual = "B";
        public double m_dLight = double.NaN, m_dHeavy = double.NaN;
        double[] m_arrValue;
        short[] m_arrQual;

        public void SetParams(TagInSsd x)
        {
            TID = x.TID; Name = x.Name; TagType = x.TagType; Section = x.Section;
            SSOutTID = x.SSOutTID.ToString(); AvgOutTID = x.AvgOutTID.ToString();
            SSType = x.SSType; SSMethod = x.SSMethod; BadFlagFrozenVal = x.BadFlagFrozenVal;
            AveragePeriod = x.AveragePeriod; SSTimeSpan = x.SSTimeSpan; TrendOn = x.TrendOn;
            SSTol = x.SSTol; SSTrendTol = x.SSTrendTol; LightFilter = x.LightFilter; HeavyFilter = x.HeavyFilter;
        }

        // puts the current value and quality in the trend at iTrendID and moves the light and heavy filters on
        public void SetTrendQual(int iTrendID)
        {
            if (m_arrValue == null)
            {
                m_arrValue = new double[AppContentBase.m_NumDataPoints];
                m_arrQual = Enumerable.Repeat(QualUtils.QualBad, AppContentBase.m_NumDataPoints).ToArray();
            }
            m_arrValue[iTrendID] = Value;
            m_arrQual[iTrendID] = ValQual;
            if (!QualUtils.IsUsable(ValQual)) return;
            m_dLight = double.IsNaN(m_dLight) ? Value : m_dLight + Math.Clamp(LightFilter, 0, 1) * (Value - m_dLight);
            m_dHeavy = double.IsNaN(m_dHeavy) ? Value : m_dHeavy + Math.Clamp(HeavyFilter, 0, 1) * (Value - m_dHeavy);
        }

        // the last n trend values (newest last) with their qualities
        List<(double v, short q)> Window(int n)
        {
            var lst = new List<(double, short)>();
            if (m_arrValue == null || AppContentBase.m_CurrentTrendID < 0) return lst;
            n = Math.Min(n, AppContentBase.m_CurrentTrendCount);
            for (int k = n - 1; k >= 0; k--)
            {
                int i = (AppContentBase.m_CurrentTrendID - k + m_arrValue.Length) % m_arrValue.Length;
                lst.Add((m_arrValue[i], m_arrQual[i]));
            }
            return lst;
        }

        // average of the usable values over the average period; bad when more values than SSMaxBadValues are bad
        public void CalcAvg()
        {
            if (AppContentBase.m_SameAvgPeriodAndNoSSD)
            {
                Average = Value;
                AvgQual = ValQual;
                return;
            }
            var lst = Window(AveragePeriod);
            var lstGood = lst.Where(p => QualUtils.IsUsable(p.q)).ToList();
            int nBad = lst.Count - lstGood.Count;
            Average = lstGood.Count > 0 ? lstGood.Average(p => p.v) : Value;
            AvgQual = lstGood.Count == 0 || nBad > AppContentBase.m_SSMaxBadValues ? QualUtils.QualBad
                : lst.Any(p => p.q == QualUtils.QualSuspect) ? QualUtils.QualSuspect : QualUtils.QualGood;
        }

        // Steady-state test over the SS time span. SSMethod 0: standard deviation of the values; 1: standard deviation
        // about the least-squares line; 2: difference of the light and heavy filters. At steady state when the deviation
        // is within SSTol (and, for the ramp test, the drift over the span within SSTrendTol). Bad when data are
        // missing, more than SSMaxBadValues are bad, or the value is frozen for SSFlatLineCount points.
        // Tags not at steady state count in m_NBadOpt (SSType 0, 1) and m_NBadRpt (SSType 0, 2).
        // Datasets averaged in Excel (m_SameAvgPeriodAndNoSSD) have no steady-state test: they count as steady.
        public void CalcSSDev()
        {
            if (AppContentBase.m_SameAvgPeriodAndNoSSD)
            {
                SSDev = 0; SsdIndicator = 1; SSDQual = "G";
                return;
            }
            var lst = Window(SSTimeSpan);
            var lstGood = lst.Where(p => QualUtils.IsUsable(p.q)).Select(p => p.v).ToList();
            int n = lstGood.Count;
            bool bBad = n < 2 || lst.Count - n > AppContentBase.m_SSMaxBadValues;
            int nFlat = AppContentBase.m_SSFlatLineCount;
            if (!bBad && BadFlagFrozenVal != 0 && nFlat > 1 && n >= nFlat && lstGood.Skip(n - nFlat).Distinct().Count() == 1) bBad = true;
            double dMean = n > 0 ? lstGood.Average() : 0;
            double dSlope = 0, dResidualDev = 0;
            if (n >= 2)
            {
                double xm = (n - 1) / 2.0, sxx = 0, sxy = 0;
                for (int i = 0; i < n; i++) { sxx += (i - xm) * (i - xm); sxy += (i - xm) * (lstGood[i] - dMean); }
                dSlope = sxy / sxx;
                dResidualDev = Math.Sqrt(Enumerable.Range(0, n).Sum(i => Math.Pow(lstGood[i] - dMean - dSlope * (i - xm), 2)) / n);
            }
            double dStdDev = n > 0 ? Math.Sqrt(lstGood.Sum(v => (v - dMean) * (v - dMean)) / n) : 0;
            SSDev = SSMethod == 1 ? dResidualDev : SSMethod == 2 && !double.IsNaN(m_dLight) ? Math.Abs(m_dLight - m_dHeavy) : dStdDev;
            bool bSS = !bBad && SSDev <= SSTol;
            bool bRampSS = !bBad && dResidualDev <= SSTol && Math.Abs(dSlope * (n - 1)) <= SSTrendTol;
            SsdIndicator = bSS ? 1 : 0;
            SSDQual = bBad ? "B" : bSS ? "G" : "S";
            if (!bSS && SSType != 2) AppContentBase.m_NBadOpt++;
            if (!bRampSS && SSType != 1) AppContentBase.m_NBadRpt++;
            if (SSTol > 0 && SSDev / SSTol > AppContentBase.m_MaximumVariation) AppContentBase.m_MaximumVariation = SSDev / SSTol;
            if (SSDev > AppContentBase.m_MaximumDeviation) AppContentBase.m_MaximumDeviation = SSDev;
        }

        // a line of a conditioned dataset file (ConditionedByTimeStamps); field 0 the tag name, field 4 the value
        public static string ConditionedDataHeading()
        {
            return "TagName;TID;TagType;Quality;Value;ValueString;AvgQuality;Average;SSDQuality;SSDev;OnPlot";
        }

        public string ToConditionedDataLine(out string sLine)
        {
            sLine = string.Join(AOLConstants.StringSemicolon, Name, TID.ToString(), TagType.ToString(), QualUtils.QualInt2C(ValQual),
                Value.ToString("R", AOLConstants.Culture_enUS), (ValueString ?? "").Replace(";", ","), QualUtils.QualInt2C(AvgQual),
                Average.ToString("R", AOLConstants.Culture_enUS), SSDQual, SSDev.ToString("R", AOLConstants.Culture_enUS), OnPlot ? "Y" : "N");
            return "";
        }
    }
}
