using System;
using System.IO;
using System.Linq;
using Xunit;

public class ValidationTests
{
    const string Pw = HostRun.Pw;

    // A project with tags FI101, ZZ999, XI103 on device IOGEN1, and the plant data file that the data sources read.
    static string Project(string sSetup = "DisableCimio=0, CimioAGDesc='IP_DESCRIPTION', CimioAGUnits='IP_ENG_UNITS'")
    {
        string p = HostRun.NewProject(), f = Path.Combine(p, "plant.txt");
        File.WriteAllText(f, "DEVICE\tIOGEN1\tlocalhost\nDEVICE\tIOGEN2\t127.0.0.2\nDEVICE\tIOGEN3\t127.0.0.3\nDATASOURCE\tHIST1\n" +
            "TAG\tIOGEN1\tFI101\tKG/HR\tFeed flow\t12.5\tGood\nTAG\tIOGEN1\tXI103\t\tStatus\tRUNNING\t\n" +
            "TAG\tHIST1\tFI101\tT/D\tFeed (hist)\t12.4\tGood\n");
        Environment.SetEnvironmentVariable("AOL_PLANT_DATA_FILE", f);
        HostRun.Call(p, "AddNewTags", Pw, "", "TagName\r\nFI101\r\nZZ999\r\nXI103\r\n");
        HostRun.Call(p, "CommitChanges", Pw, "UPDATE Setup SET " + sSetup + "; UPDATE Tags SET CIMIODevice='IOGEN1'", "");
        return p;
    }

    static string[] Lines(string s) => s.Replace("\r\n", "\n").Split('\n');

    [Fact]
    public void DevicesAndDataSourcesListed()
    {
        string p = Project();
        string[] s = Lines(HostRun.Call(p, "GetAllCIMIODevice", "0", "null", "+", "GetAllADSADataSources", "",
            "+", "m_CIMIODeviceGroup.GetCIMIODeviceNameByServerName", "127.0.0.3", "+", "m_CIMIODeviceGroup.GetCIMIODeviceNameByServerName", "127.0.0.9"));
        Assert.Equal(new[] { "DeviceInfo = (2 x 3)", "  IOGEN1\tIOGEN2\tIOGEN3", "  localhost\t127.0.0.2\t127.0.0.3", "", "sADSAIfo = ", "arrDataSources = (1 items)", "  HIST1",
            "", "sCIMIODevice = IOGEN3", "There is no CIM-IO device defined in cimio_logical_devices.def for server 127.0.0.9." }, s[2..12]);
    }

    // CIM-IO validation through the client's table: TID, name, type, device, source, unit, format, description, units,
    // value, text value, quality, valid, value-only. The known tag gets the source's description and units.
    [Fact]
    public void TagsValidatedAgainstTheDevice()
    {
        string p = Project();
        string sIn = "H\r\n" + string.Join("\r\n", new[] { "1\tFI101\tFloat", "2\tZZ999\tFloat", "3\tXI103\tString" }
            .Select(r => r + "\tIOGEN1\t\t\t\told\tu\t\t\t\t\t0"));
        string s = HostRun.Call(p, "ValidateTags", sIn, "0", "0", "", "x", "false");
        Assert.Contains("1\tFI101\tFloat\tIOGEN1\t\t\t\tFeed flow\tKG/HR\t12.5\t\tG\tTrue\t0\r\n2\tZZ999\tFloat\tIOGEN1\t\t\t\told\tu\t-9999\t\tB\tFalse\t0\r\n3\tXI103\tString\tIOGEN1\t\t\t\tStatus\tu\t\tRUNNING\tB\tTrue\t0\n", s);
        Assert.Contains("nSucceeded = 2\nnFailed = 1", s.Replace("\r\n", "\n"));
        Assert.Contains("1\t4\r\n2\t1\r\n3\t4", HostRun.Call(p, "GetCliRS", Pw, "SELECT TID, Validated FROM Tags").Replace(Environment.NewLine, "\r\n"));
    }

    // SvrValidate: the value, description and units of a known tag; an unknown device; a data type it does not read;
    // SvrValidateEx in value-only mode leaves the description alone.
    [Fact]
    public void SvrValidateRules()
    {
        string p = Project();
        string[] s = Lines(HostRun.Call(p, "SvrValidate", "FI101", "2", "IOGEN1", "", "", "", "d", "u", "0", "", "0",
            "+", "SvrValidate", "FI101", "2", "IOGEN9", "", "", "", "d", "u", "0", "", "0", "+", "SvrValidate", "FI101", "3", "IOGEN1", "", "", "", "d", "u", "0", "", "0",
            "+", "SvrValidateEx", "FI101", "2", "IOGEN1", "", "", "", "1", "d", "u", "0", "", "0", ""));
        Assert.Equal(new[] { "0", "Description = Feed flow", "Units = KG/HR", "Value = 12.5", "CValue = ", "Qual = 0" }, s[..6]);
        Assert.Equal(new[] { "-2", "Description = d", "Units = u", "Value = -9999", "CValue = ", "Qual = 1", "-1" }, s[6..13]);
        Assert.Equal(new[] { "0", "Description = d", "Units = u", "Value = 12.5" }, s[18..22]);
    }

