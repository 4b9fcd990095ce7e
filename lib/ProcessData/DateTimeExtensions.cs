/*
 * Aligns raw time stamps to minutes: RegularTimestamp moves a stamp up to a whole minute, and the
 * upper limit gives 1 ms past the start of its own minute. DateTime.MinValue maps to the default
 * DateTime.
 */
using System;

namespace AOLUtils
{
    // Raw-data time stamps regularized to the minute they close.
    public static class DateTimeExtensions
    {
        // 9:38:19.995 -> 9:39:00, 9:39:00 -> 9:39:00
        public static DateTime RegularTimestamp(this DateTime timestamp)
        {
            if (timestamp == DateTime.MinValue) return new DateTime();
            // Adding one minute less 1 ms and then dropping the seconds leaves a stamp already on
            // a whole minute unchanged: 9:39:00.000 becomes 9:39:59.999 and then 9:39.
            DateTime dt = timestamp.AddMinutes(1).AddMilliseconds(-1);
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
        }

        // 9:38:19.995 -> 9:38:00.001
        public static DateTime RegularedTimestampUpperLimit(this DateTime timestamp)
        {
            if (timestamp == DateTime.MinValue) return new DateTime();
            return new DateTime(timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, 0, 1);
        }
    }
}
