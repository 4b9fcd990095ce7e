/*
 * Scales a tag's values robustly around their median, so a few extreme values barely change the
 * scale; Median is the shared helper. Errors come back as text and success as "", and an empty or
 * null input gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AOLUtils
{
    public static class DataUtils
    {
        // Robust normalization of a tag's values: (x - median) / scale, the scale being 1.4826 x the median absolute
        // deviation or the interquartile range / 1.349 (the larger), at least the absolute tolerance, the relative tolerance x |median| and the normalization threshold.
        public static string NormalizedTagValue(List<float> lstValue, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance,
            float fRelativeTolerance, out List<float> lstNormalized)
        {
            lstNormalized = new List<float>();
            try
            {
                if (lstValue == null || lstValue.Count == 0) return "";
                double dMedian = Median(lstValue.Select(v => (double)v));
                double[] arrSorted = lstValue.Select(v => (double)v).OrderBy(v => v).ToArray();
                // The quartiles are read by truncated index, with no interpolation: for 5 sorted
                // values the indices are 3 and 1.
                double dIQR = arrSorted[(int)(0.75 * (arrSorted.Length - 1))] - arrSorted[(int)(0.25 * (arrSorted.Length - 1))];
                // Worked case 1,2,3,4,100: median 3, absolute deviations 2,1,0,1,97 with median 1
                // gives 1.4826; IQR 4-2=2 gives 2/1.349≈1.4826, so the scale is about 1.483 before
                // the floors below.
                double dScale = Math.Max(1.4826 * Median(lstValue.Select(v => Math.Abs(v - dMedian))), dIQR / 1.349);
                dScale = Math.Max(dScale, Math.Max(fAbsoluteTolerance, fRelativeTolerance * Math.Abs(dMedian)));
                dScale = Math.Max(dScale, fNormalizationThreshold);
                // With constant values and all floors at zero every candidate is 0, so the scale
                // falls back to 1 instead of dividing by zero.
                if (dScale <= 0) dScale = 1;
                float[] arr = new float[lstValue.Count];
                // Each index writes only its own slot, so the parallel path keeps the input order.
                if (bParallelActive)
                    Parallel.For(0, arr.Length, i => arr[i] = (float)((lstValue[i] - dMedian) / dScale));
                else
                    for (int i = 0; i < arr.Length; i++) arr[i] = (float)((lstValue[i] - dMedian) / dScale);
                lstNormalized.AddRange(arr);
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=DataUtils.NormalizedTagValue";
            }
            return "";
        }

        public static double Median(IEnumerable<double> values)
        {
            // Sorts a copy; an empty input gives 0, and an even count averages the two middle
            // values ({1,2,3,4} gives 2.5).
            double[] arr = values.OrderBy(v => v).ToArray();
            if (arr.Length == 0) return 0;
            int n = arr.Length / 2;
            return arr.Length % 2 == 1 ? arr[n] : (arr[n - 1] + arr[n]) / 2;
        }
    }
}
