/*
 * Loads one raw-data file into the caller's list, creating the list if null and appending to it.
 * Lines that don't parse are skipped, qualities are normalised and the result is sorted by time.
 * Any exception is returned as text with the routine name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AOLUtils
{
    // Reader of the raw-data files: lines 0-3 tag name, description, UOM, tag type; line 4 the heading;
    // from line 5 "TimeStamp\tOnPlot\tQuality\tValue" (time in AOLTime.RawdataDTFormat, value in en-US).
    public static class TagRawData
    {
        public static string GetRawDataFromFile(string sFilePathName, TagDataType iDataType, ref List<TagRawDataPoint> lstRawDataPoints)
        {
            string sRet = "";
            if (lstRawDataPoints == null) lstRawDataPoints = new List<TagRawDataPoint>();
            try
            {
                string[] arrLines = File.ReadAllLines(sFilePathName);
                for (int i = 5; i < arrLines.Length; i++)
                {
                    string[] arrParts = arrLines[i].Split('\t');
                    // Lines with fewer than four tab fields or an unreadable time are dropped
                    // without error.
                    if (arrParts.Length < 4 || !DateTime.TryParse(arrParts[0], AOLTime.RawdataDTFormat, DateTimeStyles.None, out DateTime dt))
                        continue;
                    TagRawDataPoint x = new TagRawDataPoint
                    {
                        TimeStamp = dt,
                        OnPlot = string.Equals(arrParts[1], "Y", StringComparison.OrdinalIgnoreCase),
                        Qual = QualUtils.QualInt2C(QualUtils.QualC2Int(arrParts[2])),
                        ValueString = arrParts[3].Trim()
                    };
                    // A non-numeric value in a Float file marks the point bad, and TheValue stays
                    // 0.
                    if (iDataType == TagDataType.Float && !double.TryParse(x.ValueString, NumberStyles.Any, AOLConstants.Culture_enUS, out x.TheValue))
                        x.Qual = "B";
                    lstRawDataPoints.Add(x);
                }
                // The sort lets readers walk forward in time. List.Sort is unstable, so points
                // with equal time stamps may swap places.
                lstRawDataPoints.Sort((a, b) => a.TimeStamp.CompareTo(b.TimeStamp));
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=TagRawData.GetRawDataFromFile";
            }
            return sRet;
        }
    }
}
