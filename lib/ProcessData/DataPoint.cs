using System.Collections.Generic;

namespace AOLUtils
{
    // A conditioned dataset as a point: its normalized tag values, its neighbours (key -> squared distance)
    // within the disk, and the results of outlier detection and smart sampling.
    public class DataPoint
    {
        public int CaseID;
        public List<float> m_lstValue = new List<float>();
        public Dictionary<int, float> m_dicFKeyDistance = new Dictionary<int, float>();
        public DataPointTypeEnum m_DataPointType = DataPointTypeEnum.Unclassified;
        public bool ExcludedForSSampling;
    }
}
