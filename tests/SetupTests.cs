using System;
using System.IO;
using System.Linq;
using Xunit;

// Setup and settings, and the project-open path, as the host runs them.
public class SetupTests
{
    static readonly string F70 = string.Join(",", Enumerable.Repeat("false", 70));
    static string Lines(string sOut, int iFrom) => string.Join("\n", sOut.Split('\n').Skip(iFrom).Select(l => l.TrimEnd('\r')));
    static string Val(string sOut, string sName) =>
        sOut.Split('\n').Select(l => l.TrimEnd('\r')).First(l => l.StartsWith(sName + " = ")).Substring(sName.Length + 3);
    static void Exec(string p, string sSql) => Assert.Equal("", HostRun.Call(p, "ExecuteCommand", sSql, "false", "", "").Split('\n')[0].Trim());

    [Fact]
    public void GetSetupGivesTheFieldsChangedSinceTheClientsTimeStamps()
    {
        string p = HostRun.NewProject();
        Exec(p, "UPDATE Setup SET MessageLevel = 3, MessageLevelUserEntered = 1");
        string s = HostRun.Call(p, "GetSetup", HostRun.Pw, F70, string.Join(",", Enumerable.Repeat("0", 70)));
        Assert.Equal("", s.Split('\n')[0].Trim());
        string[] arrRs = s.Substring(s.IndexOf("rs = ")).Split('\n');
        Assert.Contains("(1 rows)", arrRs[0]);
        string[] arrCol = arrRs[1].TrimEnd('\r').Split('\t'), arrVal = arrRs[2].TrimEnd('\r').Split('\t');
        Assert.Equal("3", arrVal[Array.IndexOf(arrCol, "MessageLevel")]);
        Assert.Equal("True", arrVal[Array.IndexOf(arrCol, "MessageLevelUserEntered")]);
        // a client whose time stamps are newer than every change gets nothing
        s = HostRun.Call(p, "GetSetup", HostRun.Pw, F70, string.Join(",", Enumerable.Repeat("1e9", 70)));
        Assert.Contains("rs = null", s);
        Assert.DoesNotContain("True", s);
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "GetSetup", "bad", F70, string.Join(",", Enumerable.Repeat("0", 70))));
        s = HostRun.Call(p, "GetSetupForPlantData", HostRun.Pw, "AveragePeriod,MessageLevel", "0,0", "false,false", "0,0");
        Assert.Contains("AveragePeriod\tAveragePeriodUserEntered\tMessageLevel\tMessageLevelUserEntered\n\t\t3\tTrue", Lines(s, 0));
    }

    [Fact]
    public void ClearHistEmptiesTheModelsHistoryFolder()
    {
        string p = HostRun.NewProject(), sHist = Path.Combine(p, "hist");
        Directory.CreateDirectory(Path.Combine(sHist, "run1"));
        File.WriteAllText(Path.Combine(sHist, "run1", "x.his"), "1");
        File.WriteAllText(Path.Combine(sHist, "y.his"), "2");
        Exec(p, "INSERT INTO Models (MID, ModelName, HistoryRoot) VALUES (1, 'M1', '" + sHist + "')");
        Assert.Equal("", HostRun.Call(p, "ClearHist", "1").Trim());
        Assert.Empty(Directory.GetFileSystemEntries(sHist));
        Assert.Contains("History top folder is not defined", HostRun.Call(p, "ClearHist", "2"));
    }

    [Fact]
    public void ClearConfigEmptiesTheConfigurationAndAddsSignalTagsFor11_1()
    {
        string p = HostRun.NewProject();
        HostRun.Call(p, "AddNewTags", HostRun.Pw, "", "TagName\r\nFI101\r\n");
        Exec(p, "INSERT INTO SigTIDs (SIGNAME, TID) VALUES ('WATCHDOG', 1)");
        Assert.Equal("", HostRun.Call(p, "ClearConfig", "38.0").Trim());
        Assert.Contains("(0 rows)", HostRun.Call(p, "GetCliRS", HostRun.Pw, "SELECT TagName FROM Tags"));
        Assert.Equal("", HostRun.Call(p, "ClearConfig", "11.1").Trim());
        Assert.Contains("(1 rows)\nTagName\nWATCHDOG", Lines(HostRun.Call(p, "GetCliRS", HostRun.Pw, "SELECT TagName FROM Tags"), 1));
    }

    [Fact]
    public void AppSettingsAndTheFixedAveragePeriodAreReadBackAsWritten()
    {
        string p = HostRun.NewProject(), sFile = Path.Combine(p, "layout.xml");
        Assert.Equal("", HostRun.Call(p, "SaveAppSettings", sFile, "<Layout name=\"Café\"/>").Trim());
        string s = HostRun.Call(p, "GetAppSettings", sFile);
        Assert.Equal("<Layout name=\"Café\"/>", Val(s, "sFilecontent"));
        Assert.Equal("True", Val(s, "bFileExists"));
        Assert.Equal("False", Val(HostRun.Call(p, "GetAppSettings", Path.Combine(p, "none.xml")), "bFileExists"));
        Assert.Equal("False", Val(HostRun.Call(p, "GetFixedAveragePeriodFlagAndValue"), "bAveragePeriodFixed"));
        string sAvg = Path.Combine(p, "RawData", "DataFiles", "RawDataFromExcel_and_NoSSD.txt");
        Assert.Equal("", HostRun.Call(p, "AveragePeriodIntervalToFile", sAvg, "0.25", "1").Trim());
        s = HostRun.Call(p, "GetFixedAveragePeriodFlagAndValue");
        Assert.Equal("True", Val(s, "bAveragePeriodFixed"));
        Assert.Equal("15", Val(s, "iAveragePeriodInMinutes"));
    }

    [Fact]
    public void TagAndSetupAttributesAreGivenByID()
    {
        string p = HostRun.NewProject();
        HostRun.Call(p, "AddNewTags", HostRun.Pw, "", "TagName\r\nFI101\r\n");
        Exec(p, "UPDATE Tags SET DCSReadIgnore = 1");
        Exec(p, "UPDATE Setup SET ConnectListSize = 40");
        Assert.Equal("FI101", HostRun.Call(p, "GetTagCfgVal", "TagName", "1").Trim());
        Assert.Equal("", HostRun.Call(p, "GetTagCfgVal", "TagName", "7").Trim()); // no such tag: DBNull
        Assert.Equal("True\niApoDType = 1", Lines(HostRun.Call(p, "GetTagCfgInfo", "1", "1", "true", "0", ""), 0).Trim());
        Assert.Equal("True", Val(HostRun.Call(p, "GetAValue", "3", "1", "1", "1", "0", "", "0", "null"), "oVal"));
        Assert.Equal("40", Val(HostRun.Call(p, "GetAValue", "1", "83", "0", "1", "0", "", "0", "null"), "oVal"));
        Assert.Equal(p, Val(HostRun.Call(p, "GetAValue", "5", "17", "0", "1", "0", "", "0", "null"), "oVal"));
    }

    [Fact]
    public void ProjectOpensUnderItsNameAndPlantTagsWithoutQualityAreNotGood()
    {
        string p = HostRun.NewProject();
        string sPlant = Path.Combine(p, "plant.txt");
        File.WriteAllText(sPlant, "DEVICE\tDEV1\thost1\nTAG\tDEV1\tFI101\tkg/h\tFeed\t12.5\t\n");
        Environment.SetEnvironmentVariable("AOL_PLANT_DATA_FILE", sPlant);
        try
        {
            string s = HostRun.Call(p, "SvrValidate", "FI101", "2", "DEV1", "", "", "", "", "", "0", "", "0");
            Assert.Equal("", Val(s, "Description")); // the setup does not ask for descriptions
            Assert.True(File.Exists(Path.Combine(p, "AOLConfig.mdf")));
            Assert.Equal("FI101", HostRun.Call(p, "GetTagCfgInfo", "7", "0", "true", "0", "").Split('\n')[0].Trim());
        }
        finally { Environment.SetEnvironmentVariable("AOL_PLANT_DATA_FILE", null); }
    }
}
