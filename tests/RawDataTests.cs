/*
 * Runs the raw-data members of the host against tag value files in RawData/TagValues, filled from
 * Excel-style datasets or from a historian export. Each file has four info lines, a
 * TimeStamp/OnPlot/Quality/Value header, then one tab-separated record per line. Records marked Y
 * are on plots, and RawData/TimeStampsOnplot.txt counts how many tags have each on-plot timestamp.
 * Printed dates read MM/dd/yyyy and qualities Good and Bad read G and B.
 */
using System.IO;
using Xunit;

// Plant raw data (tag value files), timestamps on plots and pattern search, through the host.
public class RawDataTests
{
    /// <summary>
    /// Shorthands so that calls here need no HostRun prefix.
    /// </summary>
    const string Pw = HostRun.Pw;
    static string Call(string p, string m, params string[] a) => HostRun.Call(p, m, a);

    // two Excel-style datasets of 3-minute averages: 3 points each, the last one on plots
    static string ImportExcel(string p)
    {
        // A TagName header line followed by the two tag names.
        Assert.Equal("", Call(p, "AddNewTags", Pw, "", "TagName\r\nFI101\r\nTI102\r\n").Trim());
        // A dataset line holds a name, start, end and interval. A tag line holds name,
        // description, units and type, then one value and quality per dataset, separated by ¶.
        return Call(p, "ExcelDatasetsToTagValueFiles",
            "ds1;2026-12-01 08:00:00;2026-12-01 09:00:00;0.05;n1;;;True\r\nds2;2026-12-01 10:00:00;2026-12-01 11:00:00;0.05;n2;;;True\r\n",
            "FI101;Feed flow;t/h;FI;;10.5\tGood\u00b611.5\tGood\r\nTI102;Temp;C;TI;;300\tGood\u00b6310\tBad\r\n").Trim();
    }

    [Fact]
    public void ExcelDatasetsBecomeTagValueFilesReadBack()
    {
        string p = NewProject();
        Assert.Equal("", ImportExcel(p));
        string[] lines = File.ReadAllLines(Path.Combine(p, "RawData", "TagValues", "TI102.txt"));
        // TI102's file begins with its info lines and header, and then ds1's first record at
        // 08:00, which is off the plot.
        Assert.Equal(new[] { "TI102", "Temp", "C", "TI", "TimeStamp\tOnPlot\tQuality\tValue", "2026-12-01 08:00:00\tN\tGood\t300" }, lines[..6]);
        // ds2's on-plot record at 10:03 is the file's last line and keeps the Bad quality.
        Assert.Equal("2026-12-01 10:03:00\tY\tBad\t310", lines[^1]);
        Assert.Contains("sOriTagName = TI102\nsDescription = Temp\nsUOM = C\nsTagtype = TI", Call(p, "ReadTagRawDataInfo", "TI102").Replace("\r", ""));
        Assert.Contains("bHaveFile = True", Call(p, "TagRawDataFileExist", "FI101"));
        // GetFirstLastTimeStamps gives the start of ds1 and the end of ds2, while FI101's first
        // and last on-plot records are at 08:03 and 10:03.
        Assert.Contains("sFirstTimeStamp = 2026-12-01 08:00:00\nsLastTimeStamp = 2026-12-01 11:00:00", Call(p, "GetFirstLastTimeStamps").Replace("\r", ""));
        Assert.Contains("firstDT = 12/01/2026 08:03:00\nlastDT = 12/01/2026 10:03:00", Call(p, "GetTagFirstAndLastTimestamp", "FI101").Replace("\r", ""));
        // on-plot values only, from the first on-plot timestamp on; with limits, those within them
        Assert.Contains("(2 items)\n  12/01/2026 08:03:00 = (G, 10.5)\n  12/01/2026 10:03:00 = (G, 11.5)", Call(p, "ReadTagRawData", "FI101", "2026-12-01T08:03:00", "5").Replace("\r", ""));
        // Starting from 10:00, only the 10:03 record remains, with each tag's own quality.
        Assert.Contains("(1 items)\n  12/01/2026 10:03:00 = {FI101: (G, 11.5), TI102: (B, 310)}", Call(p, "ReadTagsRawData", "FI101,TI102", "2026-12-01T10:00:00", "5").Replace("\r", ""));
        Assert.Contains("(1 items)\n  12/01/2026 08:03:00 = {FI101: (G, 10.5), TI102: (G, 300)}",
            Call(p, "ReadTagsRawData", "FI101,TI102", "2026-12-01T10:03:00", "2026-12-01T08:00:00", "2026-12-01T10:02:00", "2").Replace("\r", ""));
        string s = Call(p, "ReadAllTagRawDataValue", "FI101,TI102");
        Assert.Contains("TI102 = {12/01/2026 08:03:00: (G, 300), 12/01/2026 10:03:00: (B, 310)}", s);
        // min, max, std, mean, share of bad values; correlation with the tags before
        s = Call(p, "AnalysisData", "FI101={2026-12-01T08:03:00=(G,10.5),2026-12-01T10:03:00=(G,11.5)},TI102={2026-12-01T08:03:00=(G,300),2026-12-01T10:03:00=(B,310)}");
        // FI101 has min 10.5, max 11.5, std 0.5 (each value 0.5 from the mean), mean 11 and no bad
        // values. TI102 has std 5, mean 305 and one bad value in two, 0.5.
        Assert.Contains("FI101 = (10.5, 11.5, 0.5, 11, 0)", s);
        Assert.Contains("TI102 = (300, 310, 5, 305, 0.5)", s);
        // Two points that rise together give TI102 a correlation of 1 with FI101.
        Assert.Contains("TI102 = [1]", s);
        // The 1e+35 value stays out of min, max, std and mean, yet counts in the last share: 1 of
        // 3 gives 0.33.
        Assert.Contains("FI101 = (10.5, 11.5, 0.5, 11, 0.33", Call(p, "AnalysisData", "FI101={2026-12-01T08:03:00=(G,10.5),2026-12-01T09:03:00=(G,1e+35),2026-12-01T10:03:00=(G,11.5)}"));
        // The plot read returns the file's lines as they stand, header included.
        Assert.Contains("FI101 = [FI101, Feed flow, t/h, FI, TimeStamp\tOnPlot\tQuality\tValue, 2026-12-01 08:00:00\tN\tGood\t10.5,", Call(p, "ReadTagRawDataForPlot", "FI101"));
        // Updating recomputes the range from the tag records: 08:00 is the earliest record and
        // 10:03 the latest.
        Assert.Contains("sFirstTimeStamp = 12/01/2026 08:00:00\nsLastTimeStamp = 12/01/2026 10:03:00",
            (Call(p, "UpdateFileFirstLastTimeStamps") + Call(p, "GetFirstLastTimeStamps")).Replace("\r", ""));
    }

