/*
 * Turns the cached PatternMatchs rows into per-tag lists of (start, end) times for a
 * data-conditioning run; the map is built anew on each call.
 */
using System;
using System.Collections.Generic;

namespace AOLUtils
{
    public class PatternMatchsGroup : AOLRecordGroup<PatternMatch>
    {
        public PatternMatchsGroup() : base("PatternMatchs", "AutoID") { }

        // TID -> the (start, end) times of its pattern matches
        public string CollectInfoForDCRun(out Dictionary<int, List<Tuple<DateTime, DateTime>>> dicTIDValuesDateTimes)
        {
            dicTIDValuesDateTimes = new Dictionary<int, List<Tuple<DateTime, DateTime>>>();
            foreach (PatternMatch x in m_dic.Values)
            {
                if (!dicTIDValuesDateTimes.TryGetValue(x.TID, out var lst)) dicTIDValuesDateTimes.Add(x.TID, lst = new List<Tuple<DateTime, DateTime>>());
                // Unlike the bad-slice grouping, repeated intervals are kept here, in row order.
                lst.Add(Tuple.Create(x.StartTime.GetDateTimeValue(), x.EndTime.GetDateTimeValue()));
            }
            return "";
        }
    }
}
