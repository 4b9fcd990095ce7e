/*
 * Call order: ToFormattedPattern trims a reference window and yields its run pattern,
 * PatternSearch scores every matching window of one tag, and SetMatchStartEndTime joins the
 * per-tag results into matches common to all tags. Inputs are parallel per-point lists: a
 * characteristic char ('B' marks bad data), time stamp, normalized value, segment state, and the
 * slope and intercept of the point's segment line. Each routine returns "" or error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AOLUtils;

namespace AOLBDUtils
{
    // Pattern search over the segmented time series of TimeSeriesUtils.FilterNoiseForATag: a pattern is the run
    // sequence of characteristics ('S', 'I', 'D') of a reference window; a match is a window with the same run
    // sequence whose horizontal scale, vertical scale, qualitative shape (share of each run) and quantitative shape
    // (the linearized curve, scaled to 0..1) are similar enough to the reference.
    public static class PSearchUtils
    {
        // the reference window's runs as a pattern, without its leading and trailing bad points
        public static string ToFormattedPattern(string sCharacteristic, ref int iPatternStartIndex, ref int iPatternEndIndex, ref string sPattern)
        {
            // Bad points at both ends are dropped: "BBSSIIB" gives start 2 and end 5, and an
            // all-'B' window is an error.
            iPatternStartIndex = 0;
            while (iPatternStartIndex < sCharacteristic.Length && sCharacteristic[iPatternStartIndex] == 'B') iPatternStartIndex++;
            iPatternEndIndex = sCharacteristic.Length - 1;
            while (iPatternEndIndex >= iPatternStartIndex && sCharacteristic[iPatternEndIndex] == 'B') iPatternEndIndex--;
            if (iPatternEndIndex < iPatternStartIndex) return "The pattern holds no good data.\r\nRoutine=PSearchUtils.ToFormattedPattern";
            // One char per run: "SSIID" becomes the pattern "SID".
            sPattern = new string(Runs(sCharacteristic, iPatternStartIndex, iPatternEndIndex).Select(r => r.c).ToArray());
            return "";
        }

        static List<(char c, int s, int e)> Runs(string sChar, int iFrom, int iTo)
        {
            // Merges consecutive equal chars into (char, first index, last index): "SSIS" gives
            // (S,0,1), (I,2,2), (S,3,3).
            var lst = new List<(char, int, int)>();
            for (int i = iFrom; i <= iTo; i++)
                if (lst.Count == 0 || lst[lst.Count - 1].Item1 != sChar[i]) lst.Add((sChar[i], i, i));
                else lst[lst.Count - 1] = (sChar[i], lst[lst.Count - 1].Item2, i);
            return lst;
        }

        public static string PatternSearch(string sCharacteristic, List<DateTime> lstTimeStamp, List<float> lstNormalized, List<short> lstTagTimeState,
            List<float> lstK, List<float> lstB, string sPattern, int iPatternStartIndex, int iPatternEndIndex,
            float fPatternPaddingFlexibility, float fMaximumTimeRange, float fWeightHorizontalScale, float fWeightVerticalScale,
            float fWeightShapeQualitative, float fWeightShapeQuantitative, float fMinHorizontalScaleSimilarity, float fMinVerticalScaleSimilarity,
            float fMinQualitativeSimilarity, float fMinQuantitativeSimilarity, float fMinOverall, ref List<PSResult> lstPSResult)
        {
            lstPSResult = new List<PSResult>();
            try
            {
                int n = sCharacteristic.Length;
                // linearized value of each point from its segment's line
                double[] arrY = new double[n];
                int iSegStart = 0;
                for (int i = 0; i < n; i++)
                {
                    // A nonzero state starts a new segment line; a negative state (bad point)
                    // keeps its normalized value. Other points take intercept + slope x minutes
                    // since their segment's start.
                    if (lstTagTimeState[i] != 0) iSegStart = i;
                    arrY[i] = lstTagTimeState[i] < 0 ? lstNormalized[i] : lstB[i] + lstK[i] * (lstTimeStamp[i] - lstTimeStamp[iSegStart]).TotalMinutes;
                }
                var lstRef = Runs(sCharacteristic, iPatternStartIndex, iPatternEndIndex);
                var lstAll = Runs(sCharacteristic, 0, n - 1);
                int m = sPattern.Length;
                double dTp = Minutes(lstTimeStamp, iPatternStartIndex, iPatternEndIndex);
                double[] arrRefShare = lstRef.Select(r => Share(lstTimeStamp, r.s, r.e, iPatternStartIndex, iPatternEndIndex)).ToArray();
                double[] arrRefCurve = Curve(arrY, lstTimeStamp, iPatternStartIndex, iPatternEndIndex, out double dRp);
                float fWSum = fWeightHorizontalScale + fWeightVerticalScale + fWeightShapeQualitative + fWeightShapeQuantitative;
                // Each group of m consecutive runs whose chars spell the pattern is a candidate; j
                // moves one run at a time, so candidates can overlap.
                for (int j = 0; j + m <= lstAll.Count; j++)
                {
                    if (new string(lstAll.Skip(j).Take(m).Select(r => r.c).ToArray()) != sPattern) continue;
                    int iFirstLen = lstRef[0].e - lstRef[0].s + 1, iLastLen = lstRef[m - 1].e - lstRef[m - 1].s + 1;
                    // The first and last runs are cut to at most (1+flexibility) times the
                    // reference's run length in points, keeping the part next to the inner runs.
                    // Example: a reference first run of 4 points with flexibility 0.5 allows 6, so
                    // a run spanning 10..20 starts at max(10, 21-6) = 15.
                    int iStart = Math.Max(lstAll[j].s, lstAll[j].e + 1 - (int)Math.Ceiling(iFirstLen * (1 + fPatternPaddingFlexibility)));
                    int iEnd = Math.Min(lstAll[j + m - 1].e, lstAll[j + m - 1].s - 1 + (int)Math.Ceiling(iLastLen * (1 + fPatternPaddingFlexibility)));
                    // For a one-run pattern both ends come from that run; the end is limited to
                    // the same length counted from iStart (above: min(20, 14+6) = 20).
                    if (m == 1) iEnd = Math.Min(lstAll[j].e, iStart - 1 + (int)Math.Ceiling(iFirstLen * (1 + fPatternPaddingFlexibility)));
                    double dTc = Minutes(lstTimeStamp, iStart, iEnd);
                    // Windows longer than fMaximumTimeRange hours are skipped; a value of 0 or
                    // less turns this off.
                    if (fMaximumTimeRange > 0 && dTc > fMaximumTimeRange * 60) continue;
                    double[] arrCurve = Curve(arrY, lstTimeStamp, iStart, iEnd, out double dRc);
                    float fH = Ratio(dTc, dTp), fV = Ratio(dRc, dRp);
                    var lstRuns = Runs(sCharacteristic, iStart, iEnd);
                    // Qualitative similarity is 1 minus half the summed difference of run shares:
                    // reference shares 0.5/0.5 against 0.7/0.3 give 1-0.5x0.4 = 0.8. It is 0 if
                    // the cut window no longer has m runs.
                    float fQl = lstRuns.Count != m ? 0 : (float)(1 - 0.5 * Enumerable.Range(0, m).Sum(k => Math.Abs(Share(lstTimeStamp, lstRuns[k].s, lstRuns[k].e, iStart, iEnd) - arrRefShare[k])));
                    // Quantitative similarity is 1 minus the RMS difference of the two 32-sample
                    // 0..1 curves, floored at 0.
                    float fQn = (float)Math.Max(0, 1 - Math.Sqrt(arrCurve.Zip(arrRefCurve, (a, b) => (a - b) * (a - b)).Average()));
                    // A weighted mean of the four similarities, or their plain mean when the
                    // weights sum to 0 or less.
                    float fO = fWSum > 0 ? (fWeightHorizontalScale * fH + fWeightVerticalScale * fV + fWeightShapeQualitative * fQl + fWeightShapeQuantitative * fQn) / fWSum
                        : (fH + fV + fQl + fQn) / 4;
                    // The match must reach every minimum, not only the overall one.
                    if (fH < fMinHorizontalScaleSimilarity || fV < fMinVerticalScaleSimilarity || fQl < fMinQualitativeSimilarity
                        || fQn < fMinQuantitativeSimilarity || fO < fMinOverall) continue;
                    lstPSResult.Add(new PSResult
                    {
                        StartIndex = iStart, EndIndex = iEnd, StartTime = lstTimeStamp[iStart], EndTime = lstTimeStamp[iEnd],
                        HorizontalScaleSimilarity = fH, VerticalScaleSimilarity = fV, QualitativeSimilarity = fQl, QuantitativeSimilarity = fQn, OverallSimilarity = fO
                    });
                }
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=PSearchUtils.PatternSearch";
            }
            return "";
        }

        static double Minutes(List<DateTime> lstT, int i, int j) => (lstT[j] - lstT[i]).TotalMinutes;

        /// <summary>
        /// The smaller value over the larger: 30 and 45 minutes give 0.667. When both are about
        /// zero the result is 1.
        /// </summary>
        static float Ratio(double a, double b) => Math.Max(a, b) <= 1e-9 ? 1f : (float)(Math.Min(a, b) / Math.Max(a, b));

        // the share of the window's time that the run [s, e] takes (each point stands for the time to the next one)
        static double Share(List<DateTime> lstT, int s, int e, int iFrom, int iTo)
        {
            double dTotal = Minutes(lstT, iFrom, iTo);
            // Each point counts until the next one, capped at the window end: for points at
            // 0,1,2,3 min the run [2,3] gets 1/3. A window with zero time uses point counts
            // instead.
            return dTotal <= 0 ? (e - s + 1.0) / (iTo - iFrom + 1) : Minutes(lstT, s, Math.Min(e + 1, iTo)) / dTotal;
        }

        // the curve over the window resampled at 32 equal time steps and scaled to 0..1; dRange its range
        static double[] Curve(double[] arrY, List<DateTime> lstT, int iFrom, int iTo, out double dRange)
        {
            const int N = 32;
            double[] arr = new double[N];
            double dSpan = Minutes(lstT, iFrom, iTo);
            int k = iFrom;
            for (int i = 0; i < N; i++)
            {
                double x = dSpan * i / (N - 1);
                while (k < iTo && Minutes(lstT, iFrom, k + 1) < x) k++;
                double x0 = Minutes(lstT, iFrom, k), x1 = k < iTo ? Minutes(lstT, iFrom, k + 1) : x0;
                arr[i] = x1 > x0 ? arrY[k] + (arrY[k + 1] - arrY[k]) * (x - x0) / (x1 - x0) : arrY[k];
            }
            double dMin = arr.Min();
            dRange = arr.Max() - dMin;
            double r = dRange;
            // dRange is returned unscaled for the vertical-scale ratio; a flat curve (range at
            // most 1e-9) becomes all zeros.
            return arr.Select(v => r > 1e-9 ? (v - dMin) / r : 0).ToArray();
        }

        // Matches of all tags at the same time: each match of the first tag that every other tag matches with an
        // overlap and without bad points becomes one match of all tags, spanning the union of their times.
        public static string SetMatchStartEndTime(ref List<List<PSResult>> lstPSResult, List<List<short>> lstTagTimeState, List<List<DateTime>> lstTimeStamp)
        {
            try
            {
                for (int i = 0; i < lstPSResult.Count; i++)
                {
                    List<short> lstS = lstTagTimeState[i];
                    // Each inner list belongs to one tag, parallel to lstTagTimeState and
                    // lstTimeStamp. Matches that contain a bad point (state < 0) are dropped, and
                    // their times are taken again from their indices.
                    lstPSResult[i] = lstPSResult[i].Where(r => !Enumerable.Range(r.StartIndex, r.EndIndex - r.StartIndex + 1).Any(k => lstS[k] < 0)).ToList();
                    foreach (PSResult r in lstPSResult[i])
                    {
                        r.StartTime = lstTimeStamp[i][r.StartIndex];
                        r.EndTime = lstTimeStamp[i][r.EndIndex];
                    }
                }
                // Only matches that join a full group across all tags reach the output lists.
                var lstAligned = lstPSResult.Select(_ => new List<PSResult>()).ToList();
                if (lstPSResult.Count > 0)
                    foreach (PSResult r0 in lstPSResult[0])
                    {
                        var lstGroup = new List<PSResult> { r0 };
                        // For each later tag, the match with the longest overlap with the first
                        // tag's match r0 is picked; the loop stops at the first tag with no
                        // overlapping match. A tag's match can join more than one group.
                        for (int i = 1; i < lstPSResult.Count && lstGroup.Count == i; i++)
                        {
                            // Touching ends count as overlap (zero ticks).
                            PSResult best = lstPSResult[i].Where(r => r.StartTime <= r0.EndTime && r.EndTime >= r0.StartTime)
                                .OrderByDescending(r => (Min(r.EndTime, r0.EndTime) - Max(r.StartTime, r0.StartTime)).Ticks).FirstOrDefault();
                            if (best != null) lstGroup.Add(best);
                        }
                        if (lstGroup.Count != lstPSResult.Count) continue;
                        // Every tag gets the union of the group's times and keeps its own indices:
                        // 9:00–9:30 and 9:10–9:45 both become 9:00–9:45.
                        DateTime dtStart = lstGroup.Min(r => r.StartTime), dtEnd = lstGroup.Max(r => r.EndTime);
                        for (int i = 0; i < lstGroup.Count; i++)
                        {
                            PSResult r = lstGroup[i];
                            lstAligned[i].Add(new PSResult
                            {
                                StartIndex = r.StartIndex, EndIndex = r.EndIndex, StartTime = dtStart, EndTime = dtEnd,
                                HorizontalScaleSimilarity = r.HorizontalScaleSimilarity, VerticalScaleSimilarity = r.VerticalScaleSimilarity,
                                QualitativeSimilarity = r.QualitativeSimilarity, QuantitativeSimilarity = r.QuantitativeSimilarity, OverallSimilarity = r.OverallSimilarity
                            });
                        }
                    }
                lstPSResult = lstAligned;
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=PSearchUtils.SetMatchStartEndTime";
            }
            return "";
        }

        static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
        static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    }
}
