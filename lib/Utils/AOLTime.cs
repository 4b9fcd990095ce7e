/*
 * Time formatting and conversion for the project's files and folders: fixed, culture-independent
 * formats for raw-data timestamps, conditioned-dataset names, file-name suffixes and history
 * folder names; rounding of OLE automation dates to whole seconds; and the index range of a time
 * list that falls within a requested window. Errors come back as strings that are empty on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AOLUtils
{
    public static class AOLTime
    {
        /// <summary>
        /// Minute precision: two datasets named in the same minute get the same name, and
        /// ConditionedDataFileNameToDateTime accepts only this exact pattern.
        /// </summary>
        private const string kConditionedDataFileNameFormat = "yyyy_MM_dd_HH_mm";

        // Timestamps in raw-data files: "yyyy-MM-dd HH:mm:ss" (19 characters), as provider for ToString/Parse.
        public static readonly DateTimeFormatInfo RawdataDTFormat = CreateRawdataDTFormat();

        private static DateTimeFormatInfo CreateRawdataDTFormat()
        {
            // The invariant culture's format info is read-only, so a clone is changed. Without a
            // format string, ToString with this provider uses the short date and long time
            // patterns set here.
            DateTimeFormatInfo dtfi = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
            dtfi.DateSeparator = "-";
            dtfi.TimeSeparator = ":";
            dtfi.ShortDatePattern = "yyyy-MM-dd";
            dtfi.LongTimePattern = "HH:mm:ss";
            dtfi.ShortTimePattern = "HH:mm";
            return dtfi;
        }

        // a time stamp that names a file once its ':' are replaced (SaveRTInfo): no '/'
        public static string AOLTimeStampEnUS()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", AOLConstants.Culture_enUS);
        }

        public static string TimeAsFileFolderNameSuffix()
        {
            // Fixed-width digits from the year down to the millisecond, so these suffixes sort by
            // time as plain text.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }

        public static string ToConditionedDataFileName(DateTime dt)
        {
            return dt.ToString(kConditionedDataFileNameFormat, CultureInfo.InvariantCulture);
        }

        public static string ConditionedDataFileNameToDateTime(string sFileName, out DateTime dt)
        {
            if (DateTime.TryParseExact((sFileName ?? "").Trim(), kConditionedDataFileNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return "";
            return string.Format(AOLLocalization.Properties.Resources.DatasetNameNotRecognized, sFileName);
        }

        // OLE automation date to DateTime, to the whole second: down for a start time, up for an end time.
        public static string DoubleToDateTime(double dOADate, DoubleToDateTimeOptionEnum iOption, out DateTime dt)
        {
            dt = DateTime.MinValue;
            try
            {
                DateTime dtRaw = DateTime.FromOADate(dOADate);
                // The value is floored to the second and then rounded up when needed; a remainder
                // of 1 ms or less counts as none. For a start, ...:00.400 gives ...:00 and
                // ...:00.999 gives ...:01. For an end, ...:00.400 gives ...:01 and ...:00.001
                // stays ...:00. An out-of-range date returns the exception message with dt left at
                // MinValue.
                long lTicks = dtRaw.Ticks - dtRaw.Ticks % TimeSpan.TicksPerSecond;
                if (iOption == DoubleToDateTimeOptionEnum.End && dtRaw.Ticks - lTicks > TimeSpan.TicksPerMillisecond)
                    lTicks += TimeSpan.TicksPerSecond;
                else if (iOption != DoubleToDateTimeOptionEnum.End && TimeSpan.TicksPerSecond - (dtRaw.Ticks - lTicks) <= TimeSpan.TicksPerMillisecond)
                    lTicks += TimeSpan.TicksPerSecond;
                dt = new DateTime(lTicks);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        // "MM/dd/yyyy HH:mm:ss.fff ModelName" -> "yyyy_MM_dd_HH_mm_ss_fff_ModelName" (a history sub-folder name).
        public static string DateTimeWithMSEnUSModelName2DirName(string sDateTimeWithMSEnUSBlankModelName)
        {
            // The text is split into at most three parts, so a model name with spaces stays whole,
            // and its extension is dropped. Fewer than two parts, or a date and time that do not
            // parse, give an empty string rather than an error.
            string[] arr = (sDateTimeWithMSEnUSBlankModelName ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string sModel = arr.Length > 2 ? Path.GetFileNameWithoutExtension(arr[2].Trim()) : "";
            if (arr.Length < 2 || !DateTime.TryParse(arr[0] + " " + arr[1], AOLConstants.Culture_enUS, DateTimeStyles.None, out DateTime dt))
                return "";
            string sDir = dt.ToString("yyyy_MM_dd_HH_mm_ss_fff", CultureInfo.InvariantCulture);
            return sModel.Length > 0 ? sDir + "_" + sModel : sDir;
        }

        // Index range of lstTime (sorted) that falls within [dtStart, dtEnd].
        public static string GetActualStartAndEndTime(DateTime dtStart, DateTime dtEnd, List<DateTime> lstTime,
            out DateTime dtActualStart, out DateTime dtActualEnd, out int idxActualStart, out int idxActualEnd)
        {
            dtActualStart = dtStart;
            dtActualEnd = dtEnd;
            // These are linear searches; the range means a window only if the list is sorted. With
            // 08:00, 09:00, 10:00 and 08:30–09:30, both indexes are 1. With 09:10–09:50 the start
            // (2) falls after the end (1), so NotFound is returned and the outputs keep the
            // requested times.
            idxActualStart = lstTime.FindIndex(t => t >= dtStart);
            idxActualEnd = lstTime.FindLastIndex(t => t <= dtEnd);
            if (idxActualStart < 0 || idxActualEnd < idxActualStart)
                return string.Format(AOLLocalization.Properties.Resources.NotFound, dtStart.ToString(RawdataDTFormat) + " - " + dtEnd.ToString(RawdataDTFormat));
            dtActualStart = lstTime[idxActualStart];
            dtActualEnd = lstTime[idxActualEnd];
            return "";
        }
    }
}