    // ADSA: a tag found in the data source (its description and units) and one it does not hold, one by one and by table.
    [Fact]
    public void TagsValidatedAgainstTheDataSource()
    {
        string p = Project();
        string[] s = Lines(HostRun.Call(p, "ValidateATagFromDataSource", "FI101", "HIST1", "", "", "", "0", "+", "ValidateATagFromDataSource", "ZZ999", "HIST1", "d", "u", "", "0",
            "+", "ValidateATagFromDataSource", "FI101", "HIST9", "", "", "", "0", "+", "ValidateATagFromDataSource", "FI101", "", "", "", "", "0"));
        Assert.Equal(new[] { "", "sDescription = Feed (hist)", "sUnit = T/D", "sADSAInfo = ", "iValidationStatus = 4", "Specified tag name ZZ999 not found." }, s[..6]);
        Assert.Equal(new[] { "sDescription = d", "iValidationStatus = 1", "HIST9 does not exist." }, new[] { s[7], s[10], s[11] });
        Assert.Equal("Data source cannot be blank.", s[17]);
        // by table, with a second data source and one that does not exist
        File.AppendAllText(Path.Combine(p, "plant.txt"), "DATASOURCE\tHIST2\nTAG\tHIST2\tTI104\tC\tTemp\t80\tGood\n");
        HostRun.Call(p, "AddNewTags", Pw, "", "TagName\r\nTI104\r\n");
        string t = HostRun.Call(p, "ValidateTagsADSA", "AOLConfigApp", "H\r\n1\tFI101\tHIST1\t\t\r\n2\tZZ999\tHIST1\t\t\r\n3\tXI103\tHISTZ\t\t\r\n4\tTI104\tHIST2\t\t", "x", "false");
        Assert.Contains("1\tFI101\tHIST1\t\tTrue\r\n2\tZZ999\tHIST1\t\tFalse\r\n3\tXI103\tHISTZ\t\tFalse\r\n4\tTI104\tHIST2\t\tTrue", t);
        Assert.Contains("1\t4\r\n2\t1\r\n3\t1\r\n4\t4", HostRun.Call(p, "GetCliRS", Pw, "SELECT TID, ADSAValidated FROM Tags").Replace(Environment.NewLine, "\r\n"));
    }

    // Live values: from the device, from the data source as backup, a tag with no quality is bad, an unknown tag,
    // no data source, CIM-IO disabled, and a project whose setup does not say.
    [Fact]
    public void LiveValuesRead()
    {
        string p = Project();
        string[] s = Lines(HostRun.Call(p, "GetDCSValue", "FI101", "2", "IOGEN1", "null", "null", "null", "HIST1", "true", "0", "0", "", "0", "0", "",
            "+", "GetDCSValue", "FI101", "2", "IOGEN1", "null", "null", "null", "HIST1", "true", "1", "0", "", "0", "0", "",
            "+", "GetDCSValue", "XI103", "4", "IOGEN1", "null", "null", "null", "HIST1", "true", "0", "0", "", "0", "0", "",
            "+", "GetDCSValue", "ZZ999", "2", "IOGEN1", "null", "null", "null", "HIST1", "true", "1", "0", "", "0", "0", "",
            "+", "GetDCSValue", "FI101", "2", "IOGEN1", "null", "null", "null", "None", "true", "1", "0", "", "0", "0", ""));
        Assert.Equal(new[] { "", "Value = 12.5", "CValue = ", "Qual = 0", "iRet = 0", "sMisc = ", "", "Value = 12.4", "CValue = 12.4", "Qual = 0" }, s[..10]);
        Assert.Equal(new[] { "CValue = RUNNING", "Qual = 1" }, s[14..16]);
        Assert.Equal("Specified tag name ZZ999 not found.", s[18]);
        Assert.StartsWith("ADSA data source is not specified", s[26]);
        Assert.Contains("iRet = 1", HostRun.Call(Project("DisableCimio=1"), "GetDCSValue", "FI101", "2", "IOGEN1", "null", "null", "null", "HIST1", "true", "0", "0", "", "0", "0", ""));
        Assert.StartsWith("Failed to retrieve the value for DisableCimio.", HostRun.Call(Project("CimioAGDesc=''"), "GetDCSValue", "FI101", "2", "IOGEN1", "null", "null", "null", "HIST1", "true", "0", "0", "", "0", "0", ""));
    }

    [Fact]
    public void DeviceRenamedInTheDatabase()
    {
        string p = Project();
        HostRun.Call(p, "CommitChanges", Pw, "UPDATE Tags SET CIMIODevice='IOGEN2' WHERE TID=2", "");
        string[] s = Lines(HostRun.Call(p, "RenameCIMIODevice", Pw, "IOGEN1", "IOGEN3", "+", "GetCIMIODeviceInDB", Pw,
            "+", "RenameCIMIODevice", "bad", "IOGEN3", "X", "+", "GetCIMIODeviceInDB", "bad"));
        Assert.Equal(new[] { "", "", "sOut = IOGEN2;IOGEN3", "Invalid password." }, s[..4]);
        Assert.Equal(new[] { "Invalid password.", "sOut = " }, new[] { s[5], s[7] });
        Assert.Contains("1\tIOGEN3\t3\r\n2\tIOGEN2\t0\r\n3\tIOGEN3\t3", HostRun.Call(p, "GetCliRS", Pw, "SELECT TID, CIMIODevice, Validated FROM Tags").Replace(Environment.NewLine, "\r\n"));
    }
}
