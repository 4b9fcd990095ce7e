using System;
using System.Linq;

namespace AOLUtils
{
    public static class ODUtils
    {
        // Density-based outlier detection: a point with at least iNPointsInDisk points (itself included) within the
        // disk of radius fEpsilon is a core point; a point within the disk of a core point is a border point; the rest
        // are outliers. The neighbours are those SetPointsInDisc found (squared distances).
        public static string DetectOutlier(AOLDataSet xAOLDataSet, float fEpsilon, int iNPointsInDisk)
        {
            try
            {
                float fLimit = xAOLDataSet.DiskLimit(fEpsilon);
                var dicNeighbours = xAOLDataSet.m_dicKeyDataPoint.ToDictionary(p => p.Key,
                    p => p.Value.m_dicFKeyDistance.Where(d => d.Key != p.Key && d.Value <= fLimit).Select(d => d.Key).ToList());
                foreach (var p in xAOLDataSet.m_dicKeyDataPoint)
                    p.Value.m_DataPointType = dicNeighbours[p.Key].Count + 1 >= iNPointsInDisk ? DataPointTypeEnum.Core : DataPointTypeEnum.Unclassified;
                foreach (var p in xAOLDataSet.m_dicKeyDataPoint)
                {
                    if (p.Value.m_DataPointType == DataPointTypeEnum.Core) continue;
                    bool bNearCore = dicNeighbours[p.Key].Any(k => xAOLDataSet.m_dicKeyDataPoint.TryGetValue(k, out DataPoint x) && x.m_DataPointType == DataPointTypeEnum.Core);
                    p.Value.m_DataPointType = bNearCore ? DataPointTypeEnum.Border : DataPointTypeEnum.Outlier;
                }
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=ODUtils.DetectOutlier";
            }
            return "";
        }
    }
}
