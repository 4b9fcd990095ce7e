/*
 * Keeps a count per regularised timestamp in a static dictionary and stores it in the RawData text
 * file as fixed-width lines of timestamp, tab and count. It also converts between timestamps,
 * record indexes and fractional file positions. AddTimeStamp and MinusTimeStamp change the counts
 * and first load the file through Read if the dictionary is empty. Save sorts the dictionary and
 * rewrites the whole file. The lookups use the dictionary when it is filled (for
 * timestamp-to-index only below 1000 entries) and otherwise seek in the file by record length.
 * Every public method returns an error string that is empty on success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

using AOLUtils;

namespace AOLConfigDLL
{
    public static class TimestampOnplotClass
    {
        #region Open File
        /// <summary>
        /// File offsets in this class assume every line is exactly this many bytes, so record n
        /// starts at n * 30. The "d8" count written by Save keeps the count field a fixed width.
        /// </summary>
        private const int SingleRecordLength = 30;
        /// <summary>
        /// Only the first 19 characters of a record are parsed as the timestamp. The rest of the 30
        /// bytes holds the separator, the count and the line end.
        /// </summary>
        private const int TimestampRecordLength = 19;

        // Open File
        static FileStream OpenTimestampsOnplotFile()
        {
            string strErr = "";
            try
            {
                // The same path under ProjectTopDir is built again in Save and Read, so all three
                // use one file.
                string strTimstampsOnplotFile = System.IO.Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TimeStampsOnplot.txt");
                if (System.IO.File.Exists(strTimstampsOnplotFile))
                {
                    // The caller owns the returned stream and must dispose it. Every caller here
                    // wraps it in a using block.
                    return new FileStream(strTimstampsOnplotFile, FileMode.Open);
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }

            // Null is returned both when the file does not exist and when opening throws, so
            // callers only check for null.
            return null;
        }
        #endregion

        #region Dictionary
        /// <summary>
        /// Maps each regularised timestamp to how many times it has been added. It is shared by
        /// every method here and replaced, not mutated, when it is reordered.
        /// </summary>
        static Dictionary<DateTime, int> m_DicTimeStampsOnplot = new Dictionary<DateTime, int>();
        /// <summary>
        /// Because OrderDicTimeStampsOnplot assigns a new dictionary to the field, a reference
        /// taken from this property earlier keeps pointing at the old, unsorted instance.
        /// </summary>
        public static Dictionary<DateTime, int> DicTimeStampsOnplot => m_DicTimeStampsOnplot;

        public static string OrderDicTimeStampsOnplot()
        {
            string strErr = "";
            try
            {
                // The dictionary is rebuilt by inserting keys in ascending order. The index
                // lookups and Save rely on enumerating it in that order after this call.
                m_DicTimeStampsOnplot = m_DicTimeStampsOnplot.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value);
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            // On failure the declaring type and method signature are added to the message and
            // stack trace. This is the error format every public method here returns.
            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
        #endregion

        #region Add or Minus Timestamps

        /// <summary>
        /// Tag of the most recent counted AddTimeStamp call, used with LastAddTime to ignore an
        /// immediate repeat.
        /// </summary>
        static string m_CurrentTagName = string.Empty;

        /// <summary>
        /// The setter is write-only. Setting it changes whether the next AddTimeStamp for the same
        /// time counts as a repeat.
        /// </summary>
        public static string CurrentTagName { set => m_CurrentTagName = value; }

        /// <summary>
        /// Regularised time of the last counted add. It is public, so outside code can also reset
        /// the repeat check.
        /// </summary>
        public static DateTime LastAddTime = new DateTime();

        /// <summary>
        /// Adds one to the count for the regularised time unless the same tag is added again at the
        /// same regularised time as the previous counted call. For example, tag A at t, then A at t
        /// again, then B at t leaves t with a count of 2.
        /// </summary>
        public static string AddTimeStamp(string tagName, DateTime timeStampToAdd)
        {
            string strErr = "";
            try
            {
                // The first use loads the saved counts so that new adds build on them. If the file
                // is empty or missing, Read runs again on every call while the dictionary stays
                // empty.
                if (m_DicTimeStampsOnplot == null || m_DicTimeStampsOnplot.Count == 0)
                { Read(); }
                // The key is the regularised form, so inputs that regularise to the same time
                // share one entry.
                DateTime t = timeStampToAdd.RegularTimestamp();

                // The tag comparison ignores case, so "Tag1" and "TAG1" at the same time count
                // once.
                if (!(m_CurrentTagName.Equals(tagName, StringComparison.InvariantCultureIgnoreCase) && t.Equals(LastAddTime)))
                {
                    if (m_DicTimeStampsOnplot.ContainsKey(t))
                    {
                        m_DicTimeStampsOnplot[t] = m_DicTimeStampsOnplot[t] + 1;
                    }
                    else
                    {
                        m_DicTimeStampsOnplot[t] = 1;
                    }

                    // Only counted adds update the repeat state, so a skipped repeat leaves both
                    // fields as they were.
                    LastAddTime = t;
                    m_CurrentTagName = tagName;
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        /// <summary>
        /// Decrements each distinct regularised timestamp once. It removes the entry when the count
        /// would reach zero and ignores timestamps not present. A null array does nothing.
        /// </summary>
        public static string MinusTimeStamp(params DateTime[] timeStampsToMinus)
        {
            string strErr = "";
            try
            {
                if (timeStampsToMinus != null)
                {
                    // Regularising before Distinct means two inputs that map to the same regular
                    // time only decrement once. For example, two inputs within one regular
                    // interval lower the count by 1, not 2.
                    DateTime[] distinct_timestamps = timeStampsToMinus.ToList()
                        .Select(x => x.RegularTimestamp())
                        .Distinct().ToArray();

                    // Loads from the file first, as AddTimeStamp does, so a decrement applies to
                    // the saved counts.
                    if (m_DicTimeStampsOnplot == null || m_DicTimeStampsOnplot.Count == 0)
                    { Read(); }
                    for (int j = 0; j < distinct_timestamps.Length; j++)
                    {
                        DateTime dt = distinct_timestamps[j];
                        if (m_DicTimeStampsOnplot.ContainsKey(dt))
                        {
                            // A count of exactly 1 is removed rather than stored as 0, so no entry
                            // is left with a zero count by this method.
                            if (m_DicTimeStampsOnplot[dt] == 1)
                            {
                                m_DicTimeStampsOnplot.Remove(dt);
                            }
                            else
                            {
                                m_DicTimeStampsOnplot[dt] = m_DicTimeStampsOnplot[dt] - 1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
        /// <summary>
        /// Adds cnt to the regularised entry without loading the file first. Read uses it to
        /// rebuild the dictionary. cnt is not checked, so zero or negative values are stored as
        /// given.
        /// </summary>
        public static string AddTimeStamp(DateTime timeStampToAdd, int cnt)
        {
            string strErr = "";
            try
            {
                DateTime t = timeStampToAdd.RegularTimestamp();

                if (m_DicTimeStampsOnplot.ContainsKey(t))
                {
                    m_DicTimeStampsOnplot[t] = m_DicTimeStampsOnplot[t] + cnt;
                }
                else
                {
                    m_DicTimeStampsOnplot[t] = cnt;
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
        #endregion

        #region Save and Read
        /// <summary>
        /// Rewrites the file from the dictionary in ascending key order. The old file is deleted
        /// first, and the new one is written only when ordering succeeds.
        /// </summary>
        public static string Save()
        {
            string strErr = "";
            // A newly constructed DateTimeFormatInfo is culture-independent, so the written text
            // does not depend on the machine's regional settings.
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
            dtfi.FullDateTimePattern = "MMM-dd-yyyy HH:mm:ss";
            StringBuilder sb = null;
            string str = null;
            try
            {
                string strTimstampsOnplotFile = System.IO.Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TimeStampsOnplot.txt");

                if (System.IO.File.Exists(strTimstampsOnplotFile))
                {
                    System.IO.File.Delete(strTimstampsOnplotFile);
                }
                sb = new StringBuilder();
                // The error from ordering becomes this method's result, and nothing is written
                // when it is non-empty.
                if ((strErr = OrderDicTimeStampsOnplot()).Length == 0)
                {
                    foreach (var kvp in m_DicTimeStampsOnplot)
                    {
                        str = string.Empty;
                        // Each line is the key formatted through dtfi, a tab, the count padded to
                        // eight digits (5 becomes 00000005) and a line end. This gives every
                        // record the same width, as the seek arithmetic requires.
                        str = kvp.Key.ToString(dtfi) + AOLConstants.StringTab + kvp.Value.ToString("d8") + AOLConstants.StringArrayNewLine[0];

                        sb.Append(str);
                    }

                    // The whole text is written in one call after every line has been built.
                    AppUtils.SaveAppSettings(strTimstampsOnplotFile, sb.ToString());
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        /// <summary>
        /// Replaces the dictionary contents with the counts parsed from the file. Lines that do not
        /// split into exactly two fields or whose first field does not parse are skipped.
        /// </summary>
        public static string Read()
        {
            string strErr = "";
            string[] strarr = null;
            try
            {
                // The dictionary is cleared even when the file is missing, leaving it empty.
                m_DicTimeStampsOnplot.Clear();
                string strTimstampsOnplotFile = System.IO.Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TimeStampsOnplot.txt");
                if (System.IO.File.Exists(strTimstampsOnplotFile))
                {
                    foreach (var r in System.IO.File.ReadAllLines(strTimstampsOnplotFile))
                    {
                        strarr = r.Split(AOLConstants.CharTabArray, StringSplitOptions.None);
                        // Parsing uses AOLTime.RawdataDTFormat, the same format provider used when
                        // reading records by offset.
                        if (strarr.Length == 2 && DateTime.TryParse(strarr[0], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out DateTime dt))
                        {
                            // A count that is not a valid integer throws here, and the catch stops
                            // the load with only the earlier lines added.
                            int value = Convert.ToInt32(strarr[1]);
                            // Repeated timestamps in the file are summed, because AddTimeStamp
                            // adds to an existing entry.
                            if ((strErr = AddTimeStamp(dt, value)).Length > 0)
                            { break; }
                        }
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        #endregion

        /// <summary>
        /// Estimates the record count as the file length divided by the record length. For example,
        /// a 900-byte file gives 30.
        /// </summary>
        public static int TimeStampsOnplotCount
        {
            get
            {
                FileInfo fi = new FileInfo(Path.Combine(AppContentBase.ProjectPath, "RawData", "TimeStampsOnplot.txt"));
                if (fi != null && fi.Exists)
                {
                    return (int)(fi.Length / SingleRecordLength);
                }
                else
                {
                    // -1 means the file does not exist, which is distinct from an empty file
                    // giving 0.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Single-timestamp wrapper around GetIndexesByTimestamps. index stays -1 only if reading
        /// the result throws.
        /// </summary>
        public static string GetIndexByTimestamp(DateTime timestamp, out int index)
        {
            string strErr = "";
            index = -1;
            try
            {
                int[] indexes;
                GetIndexesByTimestamps(new DateTime[] { timestamp }, out indexes);
                index = indexes[0];
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }
            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
        /// <summary>
        /// For each timestamp, finds how many records come before it. It uses the sorted dictionary
        /// for small counts and a search of the file otherwise. A null or empty input leaves
        /// indexes null.
        /// </summary>
        public static string GetIndexesByTimestamps(DateTime[] timestamps, out int[] indexes)
        {
            string strErr = "";
            FileStream fs = null;
            long lngPos = -1;
            indexes = null;
            try
            {
                if (timestamps != null && timestamps.Length > 0)
                {
                    indexes = new int[timestamps.Length];
                    // The in-memory count is used only for 1 to 999 entries. An empty or larger
                    // dictionary falls through to the file search.
                    if (m_DicTimeStampsOnplot != null && m_DicTimeStampsOnplot.Count > 0 && m_DicTimeStampsOnplot.Count < 1000)
                    {
                        OrderDicTimeStampsOnplot();
                        for (int i = 0; i < timestamps.Length; i++)
                        {
                            DateTime dt = timestamps[i];
                            indexes[i] = 0;
                            // Counts the keys strictly earlier than dt. With keys 10:00, 10:01 and
                            // 10:02, a dt of 10:01:30 gives 2, and a dt of 10:01 gives 1. The
                            // input is not regularised first.
                            foreach (var p in m_DicTimeStampsOnplot)
                            {
                                if (p.Key >= dt)
                                { break; }
                                else
                                { indexes[i]++; }
                            }
                        }
                    }
                    else
                    {
                        // If the file is missing, fs is null and indexes keeps its default zeros.
                        using (fs = OpenTimestampsOnplotFile())
                        {
                            if (fs != null && fs.CanSeek)
                            {

                                // Splits a byte buffer into lines, mapping each line's start
                                // offset to the offset of its line end. For a 6-byte buffer with
                                // the line-end pair at 2 and 3, the result is {0:2, 4:6}.
                                Func<byte[], Dictionary<int, int>> GetCRLFIndexesFromStreambySection = x =>
                                {
                                    Dictionary<int, int> dic = new Dictionary<int, int>();
                                    dic.Add(0, x.Length);
                                    for (int i = 0; i < x.Length; i++)
                                    {
                                        if (x[i] == AOLConstants.CharArrayNewLine[0])
                                        {
                                            // A first line-end byte at the very last position
                                            // counts as a line end even though its second byte
                                            // falls outside the buffer.
                                            if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                                            {
                                                // The most recently added start has its end
                                                // corrected from the buffer length to this line end.
                                                dic[dic.Last().Key] = i;
                                                // A new line start is added only if bytes remain
                                                // after the two-byte line end, so a trailing line
                                                // end does not create an empty line.
                                                if (i + 2 < x.Length)
                                                {
                                                    dic.Add(i + 2, x.Length);
                                                }
                                            }
                                        }
                                    }
                                    return dic;
                                };

                                for (int i = 0; i < timestamps.Length; i++)
                                {
                                    DateTime dt = timestamps[i];

                                    // Get Pos of Input Timestamp
                                    strErr = ConfigDLLAppContent.GetDataPosOfStreambySection<DateTime>(fs, dt, GetCRLFIndexesFromStreambySection,
                                        ConfigDLLAppContent.GetDateTimeofRawDataLine, out lngPos);
                                    // A failed search stops the loop, and the later indexes stay
                                    // 0.
                                    if (strErr.Length > 0)
                                    { break; }
                                    // Converts the found byte position to a record number. A
                                    // position of 58 gives (58 + 2) / 30 = 2, and 28 gives 1.
                                    indexes[i] = (int)((lngPos + 2) / SingleRecordLength);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        /// <summary>
        /// Single-index wrapper around GetTimestampsByIndexes. If the call throws, timestamp stays
        /// the default DateTime.
        /// </summary>
        public static string GetTimestampByIndex(int index, out DateTime timestamp)
        {
            string strErr = "";
            timestamp = new DateTime();
            try
            {
                DateTime[] dts;
                GetTimestampsByIndexes(new int[] { index }, out dts);
                timestamp = dts[0];
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }
            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
        /// <summary>
        /// Returns the timestamp at each record index. It reads from the sorted dictionary when it
        /// has any entries, and otherwise reads fixed-size records from the file.
        /// </summary>
        public static string GetTimestampsByIndexes(int[] indexes, out DateTime[] timestamps)
        {
            string strErr = "";
            timestamps = null;
            FileStream fs = null;
            byte[] b = new byte[SingleRecordLength];
            try
            {
                if (indexes != null && indexes.Length > 0)
                {
                    timestamps = new DateTime[indexes.Length];
                    // Unlike GetIndexesByTimestamps, there is no upper size limit on using the
                    // dictionary here.
                    if (m_DicTimeStampsOnplot != null && m_DicTimeStampsOnplot.Count > 0)
                    {
                        OrderDicTimeStampsOnplot();
                        int cnt = m_DicTimeStampsOnplot.Count;
                        for (int i = 0; i < indexes.Length; i++)
                        {
                            // A negative index makes ElementAt throw, and the catch returns an
                            // error with the earlier results kept.
                            if (indexes[i] < cnt)
                            {
                                timestamps[i] = m_DicTimeStampsOnplot.ElementAt(indexes[i]).Key;
                            }
                            else
                            {
                                // An index past the end maps to the upper limit of the last key,
                                // so it lies at or beyond all known times.
                                timestamps[i] = m_DicTimeStampsOnplot.Last().Key.RegularedTimestampUpperLimit();
                            }
                        }
                    }
                    else
                    {
                        using (fs = OpenTimestampsOnplotFile())
                        {
                            if (fs != null && fs.CanSeek)
                            {
                                for (int i = 0; i < indexes.Length; i++)
                                {
                                    // Any index at or past the end of the file reads the last
                                    // record instead. For example, in a 90-byte file, index 3
                                    // reads the record at offset 60.
                                    if (indexes[i] * SingleRecordLength >= fs.Length)
                                    {
                                        fs.Seek(fs.Length - SingleRecordLength, SeekOrigin.Begin);
                                        fs.Read(b, 0, SingleRecordLength);
                                        if (DateTime.TryParse(Encoding.Default.GetString(b).Substring(0, TimestampRecordLength), AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out DateTime dt))
                                        {
                                            timestamps[i] = dt.RegularedTimestampUpperLimit();
                                        }
                                        else
                                        {
                                            // An unreadable record yields DateTime.MinValue
                                            // instead of an error.
                                            timestamps[i] = DateTime.MinValue;
                                        }
                                    }
                                    else
                                    {
                                        // Record n starts at n * 30 bytes. For example, index 2
                                        // seeks to offset 60.
                                        fs.Seek(indexes[i] * SingleRecordLength, SeekOrigin.Begin);
                                        fs.Read(b, 0, SingleRecordLength);
                                        if (DateTime.TryParse(Encoding.Default.GetString(b).Substring(0, TimestampRecordLength), AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out DateTime dt))
                                        {
                                            timestamps[i] = dt;
                                        }
                                        else
                                        {
                                            timestamps[i] = DateTime.MinValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }
            finally { if (fs != null) { fs.Close(); fs = null; } }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        /// <summary>
        /// Returns the timestamp of the record at the given fraction of the whole file. If the file
        /// is missing, timestamp stays the default DateTime.
        /// </summary>
        public static string GetTimestampByPercentage(double percentage, out DateTime timestamp)
        {
            string strErr = "";
            timestamp = new DateTime();
            FileStream fs = null;
            byte[] b = new byte[SingleRecordLength];
            try
            {
                using (fs = OpenTimestampsOnplotFile())
                {
                    if (fs != null && fs.CanSeek)
                    {
                        // The offset is truncated down to a record start. With a 300-byte file and
                        // 0.55, 165 becomes 150, the sixth record. A fraction of 1 lands at the
                        // end of the file, where nothing is read.
                        fs.Seek((long)(percentage * (double)fs.Length) / SingleRecordLength * SingleRecordLength, SeekOrigin.Begin);
                        fs.Read(b, 0, SingleRecordLength);
                        // Unlike the index lookups, this parse throws on bad text, so an
                        // unreadable record becomes an error result.
                        timestamp = Convert.ToDateTime(Encoding.Default.GetString(b).Substring(0, TimestampRecordLength), AOLTime.RawdataDTFormat);
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }
            finally { if (fs != null) { fs.Close(); fs = null; } }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }

        /// <summary>
        /// Like the overload above, but the fraction applies only to the byte range between the
        /// records found for lowerTime and upperTime.
        /// </summary>
        public static string GetTimestampByPercentage(double percentage, out DateTime timestamp, DateTime lowerTime, DateTime upperTime)
        {
            string strErr = "";
            timestamp = new DateTime();
            FileStream fs = null;
            byte[] b = new byte[SingleRecordLength];
            long lowerPos = -1;
            long upperPos = -1;
            try
            {
                using (fs = OpenTimestampsOnplotFile())
                {
                    if (fs != null && fs.CanSeek)
                    {
                        // The same line splitter as in GetIndexesByTimestamps. It maps each line
                        // start to its line-end offset within the buffer.
                        Func<byte[], Dictionary<int, int>> GetCRLFIndexesFromStreambySection = x =>
                        {
                            Dictionary<int, int> dic = new Dictionary<int, int>();
                            dic.Add(0, x.Length);
                            for (int i = 0; i < x.Length; i++)
                            {
                                if (x[i] == AOLConstants.CharArrayNewLine[0])
                                {
                                    if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                                    {
                                        dic[dic.Last().Key] = i;
                                        if (i + 2 < x.Length)
                                        {
                                            dic.Add(i + 2, x.Length);
                                        }
                                    }
                                }
                            }
                            return dic;
                        };

                        // Get Start Pos of Lowertime

                        strErr = ConfigDLLAppContent.GetDataPosOfStreambySection<DateTime>(fs, lowerTime, GetCRLFIndexesFromStreambySection,
                            ConfigDLLAppContent.GetDateTimeofRawDataLine, out lowerPos);
                        // If the search for lowerTime fails, upperTime is not searched and
                        // timestamp stays the default DateTime.
                        if (strErr.Length == 0)
                        {
                            // Get Start Pos of Upper Time
                            strErr = ConfigDLLAppContent.GetDataPosOfStreambySection<DateTime>(fs, upperTime, GetCRLFIndexesFromStreambySection,
                                ConfigDLLAppContent.GetDateTimeofRawDataLine, out upperPos);
                            if (strErr.Length == 0)
                            {
                                // Selected Range
                                if (lowerPos == -1)
                                {
                                    // A lower position of -1 from the search is widened to the
                                    // start of the file.
                                    lowerPos = 0;
                                }
                                if (upperPos == -1)
                                {
                                    // An upper position of -1 is widened to the end of the file.
                                    upperPos = fs.Length;
                                }
                                // When the range is empty or reversed, nothing is read and the
                                // default DateTime is returned without an error.
                                if (lowerPos < upperPos)
                                {
                                    // With lowerPos 60, upperPos 360 and 0.5, the offset is 60 +
                                    // 150 = 210, already a record start, so the eighth record is
                                    // read.
                                    fs.Seek((long)(lowerPos + percentage * (upperPos - lowerPos)) / SingleRecordLength * SingleRecordLength, SeekOrigin.Begin);
                                    fs.Read(b, 0, SingleRecordLength);
                                    // As in the other overload, bad record text throws and comes
                                    // back as an error string.
                                    timestamp = Convert.ToDateTime(Encoding.Default.GetString(b).Substring(0, TimestampRecordLength), AOLTime.RawdataDTFormat);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { strErr = ex.Message + "\r\n" + ex.StackTrace; }
            finally { if (fs != null) { fs.Close(); fs = null; } }

            if (strErr.Length > 0)
            { strErr += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return strErr;
        }
    }
}
