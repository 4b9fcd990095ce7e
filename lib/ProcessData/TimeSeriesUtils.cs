/*
 * Splits a tag's normalized series into straight-line pieces by growing each segment greedily with
 * a running least-squares fit. FilterNoiseForATag drives the scan. Add keeps the count and sums of
 * x, y, x², xy and y² for the current segment and can remove a point again. Fit turns those sums
 * into the line and its mean squared residual. The per-point outputs are filled in arrays and
 * copied to the ref lists only after the whole pass succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AOLUtils
{
    public static class TimeSeriesUtils
    {
        // Normalizes a tag's raw values (DataUtils.NormalizedTagValue) and cuts them into straight segments: a segment
        // grows while its least-squares line fits with a mean squared residual within fTolerance2 and every point
        // within fTolerance. Per point: the segment's slope K (per minute) and value B at its start,
        // the state (1 first point of a segment, 0 inside, -1 bad quality) and the characteristic: 'S' steady
        // (the segment changes by no more than fTolerance), 'I' increasing, 'D' decreasing, 'B' bad.
        public static string FilterNoiseForATag(string sTagName, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance,
            bool bParallelActive, float fTolerance2, float fTolerance, List<TagRawDataPoint> lstRaw,
            ref List<float> lstNormalized, ref List<DateTime> lstTimeStamp, ref List<short> lstTagTimeState, ref List<float> lstK, ref List<float> lstB,
            ref List<char> lstCharacteristic)
        {
            string sRet;
            try
            {
                sRet = DataUtils.NormalizedTagValue(lstRaw.Select(p => (float)p.TheValue).ToList(), bParallelActive, fNormalizationThreshold,
                    fAbsoluteTolerance, fRelativeTolerance, out lstNormalized);
                // A normalization error skips the segmentation and leaves the other output lists
                // untouched.
                if (sRet != "") goto ExitRoutine;
                int n = lstRaw.Count;
                lstTimeStamp = lstRaw.Select(p => p.TimeStamp).ToList();
                short[] arrState = new short[n];
                float[] arrK = new float[n], arrB = new float[n];
                char[] arrC = new char[n];
                int s = 0;
                while (s < n)
                {
                    // A bad point forms its own record with state -1, K 0 and B its normalized
                    // value, so bad points always split segments.
                    if (lstRaw[s].Qual == "B")
                    {
                        arrState[s] = -1; arrB[s] = lstNormalized[s]; arrC[s] = 'B';
                        s++;
                        continue;
                    }
                    double c = 0, sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0;
                    int e = s;
                    // x is measured in minutes from the segment's first point, which makes B the
                    // line's value at the segment start.
                    Add(0, lstNormalized[s], 1, ref c, ref sx, ref sy, ref sxx, ref sxy, ref syy);
                    while (e + 1 < n && lstRaw[e + 1].Qual != "B")
                    {
                        double x = (lstTimeStamp[e + 1] - lstTimeStamp[s]).TotalMinutes, y = lstNormalized[e + 1];
                        Fit(c, sx, sy, sxx, sxy, syy, out double a0, out double b0, out _);
                        // Once the line rests on at least two points, a new point farther than
                        // fTolerance from its prediction ends the segment without refitting. With
                        // one point, Fit gives slope 0 through that point.
                        if (c >= 2 && Math.Abs(y - a0 - b0 * x) > fTolerance) break;
                        Add(x, y, 1, ref c, ref sx, ref sy, ref sxx, ref sxy, ref syy);
                        Fit(c, sx, sy, sxx, sxy, syy, out double a1, out double b1, out double dMse);
                        bool bFits = dMse <= fTolerance2;
                        // After refitting, the segment is kept only if the MSE stays within
                        // fTolerance2 and every point from s to the new one stays within
                        // fTolerance of the new line.
                        for (int i = s; bFits && i <= e + 1; i++)
                            bFits = Math.Abs(lstNormalized[i] - a1 - b1 * (lstTimeStamp[i] - lstTimeStamp[s]).TotalMinutes) <= fTolerance;
                        if (!bFits)
                        {
                            // Subtracting the point restores the sums exactly, so the Fit below
                            // describes points s..e only.
                            Add(x, y, -1, ref c, ref sx, ref sy, ref sxx, ref sxy, ref syy);
                            break;
                        }
                        e++;
                    }
                    Fit(c, sx, sy, sxx, sxy, syy, out double a, out double b, out _);
                    double dSpan = (lstTimeStamp[e] - lstTimeStamp[s]).TotalMinutes;
                    // Example: a slope of 0.02 per minute over 30 minutes changes the value by
                    // 0.6, which gives 'I' when fTolerance is 0.5. A one-point segment has span 0
                    // and gives 'S'.
                    char ch = Math.Abs(b * dSpan) <= fTolerance ? 'S' : b > 0 ? 'I' : 'D';
                    for (int i = s; i <= e; i++)
                    {
                        arrState[i] = (short)(i == s ? 1 : 0); arrK[i] = (float)b; arrB[i] = (float)a; arrC[i] = ch;
                    }
                    s = e + 1;
                }
                lstTagTimeState = arrState.ToList();
                lstK = arrK.ToList();
                lstB = arrB.ToList();
                lstCharacteristic = arrC.ToList();
            }
            catch (Exception ex)
            {
                // The tag name leads the message so a failure in a batch of tags can be traced.
                sRet = sTagName + ": " + ex.Message + "\r\n" + ex.StackTrace;
            }
        ExitRoutine:
            if (sRet != "") sRet += "\r\nRoutine=TimeSeriesUtils.FilterNoiseForATag";
            return sRet;
        }

        static void Add(double x, double y, int iSign, ref double c, ref double sx, ref double sy, ref double sxx, ref double sxy, ref double syy)
        {
            // With iSign = -1 the same point is taken back out of every sum.
            c += iSign; sx += iSign * x; sy += iSign * y; sxx += iSign * x * x; sxy += iSign * x * y; syy += iSign * y * y;
        }

        // least-squares line y = a + b x of the summed points and its mean squared residual
        static void Fit(double c, double sx, double sy, double sxx, double sxy, double syy, out double a, out double b, out double dMse)
        {
            // The sums are centred: vxx = Σ(x−mx)², vxy = Σ(x−mx)(y−my), vyy = Σ(y−my)².
            double mx = sx / c, my = sy / c, vxx = sxx - c * mx * mx, vxy = sxy - c * mx * my, vyy = syy - c * my * my;
            // When vxx is near zero (one point, or equal time stamps), the slope is 0 and the line
            // runs flat through the mean.
            b = vxx > 1e-12 ? vxy / vxx : 0;
            a = my - b * mx;
            // The residual sum of squares is vyy − b·vxy. For (0,0), (1,1), (2,2): vxx = vxy = vyy
            // = 2, b = 1, a = 0 and MSE = 0. Max guards against rounding below zero.
            dMse = Math.Max(0, vyy - b * vxy) / c;
        }
    }
}