    // a dataset imported again, with the end-time list kept, replaces its value and keeps the tag's file
    [Fact]
    public void ReimportedDatasetReplacesItsValueAndKeepsTheTagFile()
    {
        string p = NewProject();
        // Creates the dataset end-time list that ImportExcel then fills.
        Assert.Equal("", Call(p, "AveragePeriodIntervalToFile", Path.Combine(p, "RawData", "DataFiles", "RawDataFromExcel_and_NoSSD.txt"), "1", "1").Trim());
        Assert.Equal("", ImportExcel(p));
        Assert.Equal("", Call(p, "ExcelDatasetsToTagValueFiles", "ds2;2026-12-01 10:00:00;2026-12-01 11:00:00;0.05;n2;;;True\r\n", "FI101;Feed flow;t/h;FI;;12.5\tGood\r\n").Trim());
        // With the list present, the on-plot record sits at the dataset's end time, 11:00, and the
        // new value 12.5 replaces the old one.
        Assert.Equal("2026-12-01 11:00:00\tY\tGood\t12.5", File.ReadAllLines(Path.Combine(p, "RawData", "TagValues", "FI101.txt"))[^1]);
    }

    // the last on-plot record lies more than a read buffer before the end of the file
    [Fact]
    public void LastOnPlotTimestampFoundBehindOffPlotRecords()
    {
        string p = NewProject();
        // Four info lines, the header, one on-plot record at 08:00 and then 60 off-plot records
        // from 09:00 to 09:59.
        string s = "A\r\nd\r\nu\r\nt\r\nTimeStamp\tOnPlot\tQuality\tValue\r\n2026-12-01 08:00:00\tY\tGood\t1\r\n";
        for (int i = 0; i < 60; i++) s += $"2026-12-01 09:{i:00}:00\tN\tGood\t1\r\n";
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(p, "RawData", "TagValues")).FullName, "A.txt"), s);
        // The last on-plot timestamp is still found at 08:00, behind all the off-plot records.
        Assert.Contains("lastDT = 12/01/2026 08:00:00", Call(p, "GetTagFirstAndLastTimestamp", "A"));
    }

    [Fact]
    public void HistorianExportBecomesTagValueFiles()
    {
        string p = NewProject();
        // Each tag line carries a source and a range. Each value line is the tag, a bar and then
        // tab-separated timestamp;value;quality entries, and every record lands on the plot.
        Assert.Equal("", Call(p, "SetHistorianTotagValueFiles", "FI101;Feed flow;t/h;FI;IP21;0;100\r\nTI102;Temp;C;TI;IP21;0;500\r\n",
            "FI101|2026-12-02 08:00:00;10.5;Good\t2026-12-02 08:01:00;10.7;Good\t2026-12-02 08:02:00;99;Bad\r\nTI102|2026-12-02 08:00:00;300;Good\t2026-12-02 08:02:00;301.5;Good\r\n").Trim());
        Assert.Equal("2026-12-02 08:02:00\tY\tBad\t99", File.ReadAllLines(Path.Combine(p, "RawData", "TagValues", "FI101.txt"))[^1]);
        Assert.Contains("sFirstTimeStamp = 2026-12-02 08:00:00\nsLastTimeStamp = 2026-12-02 08:02:00", Call(p, "GetFirstLastTimeStamps").Replace("\r", ""));
        // read from exactly the first timestamp: the first line is read too
        Assert.Contains("(3 items)\n  12/02/2026 08:00:00 = (G, 10.5)\n  12/02/2026 08:01:00 = (G, 10.7)",
            Call(p, "ReadTagRawData", "FI101", "2026-12-02T08:00:00", "3").Replace("\r", ""));
        // completeness: the share of the tags with a value at each timestamp
        Assert.Contains("12/02/2026 08:00:00 = 1\n  12/02/2026 08:01:00 = 0.5\n  12/02/2026 08:03:00 = 0",
            Call(p, "GetRawDataCompleteness", "FI101,TI102", "2026-12-02T08:00:00,2026-12-02T08:01:00,2026-12-02T08:03:00", "null").Replace("\r", ""));
    }

    [Fact]
    public void PlotTimestampsSavedOrderedAndLookedUp()
    {
        string p = NewProject();
        Assert.Equal("", ImportExcel(p));
        string sFile = Path.Combine(p, "RawData", "TimeStampsOnplot.txt");
        // Each line is an on-plot timestamp and the eight-digit count of tags that have it, 2 for
        // both tags here.
        Assert.Equal("12/01/2026 08:03:00\t00000002\r\n12/01/2026 10:03:00\t00000002\r\n", File.ReadAllText(sFile));
        // one more dataset of FI101, earlier than the others: its timestamp is added and the file kept in order
        Assert.Equal("", Call(p, "ExcelDatasetsToTagValueFiles", "ds0;2026-11-30 08:00:00;2026-11-30 09:00:00;0.05;n;;;True\r\n", "FI101;Feed flow;t/h;FI;;9.5\tGood\r\n").Trim());
        Assert.Equal("", Call(p, "ReadTimeStampsOnplot").Trim());
        // Reading and ordering put the earlier ds0 timestamp first in the in-memory list.
        Assert.Equal("", Call(p, "OrderDicTimeStampsOnplot").Trim());
        Assert.Contains("(3 items)\n  11/30/2026 08:03:00 = 1\n  12/01/2026 08:03:00 = 2\n  12/01/2026 10:03:00 = 2", Call(p, "DicTimeStampsOnplot").Replace("\r", ""));
        Assert.Equal("3", Call(p, "TimeStampsOnplotCount").Trim());
        File.Delete(sFile);
        // Saving rewrites the file: 3 lines of 19 date characters, a tab, 8 digits and CRLF make 3
        // × 30 = 90 bytes.
        Assert.Equal("", Call(p, "SaveTimeStampsOnplot").Trim());
        Assert.Equal(90, new FileInfo(sFile).Length);
        // Half-way through the three timestamps is the middle one, 12/01 08:03.
        Assert.Contains("timestamp = 12/01/2026 08:03:00", Call(p, "GetTimestampByPercentage", "0.5"));
        // Between 09:00 and midnight only 10:03 is on the plot, so any share finds it.
        Assert.Contains("timestamp = 12/01/2026 10:03:00", Call(p, "GetTimestampByPercentage", "0.1", "2026-12-01T09:00:00", "2026-12-02T00:00:00"));
        // an on-plot timestamp has its own index; beyond the last index comes the time just after the last one
        Assert.Contains("(4 items)\n  0\n  1\n  2\n  3", Call(p, "GetIndexesByTimestamps", "2026-11-30T08:03:00,2026-12-01T08:03:00,2026-12-01T09:00:00,2026-12-02T00:00:00").Replace("\r", ""));
        // Index 3 lies past the last one, and its timestamp prints the same as index 2's.
        Assert.Contains("(2 items)\n  12/01/2026 10:03:00\n  12/01/2026 10:03:00", Call(p, "GetTimestampsByIndexes", "2,3").Replace("\r", ""));
        Assert.Contains("index = 2", Call(p, "GetIndexByTimestamp", "2026-12-01T10:03:00"));
        Assert.Contains("timestamp = 11/30/2026 08:03:00", Call(p, "GetTimestampByIndex", "0"));
    }

    [Fact]
    public void DeletingRawDataKeepsPlotTimestampsInStep()
    {
        string p = NewProject();
        string sList = Path.Combine(p, "RawData", "DataFiles", "RawDataFromExcel_and_NoSSD.txt");
        // Starts the end-time list, so each dataset's end time is written to it and used as its
        // on-plot time.
        Assert.Equal("", Call(p, "AveragePeriodIntervalToFile", sList, "1", "1").Trim());
        Assert.Equal("", ImportExcel(p));
        // The list holds the two dataset end times under its 1;1 head.
        Assert.Equal("1;1\r\n2026-12-01 09:00:00\r\n2026-12-01 11:00:00\r\n", File.ReadAllText(sList));
        // the second dataset deleted from both tags: off the plot timestamps and the dataset list
        Assert.Equal("", Call(p, "DeleteTagRawDataTXT", "FI101={2026-12-01T11:00:00=2026-12-01T11:00:00},TI102={2026-12-01T11:00:00=2026-12-01T11:00:00}").Trim());
        // Removing 11:00 from both tags drops it from the list too.
        Assert.Equal("1;1\r\n2026-12-01 09:00:00\r\n", File.ReadAllText(sList));
        File.AppendAllText(sList, "2026-12-05 09:00:00\r\n");
        // 12-05 is no on-plot timestamp, so synching removes it from the list.
        Assert.Equal("", Call(p, "SynchWithTimeStampsOnplot").Trim());
        Assert.Equal("1;1\r\n2026-12-01 09:00:00\r\n", File.ReadAllText(sList));
        // Only ds1's 10.5 remains for FI101, stamped at the 09:00 end time.
        Assert.Contains("(1 items)\n  12/01/2026 09:00:00 = (G, 10.5)", Call(p, "ReadTagRawData", "FI101", "2026-12-01T00:00:00", "5").Replace("\r", ""));
        Assert.Equal("", Call(p, "DeleteTagRawDataTXT", "TI102").Trim());
        // With TI102's file deleted, 09:00 is counted for FI101 alone.
        Assert.Equal("12/01/2026 09:00:00\t00000001\r\n", File.ReadAllText(Path.Combine(p, "RawData", "TimeStampsOnplot.txt")));
        Assert.Equal("", Call(p, "DeleteFileInTagValues", "FI101").Trim());
        Assert.Contains("bHaveFile = False", Call(p, "TagRawDataFileExist", "FI101"));
        // Both members print nothing, and afterwards the list is gone and the first and last
        // timestamps are empty.
        Assert.Equal("", (Call(p, "DeleteRawData") + Call(p, "DeleteFileFirstLastTimeStamps")).Trim());
        Assert.False(File.Exists(sList));
        Assert.Contains("sFirstTimeStamp = \nsLastTimeStamp = \n", Call(p, "GetFirstLastTimeStamps").Replace("\r", ""));
    }

    [Fact]
    public void SearchPatternFindsTheBumpAgain()
    {
        string p = NewProject();
        Assert.Equal("", Call(p, "AddNewTags", Pw, "", "TagName\r\nFI101\r\n").Trim());
        // flat, up, down, flat, and the same bump 20 minutes later
        int[] v = { 10, 10, 10, 10, 10, 12, 14, 16, 18, 20, 18, 16, 14, 12, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 12, 14, 16, 18, 20, 18, 16, 14, 12, 10, 10, 10, 10, 10, 10 };
        string s = "FI101|";
        for (int i = 0; i < v.Length; i++) s += new System.DateTime(2026, 12, 3, 8, i, 0).ToString("yyyy-MM-dd HH:mm:ss") + ";" + v[i] + ";Good\t";
        Assert.Equal("", Call(p, "SetHistorianTotagValueFiles", "FI101;Feed flow;t/h;FI;IP21;0;100\r\n", s).Trim());
        // Zero thresholds and tolerances keep the flat stretches exactly as given.
        Assert.Equal("", Call(p, "ExecuteNonQuery", Pw, "UPDATE Setup SET NormalizationThreshold=0, AbsoluteTolerance=0, RelativeTolerance=0").Trim());
        // Start and end times are stored as OLE Automation dates written with round-trip
        // precision, so the pattern spans 08:03 to 08:16.
        Assert.Equal("", Call(p, "ExecuteNonQuery", Pw, "INSERT INTO Patterns (Name, StartTime, EndTime) VALUES ('bump', "
            + new System.DateTime(2026, 12, 3, 8, 3, 0).ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + new System.DateTime(2026, 12, 3, 8, 16, 0).ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ")").Trim());
        // Ties FI101 to the new pattern with ID 1, the ID SearchPattern is then given, using its
        // tolerances, similarities and weights.
        Assert.Equal("", Call(p, "ExecuteNonQuery", Pw, "INSERT INTO PatternTags (PatternID, TID, LinearizationTolerance, SinglePointTolerance, PatternPaddingFlexibility, MaximumTimeRange, "
            + "MinHorizontalScaleSimilarity, MinVerticalScaleSimilarity, MinQualitativeSimilarity, MinQuantitativeSimilarity, MinOverall, WeightHorizontalScale, WeightVerticalScale, "
            + "WeightShapeQualitative, WeightShapeQuantitative) SELECT 1, TID, 0.1, 0.2, 0.5, 0, 0.5, 0.5, 0.5, 0.5, 0.6, 1, 1, 1, 1 FROM Tags WHERE TagName='FI101'").Trim());
        s = Call(p, "SearchPattern", Pw, "1").Replace("\r", "");
        // Both matches are found, each 15 minutes long and 20 minutes apart, starting at 08:02 and
        // 08:22.
        Assert.Contains("lstStartTime = (2 items)\n  12/03/2026 08:02:00\n  12/03/2026 08:22:00\nlstEndTime = (2 items)\n  12/03/2026 08:17:00\n  12/03/2026 08:37:00", s);
        Assert.StartsWith("Invalid password.", Call(p, "SearchPattern", "bad", "1"));
    }

    [Fact]
    public void HistoryInfoSchemaDelimiterAndMissingData()
    {
        string p = NewProject();
        Directory.CreateDirectory(Path.Combine(p, "Hist"));
        // two runs of model M1, the last one incomplete: the current history is the first run's
        File.WriteAllText(Path.Combine(p, "Hist", "M1_History.dat"), "2\r\nr1\r\n12/01/2026 08:00:00.125 M1\r\nx\r\nCOMPLETE\r\ny\r\nr2\r\nz\r\n12/01/2026 09:30:00.500 M1\r\nx\r\nINCOMPLETE\r\ny\r\nw\r\n");
        // The second run is INCOMPLETE, so the first run's timestamp names the folder: 12/01/2026
        // 08:00:00.125 M1 becomes 2026_12_01_08_00_00_125_M1.
        Assert.Contains("sHistDir = 2026_12_01_08_00_00_125_M1", Call(p, "GetCurHistInfo", "M1", Path.Combine(p, "Hist")));
        // Delimited(;) yields ;, while CSVDelimited names no character and the lookup fails.
        Assert.Contains("sDelimiter = ;", Call(p, "DelimiterFromSchemaIni", "[a.txt]\r\nColNameHeader=True\r\nFormat=Delimited(;)\r\n", ""));
        Assert.StartsWith("Failed to retrieve", Call(p, "DelimiterFromSchemaIni", "[a.txt]\r\nColNameHeader=True\r\nFormat=CSVDelimited\r\n", ""));
        // a tag with no data: nothing read, no timestamps
        Assert.Contains("sOriTagName = \n", Call(p, "ReadTagRawDataInfo", "XX").Replace("\r", ""));
        Assert.Contains("rawDataValue = (0 items)", Call(p, "ReadTagRawData", "XX", "2026-12-01T08:00:00", "5"));
        Assert.Contains("firstDT = 01/01/0001 00:00:00", Call(p, "GetTagFirstAndLastTimestamp", "XX"));
    }

    /// <summary>
    /// Every test starts from its own empty project folder.
    /// </summary>
    static string NewProject() => HostRun.NewProject();
}
