/*
 * Reads tab-separated raw data records from per-tag files and turns them into time-keyed values,
 * completeness ratios, header fields and statistics. The single-tag readers look up a byte
 * position for a time, read buffers sized from TimestampRecordLength, keep lines marked 'Y' at
 * QualityFieldStartPosition and key them by RegularTimestamp. ReadTagsRawDataValue merges those
 * per-tag results by timestamp, ReadAllTagRawDataValue pages through records and converts them to
 * numbers, and AnalysisData summarizes that result. Every method here that opens a file does so
 * under the shared _objLocked lock. Each method returns an empty string on success, or the
 * exception message, stack trace and routine name on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.VisualBasic;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// Merges per-tag readings from the limited ReadTagRawDataValue overload into one map keyed
        /// by regularized timestamp and then by upper-cased tag name, and trims it to at most
        /// pieces timestamps chosen around timestamp.
        /// </summary>
        public static string ReadTagsRawDataValue(string[] tagNames, DateTime timestamp,
            DateTime lowerLimit, DateTime upperLimit,
            int pieces, out Dictionary<DateTime, Dictionary<string, Tuple<char, string>>> tagsRawDataValue)
        {
            string sRet = "";
            tagsRawDataValue = new Dictionary<DateTime, Dictionary<string, Tuple<char, string>>>();
            try
            {
                // Both early exits return success with an empty map.
                if (tagNames == null || lowerLimit > upperLimit) return sRet;

                foreach (string tagName in tagNames)
                {
                    // Null or empty names are skipped rather than reported as an error.
                    if (string.IsNullOrEmpty(tagName)) continue;

                    Dictionary<DateTime, Tuple<char, string>> tagRawDataValue;
                    // Each tag's read is capped at pieces entries, so the merged map can hold up
                    // to pieces times the tag count before the trim below. The returned string
                    // isn't checked, so a failing tag contributes whatever entries it had
                    // collected.
                    ReadTagRawDataValue(tagName, timestamp, lowerLimit, upperLimit, pieces, out tagRawDataValue);
                    if (tagRawDataValue == null || tagRawDataValue.Count == 0) continue;

                    foreach (KeyValuePair<DateTime, Tuple<char, string>> kvPair in tagRawDataValue)
                    {
                        if (!tagsRawDataValue.ContainsKey(kvPair.Key))
                            tagsRawDataValue.Add(kvPair.Key, new Dictionary<string, Tuple<char, string>>());
                        // Names are stored upper-cased, so names differing only in case share one
                        // key and only the first such tag's value at a timestamp is kept.
                        if (!tagsRawDataValue[kvPair.Key].ContainsKey(tagName.ToUpper()))
                        {
                            tagsRawDataValue[kvPair.Key].Add(tagName.ToUpper(), kvPair.Value);
                        }
                    }
                }

                // Deferred LINQ query; it is enumerated afresh each time it is used below, after
                // the merge is complete.
                var sortedPairs =
                    from tagvalue in tagsRawDataValue
                    orderby tagvalue.Key
                    select tagvalue;

                // Trim: take timestamps at or after timestamp in ascending order, then backfill
                // with the nearest earlier ones. Example with pieces 3, keys 1,2,3,4,5 and
                // timestamp 4: the forward pass takes 4 and 5, the backward pass adds 3, giving
                // 3,4,5.
                if (tagsRawDataValue.Count > pieces)
                {
                    Dictionary<DateTime, Dictionary<string, Tuple<char, string>>> tempTagValues = new Dictionary<DateTime, Dictionary<string, Tuple<char, string>>>();
                    int getPieces = 0;
                    foreach (KeyValuePair<DateTime, Dictionary<string, Tuple<char, string>>> kvPair in sortedPairs)
                    {
                        if (timestamp <= kvPair.Key)
                        {
                            tempTagValues.Add(kvPair.Key, kvPair.Value);
                            getPieces++;
                            if (getPieces >= pieces) break;
                        }
                    }

                    if (getPieces < pieces)
                    {
                        // Descending order makes the backward pass pick the earlier timestamps
                        // nearest to timestamp first.
                        sortedPairs =
                            from tagvalue in tagsRawDataValue
                            orderby tagvalue.Key descending
                            select tagvalue;

                        foreach (KeyValuePair<DateTime, Dictionary<string, Tuple<char, string>>> kvPair in sortedPairs)
                        {
                            // Strictly earlier keys only, so nothing taken by the forward pass is
                            // added twice, which would make Add throw.
                            if (timestamp > kvPair.Key)
                            {
                                tempTagValues.Add(kvPair.Key, kvPair.Value);
                                getPieces++;
                                if (getPieces >= pieces) break;
                            }
                        }
                    }

                    // Re-sorts because the backward pass inserted entries newest first; the new
                    // dictionary is filled in ascending key order.
                    tagsRawDataValue = tempTagValues.OrderBy(tagvalue => tagvalue.Key).ToDictionary(x => (x.Key), x => (x.Value));
                }
                else
                {
                    // With pieces or fewer timestamps, all are kept, rebuilt in ascending order
                    // with no filtering against timestamp.
                    tagsRawDataValue = sortedPairs.ToDictionary(x => (x.Key), x => (x.Value));
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the returned message; tagsRawDataValue keeps whatever
                // state it had reached.
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }
            // Appends the reflected type and method signature so the message names its source.
            if (sRet.Length > 0) sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// Reads up to requiredPieces valid records for one tag, scanning forward from the byte
        /// position found for timestamp with no bound but end of file. Keys are regularized
        /// timestamps; each value holds the first character of the third tab field and the whole
        /// fourth field.
        /// </summary>
        public static string ReadTagRawDataValue(string tagName, DateTime timestamp, int requiredPieces, out Dictionary<DateTime, Tuple<char, string>> rawDataValue)
        {
            string sRet = "";
            rawDataValue = new Dictionary<DateTime, Tuple<char, string>>();
            FileStream filestr = null;

            try
            {
                // _objLocked serializes this position lookup and file read with the other raw-data
                // readers in this class.
                lock (_objLocked)
                {
                    long iDS;
                    GetDSPositionByDateTime(tagName, timestamp, out iDS);
                    // A negative position means no start point was found; this returns success
                    // with an empty map.
                    if (iDS < 0) return sRet;

                    using (filestr = OpenRawDataFile(tagName))
                    {
                        // OpenRawDataFile may return null, and the Seek calls below need a
                        // seekable stream.
                        if (filestr == null || !filestr.CanSeek) return sRet;

                        int getLines = 0;
                        filestr.Seek(iDS, SeekOrigin.Begin);
                        // Reads enough for the remaining records plus 1024 bytes of slack, capped
                        // at the bytes left in the file. Example: with requiredPieces 5 and none
                        // read yet, it asks for 5 * (TimestampRecordLength + 21) + 1024 bytes.
                        int readlength = Math.Min((ConfigDLLAppContent.TimestampRecordLength + 21) * (requiredPieces - getLines) + 1024, (int)(filestr.Length - filestr.Position));
                        byte[] Buf = new byte[readlength];
                        filestr.Read(Buf, 0, readlength);
                        // At most 10 buffers are read, so a long run of rejected lines can end the
                        // scan with fewer than requiredPieces records.
                        for (int iTimes = 0; iTimes < 10 && getLines < requiredPieces; iTimes++)
                        {
                            // The last split piece may be a record cut by the read boundary; if it
                            // still passes the checks it is stored, and the re-read of the full
                            // line after the rewind below overwrites it through the else branch.
                            string[] lines = Encoding.Default.GetString(Buf).Split(AOLUtils.AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                            for (int idx = 0; idx < lines.Length; idx++)
                            {
                                // Only lines long enough and carrying 'Y' at
                                // QualityFieldStartPosition are parsed; all others, including
                                // blank pieces from the split, are skipped.
                                if (lines[idx].Length > QualityFieldStartPosition + 1 && lines[idx][ConfigDLLAppContent.QualityFieldStartPosition] == 'Y')
                                {
                                    string[] parts = lines[idx].Split(AOLUtils.AOLConstants.CharTabArray, StringSplitOptions.None);
                                    DateTime dTmp;
                                    if (parts.Length >= 4 && parts[0] != null && parts[1] != null && parts[3] != null)
                                    {
                                        // Lines whose first field doesn't parse with
                                        // RawdataDTFormat are skipped silently.
                                        if (DateTime.TryParse(parts[0], AOLUtils.AOLTime.RawdataDTFormat, DateTimeStyles.None, out dTmp))
                                        {
                                            // Several raw times can map to one regularized
                                            // timestamp; only a new key counts toward
                                            // requiredPieces, and a repeated key is replaced so
                                            // the latest line read wins.
                                            dTmp = RegularTimestamp(dTmp);
                                            if (!rawDataValue.ContainsKey(dTmp))
                                            {
                                                // Checked before adding so the map never exceeds
                                                // requiredPieces; the break ends only this buffer's
                                                // scan and the loop condition then ends the outer
                                                // loop.
                                                if (getLines >= requiredPieces) break;
                                                rawDataValue.Add(dTmp, new Tuple<char, string>(parts[2][0], parts[3]));
                                                getLines++;
                                            }
                                            else rawDataValue[dTmp] = new Tuple<char, string>(parts[2][0], parts[3]);
                                        }
                                    }
                                }
                            }

                            if (filestr.Position >= filestr.Length) break;

                            // Rewinds by the length of the last split piece so the next buffer
                            // starts at the beginning of a record that may have been cut in two.
                            filestr.Seek(filestr.Position - lines.Last().Length, SeekOrigin.Begin);

                            // Recomputed with the smaller remaining count, so later buffers shrink
                            // as records accumulate.
                            readlength = Math.Min((ConfigDLLAppContent.TimestampRecordLength + 21) * (requiredPieces - getLines) + 1024, (int)(filestr.Length - filestr.Position));
                            Buf = new byte[readlength];
                            filestr.Read(Buf, 0, readlength);
                        }
                    } // using FileStream yields
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }
            finally
            {
                // filestr still refers to the stream after the using block, so this disposes it a
                // second time, which FileStream tolerates.
                if (filestr != null)
                {
                    filestr.Dispose();
                    filestr = null;
                }
            }

            if (sRet.Length > 0) sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// Reads up to requiredPieces valid records for one tag near timestamp, confined to the
        /// byte range found for lowerLimit and upperLimit: first forward from timestamp's position
        /// toward upperLimit, then, if still short, backward toward lowerLimit.
        /// </summary>
        public static string ReadTagRawDataValue(string tagName, DateTime timestamp, DateTime lowerLimit, DateTime upperLimit,
                                                 int requiredPieces, out Dictionary<DateTime, Tuple<char, string>> rawDataValue)
        {
            string sRet = "";
            rawDataValue = new Dictionary<DateTime, Tuple<char, string>>();
            FileStream filestr = null;

            try
            {
                lock (_objLocked)
                {
                    if (lowerLimit > upperLimit) return sRet;

                    // Returns empty when TimestampOnplotClass holds no timestamps, before any
                    // position lookup.
                    if (TimestampOnplotClass.TimeStampsOnplotCount == 0) return sRet;

                    long iDS, lowerDS, upperDS;
                    long[] dsposarr;
                    // One lookup resolves three positions, range start, range end and start point,
                    // each time first passed through RegularedTimestampLowerLimit or
                    // RegularedTimestampUpperLimit.
                    GetDSPositionsByDateTimes(tagName, new[] {
                        RegularedTimestampLowerLimit(lowerLimit),
                        RegularedTimestampUpperLimit(upperLimit),
                        RegularedTimestampLowerLimit(timestamp) }, out dsposarr);
                    lowerDS = dsposarr[0];
                    upperDS = dsposarr[1];
                    iDS = dsposarr[2];
                    // Only the start point must exist; a negative range start is clamped to the
                    // file start below.
                    if (iDS < 0) return sRet;

                    using (filestr = OpenRawDataFile(tagName))
                    {
                        if (filestr == null || !filestr.CanSeek) return sRet;

                        if (lowerDS < 0) lowerDS = 0;
                        // A start point outside the range yields an empty map; a negative upperDS
                        // also ends here, since iDS is non-negative by now.
                        if (iDS < lowerDS || iDS > upperDS) return sRet;

                        int getLines = 0;
                        filestr.Seek(iDS, SeekOrigin.Begin);
                        // Same sizing as the other overload, but capped at upperDS so forward
                        // reads never pass the range end.
                        int readlength = Math.Min((TimestampRecordLength + 21) * (requiredPieces - getLines)
                                                  + 1024, (int)(upperDS - filestr.Position));
                        byte[] Buf = new byte[readlength];
                        filestr.Read(Buf, 0, readlength);
                        // Besides this iteration cap, the loop ends when the read reaches upperDS
                        // or enough records are held.
                        for (int iTimes = 0; iTimes < 672 * requiredPieces + 100; iTimes++)
                        {
                            string[] lines = Encoding.Default.GetString(Buf).Split(AOLUtils.AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                            for (int idx = 0; idx < lines.Length; idx++)
                            {
                                if (lines[idx].Length > QualityFieldStartPosition + 1 && lines[idx][QualityFieldStartPosition] == 'Y')
                                {
                                    string[] parts = lines[idx].Split(AOLUtils.AOLConstants.CharTabArray, StringSplitOptions.None);
                                    DateTime dTmp;
                                    if (parts.Length >= 4 && parts[0] != null && parts[1] != null && parts[3] != null)
                                    {
                                        if (!DateTime.TryParse(parts[0], AOLUtils.AOLTime.RawdataDTFormat, DateTimeStyles.None, out dTmp))
                                            continue;

                                        // The raw time, before regularization, is compared to
                                        // upperLimit; a later record ends this buffer's scan, and
                                        // the check after the inner loop decides whether to read
                                        // on.
                                        if (dTmp > upperLimit) break;

                                        dTmp = RegularTimestamp(dTmp);

                                        // New keys count toward requiredPieces; a repeated key is
                                        // overwritten by the later line, as in the other overload.
                                        if (!rawDataValue.ContainsKey(dTmp))
                                        {
                                            if (getLines >= requiredPieces) break;
                                            rawDataValue.Add(dTmp, new Tuple<char, string>(parts[2][0], parts[3]));
                                            getLines++;
                                        }
                                        else rawDataValue[dTmp] = new Tuple<char, string>(parts[2][0], parts[3]);
                                    }
                                }
                            }

                            // Otherwise rewinds to the possibly cut last piece and reads the next
                            // buffer, capped at upperDS.
                            if (filestr.Position >= upperDS || getLines >= requiredPieces)
                                break;
                            
                            filestr.Seek(filestr.Position - lines.Last().Length, SeekOrigin.Begin);

                            readlength = Math.Min((TimestampRecordLength + 21)
                                                  * (requiredPieces - getLines) + 1024, (int)(upperDS - filestr.Position));
                            filestr.Seek(filestr.Position, SeekOrigin.Begin);
                            Buf = new byte[readlength];
                            filestr.Read(Buf, 0, readlength);
                        }

                        // Backward pass: fills the remaining count from records before the start
                        // point, nearest first.
                        if (getLines < requiredPieces)
                        {
                            filestr.Seek(iDS, SeekOrigin.Begin);
                            // The buffer ends exactly at iDS and is capped at iDS - lowerDS so it
                            // never starts before the range start. Example: with iDS 5000, lowerDS
                            // 4800 and a larger formula value, 200 bytes are read from 4800.
                            readlength = Math.Min((ConfigDLLAppContent.TimestampRecordLength + 21) * (requiredPieces - getLines) + 1024, (int)(iDS - lowerDS));
                            filestr.Seek(iDS - readlength, SeekOrigin.Begin);
                            Buf = new byte[readlength];
                            filestr.Read(Buf, 0, readlength);
                            for (int iTimes = 0; iTimes < 672 * requiredPieces + 100; iTimes++)
                            {
                                string[] lines = Encoding.Default.GetString(Buf).Split(AOLUtils.AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                                // Lines are walked from last to first, so records closest to the
                                // start point are taken first.
                                for (int idx = lines.Length - 1; idx >= 0; idx--)
                                {
                                    if (lines[idx].Length > QualityFieldStartPosition + 1 && lines[idx][QualityFieldStartPosition] == 'Y')
                                    {
                                        string[] parts = lines[idx].Split(AOLUtils.AOLConstants.CharTabArray, StringSplitOptions.None);
                                        DateTime dTmp;
                                        if (parts.Length >= 4 && parts[0] != null && parts[1] != null && parts[3] != null)
                                        {
                                            if (DateTime.TryParse(parts[0], AOLUtils.AOLTime.RawdataDTFormat, DateTimeStyles.None, out dTmp))
                                            {
                                                dTmp = RegularTimestamp(dTmp);
                                                // Existing keys are left untouched here, so
                                                // forward-pass values take precedence, and no
                                                // time-limit check is made on these records.
                                                if (!rawDataValue.ContainsKey(dTmp))
                                                {
                                                    getLines++;
                                                    rawDataValue.Add(dTmp, new Tuple<char, string>(parts[2][0], parts[3]));
                                                    // Counting happens before the check, so the record
                                                    // that reaches requiredPieces is still stored.
                                                    if (getLines >= requiredPieces) break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // After Read, Position minus readlength is this buffer's start;
                                // reaching lowerDS means the whole range start has been scanned.
                                if (filestr.Position - readlength <= lowerDS || getLines >= requiredPieces) break;

                                // Moves to the end of the buffer's first piece, which may be a cut
                                // record, so the next buffer ends there and holds that record
                                // whole. Example: a buffer starting at 4000 whose first piece is
                                // 30 characters makes the next buffer end at 4030.
                                filestr.Seek(filestr.Position - readlength + lines[0].Length, SeekOrigin.Begin);

                                // Capped at the distance back to lowerDS; the stream then steps
                                // back by that length so the read ends at the position just set.
                                readlength = Math.Min((ConfigDLLAppContent.TimestampRecordLength + 21) * (requiredPieces - getLines) + 1024, (int)(filestr.Position - lowerDS));
                                filestr.Seek(filestr.Position - readlength, SeekOrigin.Begin);
                                Buf = new byte[readlength];
                                filestr.Read(Buf, 0, readlength);
                            }
                        }
                    } // using FileStream yields
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }
            finally
            {
                if (filestr != null)
                {
                    filestr.Dispose();
                    filestr = null;
                }
            }

            if (sRet.Length > 0) sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// For each requested time, computes the share of tagsName whose file holds, at the
        /// position found for that time, a record whose regularized time equals the regularized
        /// request. Results go into completeness by regularized time; existing keys are overwritten
        /// and other keys kept.
        /// </summary>
        public static string GetRawDataCompleteness(string[] tagsName, DateTime[] timestamps, ref Dictionary<DateTime, double> completeness)
        {
            string sRet = "";
            long[] iDS;
            byte[] Buf;
            FileStream filestr = null;
            try
            {
                lock (_objLocked)
                {
                    // One match counter per requested timestamp, summed across all tags.
                    int[] equalTagNums = new int[timestamps.Length];
                    if (completeness == null) completeness = new Dictionary<DateTime, double>();

                    DateTime[] localTimestamps = new DateTime[timestamps.Length];
                    DateTime[] lowerTimestamps = new DateTime[timestamps.Length];
                    for (int i = 0; i < timestamps.Length; i++)
                    {
                        // A match must equal the regularized time, while the position lookup
                        // receives the lower-limit time.
                        localTimestamps[i] = RegularTimestamp(timestamps[i]);
                        lowerTimestamps[i] = RegularedTimestampLowerLimit(timestamps[i]);
                    }

                    foreach (string tagName in tagsName)
                    {
                        // A lookup error stops the whole run, and completeness is then left
                        // unchanged because the write-back below needs an empty sRet.
                        sRet = GetDSPositionsByDateTimes(tagName, lowerTimestamps, out iDS);
                        if (sRet.Length > 0) break;

                        using (filestr = OpenRawDataFile(tagName))
                        {
                            // A tag without a readable file contributes no matches but still
                            // counts in the denominator.
                            if (filestr == null || !filestr.CanSeek) continue;

                            for (int tidx = 0; tidx < iDS.Length; tidx++)
                            {
                                // Only strictly positive positions are read, so a position of 0
                                // counts as no match, like a negative one.
                                if (iDS[tidx] > 0)
                                {
                                    // Exactly one record length is read at the position and only
                                    // its time is examined; its quality field isn't checked.
                                    Buf = new byte[ConfigDLLAppContent.TimestampRecordLength];
                                    filestr.Seek(iDS[tidx], SeekOrigin.Begin);
                                    filestr.Read(Buf, 0, ConfigDLLAppContent.TimestampRecordLength);

                                    DateTime dt;
                                    if (GetDateTimeofRawDataLine(Buf, out dt))
                                    {
                                        dt = RegularTimestamp(dt);
                                        if (localTimestamps[tidx].Equals(dt)) equalTagNums[tidx]++;
                                    }
                                }
                            }
                        } // using FileStream yields
                    }

                    if (sRet.Length == 0)
                    {
                        for (int i = 0; i < timestamps.Length; i++)
                        {
                            DateTime k = RegularTimestamp(timestamps[i]);
                            if (completeness.Keys.Contains(k))
                            {
                                // Example: 4 tags with 3 matches at one time gives 0.75. An empty
                                // tagsName gives 0 / 0, which is NaN for doubles. Duplicate
                                // requested times share one key, so the later index's value is
                                // kept.
                                completeness[k] = (double)equalTagNums[i] / (double)tagsName.Length;
                            }
                            else completeness.Add(k, (double)equalTagNums[i] / (double)tagsName.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }
            finally
            {
                // filestr holds only the last stream opened in the loop, each of which its using
                // block already disposed.
                if (filestr != null)
                {
                    filestr.Dispose();
                    filestr = null;
                }
            }

            if (sRet.Length > 0) sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// Returns the first four lines of the tag's raw data file, trimmed, in the four out
        /// parameters in order; a missing or unseekable file leaves all four empty and returns
        /// success.
        /// </summary>
        public static string ReadTagRawDataInfo(string tagName, out string sOriTagName, out string sDescription, out string sUOM, out string sTagtype)
        {
            string sRet = "";
            FileStream filestr = null;
            sOriTagName = string.Empty;
            sDescription = string.Empty;
            sUOM = string.Empty;
            sTagtype = string.Empty;

            try
            {
                lock (_objLocked)
                {
                    using (filestr = OpenRawDataFile(tagName))
                    {
                        if (filestr == null || !filestr.CanSeek) return sRet;

                        byte[] Buf = new byte[2048];
                        filestr.Seek(0, SeekOrigin.Begin);
                        // Only the first 2048 bytes are decoded, so the four header lines must fit
                        // in them; fewer than four lines makes the indexing below throw, which is
                        // reported through the returned string.
                        filestr.Read(Buf, 0, 2048);
                        string[] lines = Encoding.Default.GetString(Buf).Split(AOLUtils.AOLConstants.StringArrayNewLine, StringSplitOptions.None);

                        sOriTagName = lines[0].Trim();
                        sDescription = lines[1].Trim();
                        sUOM = lines[2].Trim();
                        sTagtype = lines[3].Trim();
                    } // using FileStream yields
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }
            finally
            {
                if (filestr != null)
                {
                    filestr.Dispose();
                    filestr = null;
                }
            }

            if (sRet.Length > 0) sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// Reads every record of every tag by paging, then converts each tag's value strings to
        /// doubles keyed by timestamp. Output keys are the names as given in tagsName; a value that
        /// doesn't parse is stored as 1e+35, which AnalysisData treats as invalid.
        /// </summary>
        public static string ReadAllTagRawDataValue(string[] tagsName, out IDictionary<string, IDictionary<DateTime, (char quality, double value)>> dicTagQuaValPairs)
        {
            Tuple<char, string> tagValue;
            string sRet = string.Empty;
            dicTagQuaValPairs = new Dictionary<string, IDictionary<DateTime, (char quality, double value)>>();

            try
            {
                // Page size; a page shorter than this ends the paging.
                int requiredlines = 1000;
                Dictionary<DateTime, Dictionary<string, Tuple<char, string>>> dicTagsRawDataValue;
                Dictionary<DateTime, Dictionary<string, Tuple<char, string>>> all = new Dictionary<DateTime,Dictionary<string,Tuple<char,string>>>();
                IDictionary<DateTime, (char quality, double value)> tagData;

                // First time tm is DateTime.Min
                DateTime tm = DateTime.MinValue;
                for (; ; )
                {
                    // Requests up to requiredlines timestamps starting at tm across all tags; an
                    // error ends the paging and skips the conversion.
                    sRet = ReadTagsRawDataValue(tagsName, tm, requiredlines, out dicTagsRawDataValue);
                    if (sRet.Length > 0) break;

                    foreach (KeyValuePair<DateTime, Dictionary<string, Tuple<char, string>>> pair in dicTagsRawDataValue)
                    {
                        // pair.Key is DateTime, pair.Value is Dictionary of Tag Value
                        all.Add(pair.Key, pair.Value);
                        // tm ends as the last key enumerated from the page.
                        tm = pair.Key;
                    }

                    // A short page means the data is exhausted.
                    if (dicTagsRawDataValue.Keys.Count() < requiredlines) break;

                    // The next page starts 1 ms after the last timestamp so it isn't fetched
                    // again; all.Add would throw if a key came back twice.
                    tm = tm.AddMilliseconds(1);
                }

                if (sRet.Length == 0)
                {
                    foreach(string tagName in tagsName)
                    {
                        // Every timestamp in all must hold a value for every tag; a missing
                        // upper-cased name makes the indexer throw and the method returns that
                        // error.
                        tagData = all
                        .ToDictionary(
                            x => (x.Key),
                            x => 
                            {
                                tagValue = x.Value[tagName.ToUpper()];

                                // No format provider is passed, so parsing follows the current
                                // culture's number format.
                                if (double.TryParse(tagValue.Item2, out double d))
                                    return (quality: tagValue.Item1, value: d);
                                else
                                    return (quality: tagValue.Item1, value: 1e+35);
                            }
                        );
                        // A name repeated in tagsName makes this Add throw.
                        dicTagQuaValPairs.Add(tagName, tagData);
                    }
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }

            if (sRet.Length > 0)
                sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }

        /// <summary>
        /// Computes per-tag summary statistics and pairwise correlation coefficients from
        /// ReadAllTagRawDataValue output, treating 1e+35 as a missing value.
        /// </summary>
        public static string AnalysisData(IDictionary<string, IDictionary<DateTime, (char quality, double value)>> dicTagQuaValPairs,
            out IDictionary<string, (double min, double max, double std, double mean, double badqpercent)> dicSummary,
            out IDictionary<string, IList<double>> dicCorrCoef)
        {
            string sTagName, sTagName2;
            double dMin, dMax, dStd, dAvg, dNum, dQCount, dCorr;
            string sRet = string.Empty;
            ICollection<string> tagNameCol;
            ICollection<(char qc, double val)> tagQV;

            dicSummary = new Dictionary<string, (double min, double max, double std, double mean, double badqpercent)>();
            dicCorrCoef = new Dictionary<string, IList<double>>();

            (double min, double max, double std, double mean, double badqpercent) tagSummary1, tagSummary2;

            try
            {
                tagNameCol = dicTagQuaValPairs.Keys;

                foreach (string key in tagNameCol)
                {
                    tagQV = dicTagQuaValPairs[key].Values;
                    // dNum counts every entry, valid or not, and is the denominator of the
                    // bad-quality share.
                    dNum = tagQV.Count();

                    // DefaultIfEmpty keeps Max and Average from throwing when no valid value
                    // exists; max and mean are then 1e+35 and std is 0.
                    var validVals = tagQV.Where(x => x.val != 1e+35).Select(x => x.val).DefaultIfEmpty(1e+35).ToList();

                    // Min is taken over all entries, 1e+35 included, so it equals 1e+35 only when
                    // no smaller value exists; a tag with no entries makes it throw.
                    dMin = tagQV.Min(x => x.val);

                    dMax = validVals.Max();

                    dAvg = validVals.Average();

                    // Population standard deviation, dividing by the count. Example: valid values
                    // 2 and 4 give mean 3 and std 1.
                    dStd = Math.Sqrt(validVals.Average(v => Math.Pow(v - dAvg, 2)));

                    // A fraction from 0 to 1, not a percentage: entries with quality 'B' or value
                    // 1e+35 over all entries. Example: one 'B' and one 1e+35 among 4 entries gives
                    // 0.5.
                    dQCount = (double)tagQV.Count(x => x.qc == 'B' || x.val == 1e+35) / dNum;

                    dicSummary.Add(key, (dMin, dMax, dStd, dAvg, dQCount));
                }

                // Builds a lower-triangular result: tag i gets coefficients against tags 0 to i -
                // 1 in key order. Example with keys A, B, C: A gets an empty list, B gets
                // [r(B,A)], C gets [r(C,A), r(C,B)].
                for (int i = 0; i < tagNameCol.Count; i++)
                {
                    sTagName = tagNameCol.ElementAt(i);
                    tagSummary1 = dicSummary[sTagName];
                    tagQV = dicTagQuaValPairs[sTagName].Values;
                    List<double> listRet = new List<double>();

                    for(int j=0; j<i; j++)
                    {
                        sTagName2 = tagNameCol.ElementAt(j);
                        tagSummary2 = dicSummary[sTagName2];
                        var tagQV2 = dicTagQuaValPairs[sTagName2].Values;

                        // Zip pairs entries by position, not by timestamp, and stops at the
                        // shorter sequence, so both tags must list the same timestamps in the same
                        // order, as when both come from one ReadAllTagRawDataValue call; pairs
                        // with a 1e+35 on either side are dropped.
                        var validPairs = tagQV.Zip(tagQV2, (x, y) => (a: x.val, b: y.value)).Where(p => p.a != 1e+35 && p.b != 1e+35).ToList();
                        // Pearson-style ratio, centered on each tag's mean over all its valid
                        // values rather than the mean of the retained pairs.
                        dCorr = validPairs.Sum(p => (p.a - tagSummary1.mean) * (p.b - tagSummary2.mean));
                        // When no pairs remain, or one tag's retained values all equal its mean,
                        // this is 0 / 0 and the coefficient is NaN rather than an exception.
                        dCorr /= Math.Sqrt(validPairs.Sum(p => Math.Pow(p.a - tagSummary1.mean, 2))
                                         * validPairs.Sum(p => Math.Pow(p.b - tagSummary2.mean, 2)));

                        listRet.Add(dCorr);
                    }

                    dicCorrCoef.Add(sTagName, listRet);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Constants.vbCrLf + ex.StackTrace;
            }

            if (sRet.Length > 0)
                sRet += Constants.vbCrLf + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }
    };
}
