using System.Collections.Generic;
using System.Linq;

namespace AOLUtils
{
    // The data points of a data-conditioning run (one per conditioned dataset) over the tags m_lstName.
    public class AOLDataSet
    {
        public List<string> m_lstName = new List<string>();
        public Dictionary<int, DataPoint> m_dicKeyDataPoint = new Dictionary<int, DataPoint>();
        public List<int> m_lstPIDX = new List<int>();

        // the point keys in ascending order
        public string SetPIDXList()
        {
            m_lstPIDX = m_dicKeyDataPoint.Keys.OrderBy(k => k).ToList();
            return "";
        }

        // squared-distance limit of the disk of radius fEpsilon (per tag, in normalized units)
        public float DiskLimit(float fEpsilon)
        {
            return fEpsilon * fEpsilon * m_lstName.Count;
        }
    }
}
