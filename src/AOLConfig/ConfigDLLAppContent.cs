/*
 * Finds byte offsets in a tag's raw-data text file by timestamp, and reads the timestamps held in
 * such files. The tag-name entry points open the file under _objLocked and keep
 * RawDataPositionCache, keyed by the upper-cased tag name and tied to the file length, so saved
 * offsets can narrow later searches. They build a line splitter and pass it, with
 * GetDateTimeofRawDataLine as the parser, to GetDataPosOfStreambySection. That method moves a byte
 * window over the stream and asks GetDataPosOfStream whether the target lies before, inside or
 * after each window. Every line parsed along the way is reported through SaveCache to
 * SavePositionCache. Each routine returns an error string, empty on success, with the failing
 * routine's name appended.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;

using ASCClassLib380;
using AOLConfigDLL;
using AOLUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// 基于RawData快照文件里的时间戳，找到相应的位置
        /// </summary>
        /// <param name="tagName"></param>
        /// <param name="timestamp"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string GetDSPositionByDateTime(string tagName, DateTime timestamp, out long position)
        {
            // Empty means success; every failure leaves text here, and the exitP block appends the
            // routine name.
            string strError = "";
            int iBufferSize = 1024;
            System.IO.FileStream fs = null;
            // A value of -1 means no bound: GetDataPosOfStreambySection turns a negative left
            // bound into 0 and a negative right bound into the stream length, so without a cache
            // hit the whole file is searched.
            long leftPos = -1;
            long rightPos = -1;
            // Stays -1 when the file can't be opened or can't seek; that path returns an empty
            // error string, so callers must check position as well as the string.
            position = -1;
            try
            {
                // The lock covers the open, the search and every read or write of
                // RawDataPositionCache; the using disposes fs on exit, and the finally block
                // disposes it again.
                lock(_objLocked)
                using (fs = OpenRawDataFile(tagName))
                {
                    if (fs == null || fs.CanSeek == false) goto exitP;
                    // The cache is created on first use.
                    if (RawDataPositionCache == null)
                    {
                        RawDataPositionCache = new Dictionary<string, KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>>();
                    }
                    // Keys are upper-cased, so tag names that differ only in case share one entry;
                    // the pair's Key is the file length recorded when the entry was made.
                    if (RawDataPositionCache.ContainsKey(tagName.ToUpper()))
                    {
                        // A matching length is taken to mean the file is unchanged, so saved
                        // offsets still hold and GetPositionCache can supply a narrower left and
                        // right bound.
                        if (fs != null &&
                            RawDataPositionCache[tagName.ToUpper()].Key == fs.Length)
                        {
                            GetPositionCache(tagName, timestamp, out leftPos, out rightPos);
                        }
                        else if (fs != null)
                        {
                            // A different length means the file has changed; the entry is replaced
                            // by an empty one stamped with the new length, so no stale offset is
                            // used and the search spans the whole file.
                            RawDataPositionCache.Remove(tagName.ToUpper());
                            RawDataPositionCache.Add(tagName.ToUpper(),
                                new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                                    fs.Length,
                                    new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                        }
                    }
                    else
                    {
                        // First search for this tag: an empty entry stamped with the current
                        // length is added, for later length comparisons.
                        RawDataPositionCache.Add(tagName.ToUpper(),
                            new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                                fs.Length,
                                new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                    }

                    // 计算出每行的字节偏移量，不包括每行结尾的回车换行
                    Func<byte[], Dictionary<int, int>> GetDataRowPosition = (byte[] x) => {
                        // Maps each line's start offset in buffer x to its end offset, which is
                        // the index of the first newline character. Trace with symbolic bytes [a,
                        // b, N0, N1, c, d], where N0 and N1 are CharArrayNewLine[0] and [1]: start
                        // 0 gives {0:6}; at i=2, N0 is followed by N1, so the entry becomes {0:2}
                        // and {4:6} is added.
                        Dictionary<int, int> lineDic = new Dictionary<int, int>();
                        // Buffers of two bytes or fewer give an empty map, which
                        // GetDataPosOfStream treats as a failed window.
                        if (x.Length > 2)
                        {
                            // If the window begins on the second newline character, the first line
                            // starts at 1; if that character sits at index 1, the first line
                            // starts at 2. Otherwise the first line starts at 0, even when the
                            // window cut into the middle of a line.
                            if (x[0] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(1, x.Length);
                            else if (x[1] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(2, x.Length);
                            else
                                lineDic.Add(0, x.Length);
                        } else return lineDic;
                        // The map holds just one entry at this point, so FirstOrDefault gives the
                        // scan's starting offset.
                        for (int i = lineDic.FirstOrDefault().Key; i < x.Length; i++)
                        {
                            if (x[i] == AOLConstants.CharArrayNewLine[0])
                            {
                                // A first newline character in the last byte also closes a line,
                                // because its partner may lie past the buffer.
                                if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                                {
                                    // Closes the line taken via Last(), whose provisional end was
                                    // x.Length. A line with no terminator in the buffer keeps
                                    // x.Length, so the final entry may be a line cut off by the
                                    // buffer edge.
                                    lineDic[lineDic.Last().Key] = i;
                                    // The next line starts after the two-byte terminator, and no
                                    // entry is added if it would start at or past the end.
                                    if (i + 2 < x.Length) lineDic.Add(i + 2, x.Length);
                                }
                            }
                        }
                        return lineDic;
                    };
                    // Each line the search parses is passed on with its timestamp and absolute
                    // file offset, so this tag's cache gains points as searches run.
                    Action<DateTime, long> SaveCache = (DateTime recDT, long recPosition) =>
                    {
                        SavePositionCache(tagName, recDT, recPosition);
                    };
                    // On success, position is the search's right bound: the start of the first
                    // line dated at or after timestamp, or the stream length when every line is
                    // earlier.
                    strError = GetDataPosOfStreambySection<DateTime>(fs,
                                                                timestamp,
                                                                GetDataRowPosition,
                                                                GetDateTimeofRawDataLine,
                                                                out position,
                                                                iBufferSize,
                                                                leftPos,
                                                                rightPos,
                                                                SaveCache);
                    // Leaving through goto still runs the finally block, so the file is disposed
                    // on every path.
                    if (strError.Length > 0) goto exitP;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from opening, seeking or reading become error text; position keeps
                // whatever value it had when the exception was thrown.
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            finally
            {
                // fs may already have been disposed by the using block, and a second Dispose on a
                // FileStream does nothing.
                if (fs != null)
                {
                    fs.Dispose();
                    fs = null;
                }
            }
            exitP:
            if (strError.Length > 0)
            {
                // Appends the declaring type and method signature, so nested failures show where
                // each one occurred.
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }

        /// <summary>
        /// 快速定位
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string GetDSPositionByDateTime(System.IO.FileStream fs, string tagName, DateTime timestamp, out long position)
        {
            // Same search as the tag-name overload, but on a stream the caller opened: _objLocked
            // is not taken and fs is not disposed, so the caller owns the stream and its lifetime.
            string strError = "";
            int iBufferSize = 1024;
            long leftPos = -1;
            long rightPos = -1;
            position = -1;
            try
            {
                // An unusable stream returns an empty error with position -1, as in the other
                // overload.
                if (fs == null || fs.CanSeek == false) goto exitP;
                if (RawDataPositionCache == null)
                {
                    RawDataPositionCache = new Dictionary<string, KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>>();
                }
                // Same cache rules: a matching length lets GetPositionCache supply bounds, and a
                // changed length resets the entry.
                if (RawDataPositionCache.ContainsKey(tagName.ToUpper()))
                {
                    if (fs != null &&
                        RawDataPositionCache[tagName.ToUpper()].Key == fs.Length)
                    {
                        GetPositionCache(tagName, timestamp, out leftPos, out rightPos);
                    }
                    else if (fs != null)
                    {
                        RawDataPositionCache.Remove(tagName.ToUpper());
                        RawDataPositionCache.Add(tagName.ToUpper(),
                            new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                                fs.Length,
                                new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                    }
                }
                else
                {
                    RawDataPositionCache.Add(tagName.ToUpper(),
                        new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                            fs.Length,
                            new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                }

                // 计算出每行的字节偏移量，不包括每行结尾的回车换行
                Func<byte[], Dictionary<int, int>> GetDataRowPosition = (byte[] x) => {
                    // Same line splitter as the tag-name overload: start offset maps to the index
                    // of the first newline character, and the last entry may be a cut-off line.
                    Dictionary<int, int> lineDic = new Dictionary<int, int>();
                    if (x.Length > 2)
                    {
                        if (x[0] == AOLConstants.CharArrayNewLine[1])
                            lineDic.Add(1, x.Length);
                        else if (x[1] == AOLConstants.CharArrayNewLine[1])
                            lineDic.Add(2, x.Length);
                        else
                            lineDic.Add(0, x.Length);
                    }
                    else return lineDic;
                    for (int i = lineDic.FirstOrDefault().Key; i < x.Length; i++)
                    {
                        if (x[i] == AOLConstants.CharArrayNewLine[0])
                        {
                            if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                            {
                                lineDic[lineDic.Last().Key] = i;
                                if (i + 2 < x.Length) lineDic.Add(i + 2, x.Length);
                            }
                        }
                    }
                    return lineDic;
                };
                Action<DateTime, long> SaveCache = (DateTime recDT, long recPosition) =>
                {
                    SavePositionCache(tagName, recDT, recPosition);
                };
                // tagName is used only for the cache key and SavePositionCache; the bytes come
                // from fs as given.
                strError = GetDataPosOfStreambySection<DateTime>(fs,
                                                            timestamp,
                                                            GetDataRowPosition,
                                                            GetDateTimeofRawDataLine,
                                                            out position,
                                                            iBufferSize,
                                                            leftPos,
                                                            rightPos,
                                                            SaveCache);
                if (strError.Length > 0) goto exitP;
            }
            catch (Exception ex)
            {
                // position keeps whatever value it had when the exception was thrown.
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }

        /// <summary>
        /// Batch form: the file is opened once, under the lock, and searched separately for each
        /// timestamp, with positions[i] matching timestamps[i].
        /// </summary>
        public static string GetDSPositionsByDateTimes(string tagName, DateTime[] timestamps, out long[] positions)
        {
            string strError = "";
            int iBufferSize = 1024;
            System.IO.FileStream fs = null;
            // A null timestamps throws here, before the try block. Entries never reached, because
            // the file failed to open or an earlier search failed, stay 0, not -1.
            positions = new long[timestamps.Length];
            try
            {
                lock (_objLocked)
                using (fs = OpenRawDataFile(tagName))
                {
                    if (fs == null || fs.CanSeek == false) goto exitP;
                    if (RawDataPositionCache == null)
                    {
                        RawDataPositionCache = new Dictionary<string, KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>>();
                    }
                    if (RawDataPositionCache.ContainsKey(tagName.ToUpper()))
                    {
                        // Only a length change resets the entry; bounds are looked up per
                        // timestamp inside the loop below.
                        if (fs == null || RawDataPositionCache[tagName.ToUpper()].Key != fs.Length)
                        {
                            if (fs != null)
                            {
                                RawDataPositionCache.Remove(tagName.ToUpper());
                                RawDataPositionCache.Add(tagName.ToUpper(),
                                    new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                                        fs.Length,
                                        new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                            }
                        }
                    }
                    else
                    {
                        RawDataPositionCache.Add(tagName.ToUpper(),
                            new KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>(
                                fs.Length,
                                new Dictionary<DateTime, Dictionary<DateTime, long>>()));
                    }

                    // 计算出每行的字节偏移量，不包括每行结尾的回车换行
                    Func<byte[], Dictionary<int, int>> GetDataRowPosition = (byte[] x) => {
                        Dictionary<int, int> lineDic = new Dictionary<int, int>();
                        if (x.Length > 2)
                        {
                            if (x[0] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(1, x.Length);
                            else if (x[1] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(2, x.Length);
                            else
                                lineDic.Add(0, x.Length);
                        }
                        else return lineDic;
                        for (int i = lineDic.FirstOrDefault().Key; i < x.Length; i++)
                        {
                            if (x[i] == AOLConstants.CharArrayNewLine[0])
                            {
                                if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                                {
                                    lineDic[lineDic.Last().Key] = i;
                                    if (i + 2 < x.Length) lineDic.Add(i + 2, x.Length);
                                }
                            }
                        }
                        return lineDic;
                    };
                    Action<DateTime, long> SaveCache = (DateTime recDT, long recPosition) =>
                    {
                        SavePositionCache(tagName, recDT, recPosition);
                    };

                    // The cache is queried afresh for each timestamp, so offsets saved while
                    // earlier timestamps were searched can narrow later searches.
                    for (int i = 0; i < timestamps.Length; i++)
                    {
                        long leftPos = -1;
                        long rightPos = -1;
                        long position = -1;
                        GetPositionCache(tagName, timestamps[i], out leftPos, out rightPos);
                        strError = GetDataPosOfStreambySection<DateTime>(fs,
                                                                    timestamps[i],
                                                                    GetDataRowPosition,
                                                                    GetDateTimeofRawDataLine,
                                                                    out position,
                                                                    iBufferSize,
                                                                    leftPos,
                                                                    rightPos,
                                                                    SaveCache);
                        // Stored even when the search failed, in which case it is -1.
                        positions[i] = position;
                        // The first error stops the batch, and later entries stay 0.
                        if (strError.Length > 0) goto exitP;
                    }
                    goto exitP;
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
                goto exitP;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                    fs = null;
                }
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }

        /// <summary>
        /// Parser passed as PickArrItemValue: it returns true only when the first
        /// TimestampRecordLength characters of the line parse as a date using
        /// AOLTime.RawdataDTFormat.
        /// </summary>
        public static bool GetDateTimeofRawDataLine(byte[] BinaryContent, out DateTime dt)
        {
            string strError = string.Empty;
            try
            {
                // Lines too short to hold the timestamp field are rejected, for example a fragment
                // cut off at a window edge.
                if (BinaryContent.Length < TimestampRecordLength)
                {
                    dt = new DateTime();
                    return false;
                }
                // The first and last bytes of the timestamp field must be at least 48, the ASCII
                // code of '0'. This cheaply rejects fragments that begin with whitespace, control
                // bytes or low punctuation, before any decoding.
                if (BinaryContent[0] < 48 || BinaryContent[TimestampRecordLength - 1] < 48)
                {
                    dt = new DateTime();
                    return false;
                }
                // The whole line is decoded with Encoding.Default and then cut; if decoding gives
                // fewer characters than TimestampRecordLength, Substring throws and the catch
                // returns false.
                return DateTime.TryParse(System.Text.Encoding.Default.GetString(BinaryContent).Substring(0, TimestampRecordLength),
                                         AOLTime.RawdataDTFormat,
                                         System.Globalization.DateTimeStyles.None,
                                         out dt);
            }
            catch (Exception ex)
            {
                // The method returns only a bool, so any exception ends in false with a default
                // DateTime.
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            dt = new DateTime();
            return false;
        }

        /// <summary>
        /// 获取数据Stream中某项值最靠近目标值的数据源，分而治之。
        /// 首先处理特殊情况，如果数据源不够1K，则整个数据源一起处理，找出来对应数据源大于、等于（若没有等于的，返回比目标值大的最接近目标值的项）、小于的项
        /// 数据源超过1K，则将数据源切片，一块一块处理，如果数据源够大（超过10K），而且目标值满足一定条件（目标值数据处于与数据源的头和尾部识别的数据值的中间
        /// 位置，则先困难再容易：先将数据源调整到头和尾部的数据类别相反的位置，找出来后，再二分法切块调整直到数据类别一样、对应数据源大于、等于（若没有等
        /// 于的，返回比目标值大的最接近目标值的项）、小于的项。更小数据源，则直接二分法切块。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream">数据源，可以是文件，可以是PI</param>
        /// <param name="targetValue">目标值</param>
        /// <param name="GetDataRowPosition"></param>
        /// <param name="PickArrItemValue"></param>
        /// <param name="targetPos"></param>
        /// <param name="iBufferSize"></param>
        /// <param name="leftPos"></param>
        /// <param name="rightPos"></param>
        /// <returns></returns>
        public static string GetDataPosOfStreambySection<T>(System.IO.Stream stream,
                                                        T targetValue,
                                                        Func<byte[], Dictionary<int, int>> GetDataRowPosition,
                                                        TryParse<byte[], T> PickArrItemValue,
                                                        out long targetPos,
                                                        int iBufferSize = 1024,
                                                        long leftPos = -1,
                                                        long rightPos = -1,
                                                        Action<T, long> SaveCache = null) where T : IComparable<T>
        {
            string strError = string.Empty;
            byte[] targetBuffer = new byte[iBufferSize];
            // 每行的分隔符的位置， 如果是用行数来记录偏移量，方便读取，如果没有Delimiter，则Key放偏移量，Value放长度
            // PI的情况下，没有Delimiter， Key放偏移量，Value放长度
            Dictionary<int, T> currentRecDelimiters = new Dictionary<int, T>();
            // Stays -1 when a guard below fails; those guards return an empty error string.
            targetPos = -1;
            try
            {
                if (iBufferSize == 0) goto exitP;
                if (stream == null || stream.CanRead == false || stream.CanSeek == false) goto exitP;
                if (stream.Length == 0) goto exitP;
                if (targetValue == null) goto exitP;
                if (GetDataRowPosition == null) goto exitP;
                if (PickArrItemValue == null) goto exitP;
                // Out-of-range bounds widen to the whole stream.
                if (leftPos < 0 || leftPos > stream.Length) leftPos = 0;
                if (rightPos > stream.Length || rightPos < 0) rightPos = stream.Length;
                // An empty range returns its bound as the position without reading.
                if (leftPos == rightPos)
                {
                    targetPos = leftPos;
                    goto exitP;
                }
                bool bForwardFirst = false;
                // Hard cap on the number of windows read, so a search that never narrows still
                // ends.
                int iMaxLoop = 1000;
                // Each pass reads one window of iBufferSize bytes and narrows [leftPos, rightPos]
                // by GetDataPosOfStream's verdict on that window.
                for (int iLoop = 0; iLoop < iMaxLoop && rightPos - leftPos > 0; iLoop++)
                {
                    // The whole stream is shorter than the buffer, so it is read in one window;
                    // setting iLoop to iMaxLoop makes this the last pass.
                    if (stream.Length < iBufferSize)
                    {
                        iBufferSize = (int)stream.Length;
                        targetBuffer = new byte[iBufferSize];
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        iLoop = iMaxLoop;
                    }
                    else if (leftPos + iBufferSize > stream.Length)
                    {
                        // A window from leftPos would run past the end, so the last iBufferSize
                        // bytes are read instead, as the final pass.
                        stream.Seek(stream.Length - iBufferSize, System.IO.SeekOrigin.Begin);
                        iLoop = iMaxLoop;
                    }
                    else if (rightPos - leftPos <= iBufferSize)
                    {
                        // The remaining range fits in one window, so this pass from leftPos is the
                        // last.
                        stream.Seek(leftPos, System.IO.SeekOrigin.Begin);
                        iLoop = iMaxLoop;
                    }
                    else if (iLoop == 0)
                    {
                        // The first pass probes the head of the range, so a target before all data
                        // is settled at once.
                        stream.Seek(leftPos, System.IO.SeekOrigin.Begin);
                    }
                    else if (iLoop == 1)
                    {
                        // The second pass probes the tail, so a target beyond the data is settled
                        // quickly.
                        stream.Seek(rightPos - iBufferSize, System.IO.SeekOrigin.Begin);
                    }
                    else if (bForwardFirst)
                    {
                        stream.Seek(leftPos, System.IO.SeekOrigin.Begin);
                    }
                    else
                    {
                        // Later passes probe from the byte midpoint. Example with a 10000-byte
                        // stream: the head window moves leftPos to about 1000 and the tail window
                        // moves rightPos to about 9000, so this pass reads from 5000.
                        stream.Seek((leftPos + rightPos) / 2, System.IO.SeekOrigin.Begin);
                    }
                    // The window [Position, Position + iBufferSize] is clamped to the stream
                    // length inside the call. It returns -1 when the target is at or before the
                    // window's first parsed line, with targetPos at that line's start; 1 when the
                    // target is after its last parsed line, with targetPos at that line's end; 0
                    // when inside, with targetPos at the first line at or after the target.
                    // Failure also returns -1, but with targetPos -1.
                    int iStep = GetDataPosOfStream<T>(stream,
                        targetValue,
                        GetDataRowPosition,
                        PickArrItemValue,
                        out targetPos,
                        stream.Position,
                        stream.Position + iBufferSize,
                        SaveCache);
                    // No usable line in the window, for example only fragments or one long line,
                    // so the same pass is retried with a wider window.
                    if (targetPos < 0)
                    {
                        // From 1024 bytes the window doubles up to 131072, since 65536 is still at
                        // or below 102400; after that, leftPos moves right by 80% of the window
                        // each time, 104857 bytes for 131072.
                        if (iBufferSize <= 102400)
                        {
                            // 如果快超过PI的范围，则增大搜索范围。
                            iBufferSize = iBufferSize * 2;
                            targetBuffer = new byte[iBufferSize];
                        }
                        else
                            // 这种情况数据很小概率出现，中间如果找不到目标值，那么丢弃最左端头的80%数据
                            leftPos = leftPos + (int)(iBufferSize * .8);
                        continue;
                    }
                    // equals
                    if (iStep == 0)
                    {
                        // An exact or in-window match collapses the range onto the found line.
                        rightPos = targetPos;
                        leftPos = targetPos;
                        break;
                    }
                    // Forward
                    if (iStep < 0)
                    {
                        // The target is at or before this window's first line, so that line's
                        // start becomes the right bound.
                        rightPos = targetPos;
                    }
                    // Backward
                    else if (iStep > 0)
                    {
                        // The target is after this window's last line, so that line's end becomes
                        // the left bound.
                        leftPos = targetPos;
                    }
                }
                // The result is always the right bound, which also overwrites a -1 left by a
                // failed final window. If the target is later than every line, the tail passes
                // push leftPos to the end and the result is stream.Length.
                targetPos = rightPos;
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }

        /// <summary>
        /// 获取数据Stream中某项值最靠近目标值的数据源：目标值大于、等于（若没有等
        /// 于的，返回比目标值大的最接近目标值的项）、小于数据源头、数据源尾中的某项值。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream">数据源，可以是文件，可以是PI</param>
        /// <param name="targetValue">目标值</param>
        /// <param name="GetDataRowPosition"></param>
        /// <param name="PickArrItemValue"></param>
        /// <param name="targetPos"></param>
        /// <param name="leftPos"></param>
        /// <param name="rightPos"></param>
        /// <returns></returns>
        public static int GetDataPosOfStream<T>(System.IO.Stream stream,
                                                        T targetValue,
                                                        Func<byte[], Dictionary<int, int>> GetDataRowPosition,
                                                        TryParse<byte[], T> PickArrItemValue,
                                                        out long targetPos,
                                                        long leftPos = -1,
                                                        long rightPos = -1,
                                                        Action<T, long> SaveCache = null) where T : IComparable<T>
        {
            string strError = string.Empty;
            int iBufferSize = 0;
            byte[] targetBuffer;
            byte[] tmpBuffer;
            T tmpValue = default(T);
            Dictionary<int, int> currentRecDelimiters = new Dictionary<int, int>();
            int leftIndex;
            int rightIndex;
            targetPos = -1;
            try
            {
                if (stream == null || stream.CanRead == false || stream.CanSeek == false) goto exitP;
                if (stream.Length == 0) goto exitP;
                if (targetValue == null) goto exitP;
                if (GetDataRowPosition == null) goto exitP;
                if (PickArrItemValue == null) goto exitP;
                // Same clamping as the section search; an empty range returns its bound.
                if (leftPos < 0 || leftPos > stream.Length) leftPos = 0;
                if (rightPos > stream.Length || rightPos < 0) rightPos = stream.Length;
                if (leftPos == rightPos)
                {
                    targetPos = leftPos;
                    goto exitP;
                }
                // The whole range is read into one array, so ranges longer than Int32.MaxValue are
                // refused.
                if (rightPos - leftPos > Int32.MaxValue)
                {
                    goto exitP;
                }
                iBufferSize = (int)(rightPos - leftPos);
                // targetBuffer存放准备好的最左方一部分数据。
                targetBuffer = new byte[iBufferSize];
                // Reads [leftPos, rightPos) in a single Read call; the line map below is built
                // from this buffer.
                stream.Seek(leftPos, System.IO.SeekOrigin.Begin);
                stream.Read(targetBuffer, 0, iBufferSize);
                currentRecDelimiters = GetDataRowPosition(targetBuffer);
                // Only entries with a non-negative start, an end within the buffer and start
                // before end are kept below, sorted by start, so indexes into
                // currentRecDelimiterArr follow file order.
                if (currentRecDelimiters == null || currentRecDelimiters.Count == 0) goto exitP;
                // ToArray强制执行这些函数。
                int[] currentRecDelimiterArr = currentRecDelimiters
                    .Where(x => x.Key >= 0 && x.Value <= iBufferSize && x.Key < x.Value)
                    .Select(x => x.Key)
                    .OrderBy(x => x)
                    .ToArray();
                if (currentRecDelimiterArr == null || currentRecDelimiterArr.Length == 0) goto exitP;
                targetPos = -1;
                // Stays -1 until a line parses.
                leftIndex = -1;
                // Forward scan for the first line the parser accepts; lines before it, such as a
                // fragment at the window start, are skipped.
                for (int i = 0; i < currentRecDelimiterArr.Length; i++)
                {
                    int iOffset = currentRecDelimiterArr[i];
                    int iLength = currentRecDelimiters[currentRecDelimiterArr[i]] - iOffset;
                    // The line is copied on its own, so the parser sees only that line's bytes.
                    tmpBuffer = new byte[iLength];
                    Buffer.BlockCopy(targetBuffer, iOffset, tmpBuffer, 0, iLength);
                    // line is out of territory
                    if (!PickArrItemValue(tmpBuffer, out tmpValue))
                    {
                        continue;
                    }
                    leftIndex = i;
                    if (SaveCache != null)
                    {
                        // The absolute offset is the window start plus the line's offset in the
                        // buffer.
                        SaveCache(tmpValue, leftPos + iOffset);
                    }
                    // >= 最左端， 表示给的目标位置大于或等于给定stream的最左端。
                    if (targetValue.CompareTo(tmpValue) > 0)
                    {
                        // Target later than the head line: break with targetPos still -1 and move
                        // on to the tail. Otherwise the target is at or before the head, and
                        // targetPos becomes the head line's start.
                        break;
                    }
                    // < 表示给的目标位置小于给定stream的最左端
                    targetPos = leftPos + iOffset;
                    break;
                }
                // 最左端
                if (leftIndex == currentRecDelimiterArr.Length)
                {
                    goto exitP;
                }
                // 找到最靠近左端，但小于或等于该位置的时间戳.
                if (targetPos != -1)
                {
                    return (int)-1;
                }
                // 如果刚好找到，则是targetPos=-1; leftIndex大于0, less than currentRecDelimiterArr.Length

                // 开始找右端
                targetPos = -1;
                // Length here means no parsable tail line was found.
                rightIndex = currentRecDelimiterArr.Length;
                // The scan stops before index 0, so a window whose only parsable line is index 0
                // ends as a failure with targetPos -1, and the caller then widens the window.
                for (int i = currentRecDelimiterArr.Length - 1; i > 0; i--)
                {
                    int iOffset = currentRecDelimiterArr[i];
                    int iTail = currentRecDelimiters[currentRecDelimiterArr[i]];
                    int iLength = iTail - iOffset;
                    tmpBuffer = new byte[iLength];
                    Buffer.BlockCopy(targetBuffer, iOffset, tmpBuffer, 0, iLength);
                    // line is out of territory
                    if (!PickArrItemValue(tmpBuffer, out tmpValue))
                    {
                        continue;
                    }
                    rightIndex = i;
                    if (SaveCache != null)
                    {
                        SaveCache(tmpValue, leftPos + iOffset);
                    }
                    // == 最右端
                    if (targetValue.CompareTo(tmpValue) <= 0)
                    {
                        // Target at or before the tail line means it lies inside the window.
                        // Otherwise targetPos becomes the tail line's end.
                        break;
                    }
                    // == 表示给的目标位置大于给定stream的最右端
                    targetPos = leftPos + iTail;
                    break;
                }
                // 最右端
                if (rightIndex == currentRecDelimiterArr.Length)
                {
                    // No parsable line on the tail side counts as failure.
                    goto exitP;
                }
                // 找到最靠近右端，但大于该位置的时间戳.
                if (targetPos != -1)
                {
                    // The target is after every line in this window.
                    return 1;
                }
                // 如果刚好找到，则是targetPos=-1; rightIndex大于0, less than currentRecDelimiterArr.Length
                // =左端 
                // >=右端
                // 开始找到目标值的位置： <左端，>=左端且<=右端，>右端
                for (int i = 0; i < 100 && rightIndex - leftIndex > 1; i++)
                {
                    int index = (rightIndex + leftIndex) / 2;
                    int iOffset = currentRecDelimiterArr[index];
                    int iTail = currentRecDelimiters[currentRecDelimiterArr[index]];
                    int iLength = iTail - iOffset;
                    tmpBuffer = new byte[iLength];
                    Buffer.BlockCopy(targetBuffer, iOffset, tmpBuffer, 0, iLength);
                    //line is out of territory
                    if (!PickArrItemValue(tmpBuffer, out tmpValue))
                    {
                        // An unparsable midpoint moves the left bound up one line, so the next
                        // midpoint differs; the loop is capped at 100 steps.
                        leftIndex++;
                        continue;
                    }
                    if (SaveCache != null)
                    {
                        SaveCache(tmpValue, leftPos + iOffset);
                    }
                    // Exact match: both bounds land on this line and the loop ends.
                    if (targetValue.CompareTo(tmpValue) == 0)
                    {
                        leftIndex = index;
                        rightIndex = index;
                        targetPos = leftPos + iOffset;
                        break;
                    }
                    if (targetValue.CompareTo(tmpValue) > 0)
                    {
                        leftIndex = index;
                        continue;
                    }
                    if (targetValue.CompareTo(tmpValue) < 0)
                    {
                        rightIndex = index;
                        continue;
                    }
                }
                // The rightIndex line is the first line at or after the target among those
                // compared; an exact match also leaves rightIndex on the matching line.
                targetPos = leftPos + currentRecDelimiterArr[rightIndex];
                return 0;
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            // Every failure path ends here with -1, the same code as before-head, but with
            // targetPos -1; callers tell the two apart by targetPos.
            targetPos = -1;
            return -1;
        }

        public static string GetTagTimestampList(string tagName, out List<DateTime> lstTime)
        {
            string strError = "";
            lstTime = new List<DateTime>();
            try
            {
                // Rewrites tagName by ref for use as a file name; a non-empty result aborts.
                strError = AOLUtils.FileNames.HandleSpecialChaInFileName(ref tagName);
                if (strError != "") goto exitP;
                string path = Path.Combine(AppContentBase.ProjectTopDir,
                            "RawData",
                            "TagValues",
                            tagName + ".txt");
                // A missing file gives an empty list and an empty error string.
                if (!File.Exists(path)) goto exitP;
                string[] allRecords = File.ReadAllLines(path);
                DateTime lastDt = new DateTime();
                for (int i = 0; i < allRecords.Length; i++)
                {
                    // Only lines longer than 21 characters with 'Y' at QualityFieldStartPosition
                    // are considered.
                    if (allRecords[i].Length > 21 && allRecords[i][ConfigDLLAppContent.QualityFieldStartPosition] == 'Y')
                    {
                        // Fields are tab-separated; field 0 holds the timestamp, and at least four
                        // fields are required.
                        string[] tmpResult = allRecords[i].Split(AOLConstants.CharTabArray, StringSplitOptions.None);
                        DateTime dt;
                        if (tmpResult.Length >= 4 && tmpResult[0] != null && tmpResult[1] != null && tmpResult[3] != null &&
                            DateTime.TryParse(tmpResult[0], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out dt))
                        {
                            // RegularTimestamp is applied before the duplicate check, so the check
                            // compares adjusted values.
                            dt = RegularTimestamp(dt);
                            // 精确到秒，相同的记录只保留一条
                            if (dt == lastDt) continue;
                            // The check compares only with the previous kept value, so equal
                            // values that are not adjacent both stay; the order is the file's
                            // order, with no sorting.
                            lstTime.Add(dt);
                            lastDt = dt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }

        public static string GetTagFirstAndLastTimestamp(string tagName, out DateTime firstDT, out DateTime lastDT)
        {
            string strError = "";
            System.IO.FileStream fs = null;
            // Both stay default, which is DateTime.MinValue, when no qualifying line is found, and
            // the error string is still empty; an empty file gives this result.
            firstDT = new DateTime();
            lastDT = new DateTime();
            try
            {
                // Same lock as the position searches, so this scan does not run alongside them.
                lock (_objLocked)
                using (fs = OpenRawDataFile(tagName))
                {
                    if (fs == null || fs.CanSeek == false) goto exitP;
                    // 计算出每行的字节偏移量，不包括每行结尾的回车换行
                    Func<byte[], Dictionary<int, int>> GetDataRowPosition = (byte[] x) =>
                    {
                        // Same line splitter as the position searches: start offset maps to the
                        // index of the first newline character.
                        Dictionary<int, int> lineDic = new Dictionary<int, int>();
                        if (x.Length > 2)
                        {
                            if (x[0] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(1, x.Length);
                            else if (x[1] == AOLConstants.CharArrayNewLine[1])
                                lineDic.Add(2, x.Length);
                            else
                                lineDic.Add(0, x.Length);
                        }
                        else return lineDic;
                        for (int i = lineDic.FirstOrDefault().Key; i < x.Length; i++)
                        {
                            if (x[i] == AOLConstants.CharArrayNewLine[0])
                            {
                                if (i + 1 >= x.Length || x[i + 1] == AOLConstants.CharArrayNewLine[1])
                                {
                                    lineDic[lineDic.Last().Key] = i;
                                    if (i + 2 < x.Length) lineDic.Add(i + 2, x.Length);
                                }
                            }
                        }
                        return lineDic;
                    };
                    byte[] rawDataBytes;
                    Dictionary<int, int> dt2strAddresses;
                    int bufferSize = 1024;
                    // Forward scan from the start, chunk by chunk, for the first qualifying line,
                    // over at most 772 chunks.
                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                    for (int i = 0; i < 772 && fs.Position < fs.Length; i++)
                    {
                        // 读取头部的时间
                        bufferSize = Math.Min(1024, (int)(fs.Length - fs.Position));
                        rawDataBytes = new byte[bufferSize];
                        fs.Seek(fs.Position, System.IO.SeekOrigin.Begin);
                        // After Read, Position is the chunk end, which the next-chunk step below
                        // relies on.
                        fs.Read(rawDataBytes, 0, bufferSize);
                        dt2strAddresses = GetDataRowPosition(rawDataBytes);
                        // Lines are taken in the map's order. A failed TryParse resets firstDT to
                        // its default, which the found-check below relies on.
                        foreach (var dt2strAddress in dt2strAddresses)
                        {
                            string rdRecord = System.Text.Encoding.Default.GetString(rawDataBytes, dt2strAddress.Key, dt2strAddress.Value - dt2strAddress.Key);
                            if (rdRecord.Length > 21 && rdRecord[ConfigDLLAppContent.QualityFieldStartPosition] == 'Y')
                            {
                                string[] tmpResult = rdRecord.Split(AOLConstants.CharTabArray, StringSplitOptions.None);
                                if (tmpResult.Length >= 4 && tmpResult[0] != null && tmpResult[1] != null && tmpResult[3] != null &&
                                    DateTime.TryParse(tmpResult[0], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out firstDT))
                                {
                                    break;
                                }
                            }
                        }
                        // Stop once a date is found or the end of the file has been read.
                        if (firstDT != DateTime.MinValue || fs.Position == fs.Length) break;
                        // The next chunk starts at this chunk's last line: Position - (bufferSize
                        // - lastKey) equals chunkStart + lastKey, so a line cut at the edge is
                        // read whole. Example: chunk at 0 with its last line at 1000 gives a next
                        // chunk at 1000. The value is capped at Length - bufferSize.
                        fs.Seek(Math.Min(fs.Position - (bufferSize - dt2strAddresses.Last().Key), fs.Length - bufferSize), System.IO.SeekOrigin.Begin);
                    }
                    bufferSize = 1024;
                    // Backward scan from the end of the file for the last qualifying line.
                    fs.Seek(fs.Length, System.IO.SeekOrigin.Begin);
                    for (int i = 0; i < 772 && (fs.Position > 0 || i == 0); i++)
                    {
                        // 读取尾部的时间
                        bufferSize = Math.Min(1024, (int)fs.Position);
                        rawDataBytes = new byte[bufferSize];
                        fs.Seek(fs.Position - bufferSize, System.IO.SeekOrigin.Begin);
                        fs.Read(rawDataBytes, 0, bufferSize);
                        dt2strAddresses = GetDataRowPosition(rawDataBytes);
                        // Lines are visited from the highest start offset down, so the chunk's
                        // latest qualifying line wins.
                        foreach (var dt2strAddress in dt2strAddresses.OrderByDescending(pair => pair.Key))
                        {
                            string rdRecord = System.Text.Encoding.Default.GetString(rawDataBytes, dt2strAddress.Key, dt2strAddress.Value - dt2strAddress.Key);
                            if (rdRecord.Length > 21 && rdRecord[ConfigDLLAppContent.QualityFieldStartPosition] == 'Y')
                            {
                                string[] tmpResult = rdRecord.Split(AOLConstants.CharTabArray, StringSplitOptions.None);
                                if (tmpResult.Length >= 4 && tmpResult[0] != null && tmpResult[1] != null && tmpResult[3] != null &&
                                    DateTime.TryParse(tmpResult[0], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out lastDT))
                                {
                                    break;
                                }
                            }
                        }
                        // Stop once a date is found, or once this chunk began at offset 0.
                        if (lastDT != DateTime.MinValue || fs.Position <= bufferSize) break;
                        // The next chunk ends where this chunk's first line ends: chunkStart +
                        // First().Value, so a first line cut by the edge is read whole. Example:
                        // chunk [8976, 10000) with its first line ending at 30 gives a next chunk
                        // ending at 9006.
                        fs.Seek(Math.Max(fs.Position - bufferSize + dt2strAddresses.First().Value, 0), System.IO.SeekOrigin.Begin);
                    }
                    goto exitP;
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
                goto exitP;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                    fs = null;
                }
            }
            exitP:
            if (strError.Length > 0)
            {
                strError = strError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return strError;
        }
    }
}
