using System;
using System.Collections.Generic;
using System.Linq;

namespace AOLUtils
{
    public static class SSamplingUtils
    {
        // Smart sampling: keep representative points and exclude the points they stand for. A kept point excludes the
        // points within its disk of radius fEpsilon; points are taken densest first (bDensestFirst) or in time order,
        // at most iMaxNPoints are kept (the rest are excluded), at most iMaxIterations points are examined.
        public static string SmartSampling(AOLDataSet xAOLDataSet, bool bDensestFirst, int iMaxNPoints, float fEpsilon, int iMaxIterations)
        {
            try
            {
                float fLimit = xAOLDataSet.DiskLimit(fEpsilon);
                if (xAOLDataSet.m_lstPIDX.Count != xAOLDataSet.m_dicKeyDataPoint.Count) xAOLDataSet.SetPIDXList();
                IEnumerable<int> order = xAOLDataSet.m_lstPIDX;
                if (bDensestFirst)
                    order = order.OrderByDescending(k => xAOLDataSet.m_dicKeyDataPoint[k].m_dicFKeyDistance.Count(d => d.Value <= fLimit)).ThenBy(k => k);
                HashSet<int> hsCovered = new HashSet<int>();
                int nKept = 0, nExamined = 0;
                foreach (int k in order.ToList())
                {
                    DataPoint x = xAOLDataSet.m_dicKeyDataPoint[k];
                    if (hsCovered.Contains(k)) continue;
                    if ((iMaxNPoints > 0 && nKept >= iMaxNPoints) || ++nExamined > iMaxIterations)
                    {
                        x.ExcludedForSSampling = true;
                        continue;
                    }
                    x.ExcludedForSSampling = false;
                    nKept++;
                    hsCovered.Add(k);
                    foreach (var d in x.m_dicFKeyDistance)
                        if (d.Value <= fLimit && hsCovered.Add(d.Key) && xAOLDataSet.m_dicKeyDataPoint.TryGetValue(d.Key, out DataPoint y))
                            y.ExcludedForSSampling = true;
                }
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=SSamplingUtils.SmartSampling";
            }
            return "";
        }
    }
}
