/*
 * Drives HYSYS and Aspen Plus model handling end to end through HostRun.Call. Each test builds a
 * fresh project, registers a model in the Models table with SQL, brings it online with OffToOn and
 * then checks what later members print. OnlineModel and LinkedModel are the shared setups: the
 * first writes Model to plant.hsc and registers it as MID 1 with run type 1, and the second adds
 * its variables and four tags and links them by ID. HostRun.Call asserts exit code 0, so failures
 * are read from the printed text, where an error report carries Routine=.
 */
using System.IO;
using Xunit;

// A small HYSYS model of the test's own, brought online, its variables added, listed and deleted, reports.
public class ModelTests
{
    /// <summary>
    /// Each row is a path, a value, units, a quantity, a spec type and sometimes lower and upper
    /// limits. The leading Solver.RunMode row has only a value and takes no XID, so the four
    /// variables get XIDs 1 to 4 in row order; later assertions rely on that order.
    /// </summary>
    const string Model = "Solver.RunMode;Steady State\r\nFEED.Temperature;300;K;Temperature;MEAS;250;400\r\n"
        + "FEED.Pressure;101325;Pa;Pressure;CONST\r\nFEED.MassFlow;10;kg/s;MassFlow;CALC\r\nREACTOR.Conversion;0.8;;;PARAM;0;1\r\n";
    /// <summary>
    /// A bcp format file, version 9.0, with four character fields. The first three end at a
    /// semicolon and the last at CRLF, and they map in turn onto the columns Name, UnitsInModel,
    /// SpecType and XID.
    /// </summary>
    const string Fmt = "9.0\r\n4\r\n1 SQLCHAR 0 255 \";\" 1 Name \"\"\r\n2 SQLCHAR 0 255 \";\" 17 UnitsInModel \"\"\r\n"
        + "3 SQLCHAR 0 255 \";\" 8 SpecType \"\"\r\n4 SQLCHAR 0 255 \"\\r\\n\" 5 XID \"\"\r\n";

    // a project with model 1 (plant.hsc in <project>/Offline) brought online
    public static string OnlineModel(string sModel = Model)
    {
        string p = HostRun.NewProject();
        Directory.CreateDirectory(Path.Combine(p, "offline"));
        File.WriteAllText(Path.Combine(p, "offline", "plant.hsc"), sModel);
        // The offline and online folders both lie inside the project. Run type 1 is not an EO
        // model, since GetXDiff refuses it below.
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO Models (MID, ModelName, ModelPath, OnLinePath, APRunType) VALUES (1, 'plant.hsc', '"
            + Path.Combine(p, "offline") + "', '" + Path.Combine(p, "online") + "', 1)");
        // The seventh OffToOn argument is the model ID: ID 9 is answered as unknown in
        // AllModelsGoOnlineAndAMissingOneIsSaid. A good run prints a result starting with xObj =
        // null once carriage returns are dropped.
        Assert.StartsWith("\nxObj = null", HostRun.Call(p, "OffToOn", "", "true", "false", "", "", "false", "1", "true", "100", "0", "false", "null").Replace("\r", ""));
        return p;
    }

    /// <summary>
    /// sRows is appended under the header that the bcp format describes. Each caller passes as n
    /// the number of rows it gives.
    /// </summary>
    public static string AddVars(string p, string sRows, int n) =>
        HostRun.Call(p, "AddVariables", HostRun.Pw, "1", "1", n.ToString(), Fmt, "Name;UnitsInModel;SpecType;XID\r\n" + sRows, "c1");

    [Fact]
    public void OffToOnListsTheModelsVariables()
    {
        string p = OnlineModel();
        Assert.True(File.Exists(Path.Combine(p, "online", "plant_HYSYS_VarList.mdf")));
        // The quoted block name filters the list to FEED's variables, and quotes come back written
        // as %22, so Conversion is absent.
        string s = HostRun.Call(p, "GetModelVariableList", HostRun.Pw, "1", "\"FEED\"", "", "-1", "9999", "c1");
        Assert.Contains("4;2;Pressure;Pa;;", s);
        Assert.Contains("%22FEED%22.Temperature", s);
        Assert.DoesNotContain("Conversion", s);
        // A fourth argument of 4, in place of -1, narrows the list to XID 4 alone, so no FEED
        // variable is printed.
        s = HostRun.Call(p, "GetModelVariableList", HostRun.Pw, "1", "", "", "4", "9999", "c1");
        // A filter holding an apostrophe and a wildcard must not end in an error report.
        Assert.DoesNotContain("Routine=", HostRun.Call(p, "GetModelVariableList", HostRun.Pw, "1", "", "O'*", "-1", "9999", "c1"));
        Assert.Contains(";4;4;%22REACTOR%22.Conversion;", s); // XID 4: numbered over the whole model, as its X files
        Assert.DoesNotContain("FEED", s);
        // Looked up by the last part of its path, Pressure resolves to its full quoted name, its
        // units Pa and spec type 1.
        s = HostRun.Call(p, "GetVariableInfo", HostRun.Pw, "plant.hsc", "1", "Pressure");
        Assert.Contains("sVarFullName = %22FEED%22.Pressure", s);
        Assert.Contains("sUnits = Pa", s);
        Assert.Contains("iSpecType = 1", s);
        // Flow is only the tail of MassFlow's last segment, and the lookup finds no match for it.
        Assert.Contains("no variable whose path ends with Flow", HostRun.Call(p, "GetVariableInfo", HostRun.Pw, "plant.hsc", "1", "Flow"));
    }

    [Fact]
    public void AllModelsGoOnlineAndAMissingOneIsSaid()
    {
        string p = OnlineModel(), off = Path.Combine(p, "offline");
        // A second model with a single three-field row is registered as MID 2 next to plant.hsc.
        File.WriteAllText(Path.Combine(off, "second.hsc"), "U1.Flow;5;kg/s\r\n");
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO Models (MID, ModelName, ModelPath, OnLinePath, APRunType) VALUES (2, 'second.hsc', '"
            + off + "', '" + Path.Combine(p, "online") + "', 1)");
        // Every registered model is brought online, and the output keys the second one by its
        // upper-cased file name.
        string s = HostRun.Call(p, "OffToOnForAllModels", "c1", "false", "false", "1", "agent");
        Assert.Contains("SECOND.HSC = (second.hsc, 6)", s);
        Assert.Contains("numVar = 1", HostRun.Call(p, "GetVDBInfo", "2", "2020-01-01", "0", "0"));
        // With its offline file gone, OffToOn on MID 2 names the missing path, and an ID with no
        // Models row gets its own message.
        File.Delete(Path.Combine(off, "second.hsc"));
        Assert.Contains("Model file " + Path.Combine(off, "second.hsc") + " does not exist.",
            HostRun.Call(p, "OffToOn", "", "true", "false", "", "", "false", "2", "true", "100", "0", "false", "null"));
        Assert.Contains("Model not found for the given model ID.", HostRun.Call(p, "OffToOn", "", "true", "false", "", "", "false", "9", "true", "100", "0", "false", "null"));
    }

    [Fact]
    public void VariablesAreAddedOnceAndDeleted()
    {
        string p = OnlineModel();
        // Both rows are new. VarIDs follow insertion order: Temperature is 1 and Conversion is 2.
        Assert.Contains("nAdded = 2", AddVars(p, "%22FEED%22.Temperature;K;3;1\r\n%22REACTOR%22.Conversion;;4;4\r\n", 2));
        // Temperature already exists, so it counts as redundant and is echoed back in its own row,
        // while Pressure is added as VarID 3.
        string s = AddVars(p, "%22FEED%22.Temperature;K;3;1\r\n%22FEED%22.Pressure;Pa;1;2\r\n", 2);
        Assert.Contains("nAdded = 1", s);
        Assert.Contains("nRedundant = 1", s);
        Assert.Contains("%22FEED%22.Temperature;;;;zzzzz;;3;1;", s);
        // Deleting VarID 2 removes Conversion and prints nothing, leaving the two rows GetVarList
        // then shows.
        Assert.Equal("", HostRun.Call(p, "DeleteVariables", HostRun.Pw, "2").Trim());
        s = HostRun.Call(p, "GetVarList", HostRun.Pw, "0,0,0,0,0,0,0");
        Assert.Contains("(2 rows)", s);
        Assert.Contains("%22FEED%22.Pressure", s);
        Assert.DoesNotContain("Conversion", s);
        Assert.Contains("Invalid password", HostRun.Call(p, "DeleteVariables", "bad", "1"));
        // Joining 40 nulls gives 39 commas, and each becomes "0,"; with a final "0" that makes 40
        // comma-separated zeros.
        string z = string.Join(",", new string[40]).Replace(",", "0,") + "0";
        s = HostRun.Call(p, "GetRSForAVariablesView", HostRun.Pw, "0", "true", "false", "2", "Name,SourceTag,XID", z, "0", z, z, "c1");
        // The view is a header of quoted column names, then one line per remaining variable,
        // Pressure (VarID 3) before Temperature (VarID 1).
        Assert.Contains("sVariableTexts = \"VarID\";\"Name\";\"NameUserEntered\";\"SourceTag\";\"SourceTagUserEntered\";\"MID\"\n3;%22FEED%22.Pressure;1;0;0;1\n1;%22FEED%22.Temperature;1;0;0;1\n", s.Replace("\r", ""));
    }

    // the online model's three variables, two of them linked to tags (TI100 -> Temperature -> TI100OUT, PI100 -> Pressure)
    static string LinkedModel()
    {
        string p = OnlineModel();
        // Adds all three variables, so VarIDs are 1 Temperature, 2 Pressure and 3 Conversion.
        AddVars(p, "%22FEED%22.Temperature;K;3;1\r\n%22FEED%22.Pressure;Pa;1;2\r\n%22REACTOR%22.Conversion;;4;4\r\n", 3);
        // The TagName header is followed by four tags. The updates below refer to them as TIDs 1
        // to 4 in this order.
        HostRun.Call(p, "AddNewTags", HostRun.Pw, "", "TagName\r\nTI100\r\nPI100\r\nTI100OUT\r\nFI999\r\n");
        // Temperature reads TI100 and writes TI100OUT, Pressure only reads PI100, and Conversion
        // stays unlinked.
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET SourceTag = 1, TargetTag = 3 WHERE VarID = 1");
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET SourceTag = 2 WHERE VarID = 2");
        return p;
    }

    [Fact]
    public void LinkageReportHasTheModelsTagsAndVariables()
    {
        string p = LinkedModel();
        // Report 2 lists each linked variable with its source and target tags, printing ... where
        // there is no target. It also saves the same text as xvarlnk.rpt in the project folder.
        string s = HostRun.Call(p, "GenDBRpt", "2", "", "", "");
        Assert.Matches(@"1  %22FEED%22\.Temperature +TI100 +TI100OUT ", s);
        Assert.Matches(@"2  %22FEED%22\.Pressure +PI100 +\.\.\.", s);
        Assert.Contains("Total linked points:    2", s);
        // The printed content and the saved report must agree once carriage returns and outer
        // spaces are ignored.
        Assert.Equal(s.Substring(s.IndexOf("sFileContent = ") + 15).Replace("\r", "").Trim(),
            File.ReadAllText(Path.Combine(p, "xvarlnk.rpt")).Replace("\r", "").Trim());
        string z = string.Join(",", new string[40]).Replace(",", "0,") + "0";
        // Record set 11 holds the variables, tab-separated, and 10 holds the tags. Linked or not,
        // all three variables and all four tags are counted.
        s = HostRun.Call(p, "GetDBRptRSs", "11", HostRun.Pw, "false", "0", z, z, "false", "0", z, "0", "0");
        Assert.Contains("rsVars =  (3 rows)", s);
        Assert.Matches(@"\n1\t%22FEED%22\.Temperature\tTrue\t1\tFalse\t0\tFalse\t3\t", s);
        Assert.Contains("rsTags =  (4 rows)", HostRun.Call(p, "GetDBRptRSs", "10", HostRun.Pw, "false", "0", z, z, "false", "0", z, "0", "0"));
        // the tag no variable uses, the variable no tag feeds
        s = HostRun.Call(p, "GenDBRpt", "9", "", "", "");
        // FI999 is the one tag no variable uses, just as Conversion is the one variable that
        // report 10 finds with no source tag.
        Assert.Matches(@"\n +1 FI999 ", s);
        Assert.Contains("Total Unlinked Tags =     1", s);
        s = HostRun.Call(p, "GenDBRpt", "10", "", "", "");
        Assert.Matches(@"\n +1 +%22REACTOR%22\.Conversion", s);
        Assert.Contains("Total unlinked plant measurements:    1", s);
        // a bound tag, a tag with a parameter name
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET BoundsLower1Tag = 4 WHERE VarID = 2");
        // With TID 4 as Pressure's BoundsLower1Tag, FI999 appears beside Pressure in report 3.
        Assert.Matches(@"1  %22FEED%22\.Pressure +\w FI999 ", HostRun.Call(p, "GenDBRpt", "3", "", "", ""));
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Tags SET ParameterName = 'P_FEED', InputBeforeCase1 = 1 WHERE TID = 2");
        // PI100's new parameter name and input flag show in report 12 when it is called with ALL.
        Assert.Matches(@"1 PI100 +P_FEED +In +- ", HostRun.Call(p, "GenDBRpt", "12", "ALL", "", ""));
        // a variable fed by a tag that is not there
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET SourceTag = 99 WHERE VarID = 3");
        // TID 99 has no Tags row, so the check names the variable and the missing SourceTag.
        Assert.Contains("sRpt = %22REACTOR%22.Conversion: SourceTag 99 does not exist.", HostRun.Call(p, "ChkDanglingVarRef", "c1", "false"));
    }

    [Fact]
    public void ImplementationOutputAndConnectionReportsNameTheTags()
    {
        string p = LinkedModel();
        // Temperature gets TI100OUT as its implementation target and PI100 as its set point, and
        // TI100OUT is then placed on device IOP1.
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET ImplementTarget = 3, SetPoint = 2 WHERE VarID = 1");
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Tags SET CIMIODevice = 'IOP1' WHERE TID = 3");
        string s = HostRun.Call(p, "GenDBRpt", "7", "", "", "");
        Assert.Matches(@"\n Flag: +Rtrg: TI100OUT +Rmov: ", s);
        Assert.Matches(@"\n Sp  : PI100 ", s);
        // Report 8, filtered by IOP1, lists TI100OUT twice: once as the variable's output and once
        // as its implementation target.
        s = HostRun.Call(p, "GenDBRpt", "8", "IOP1", "", "");
        Assert.Matches(@"1   TI100OUT +IOP1 +X Variable Parameter Output", s);
        Assert.Matches(@"2   TI100OUT +IOP1 +Implementation target value", s);
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Variables SET TargetTag = 4 WHERE VarID = 2");
        // FI999 has no device, so making it Pressure's target keeps it out of the IOP1 report.
        Assert.DoesNotContain("FI999", HostRun.Call(p, "GenDBRpt", "8", "IOP1", "", ""));
        // Report 11 gives each variable's source, target, set point and output tags on labelled
        // lines.
        s = HostRun.Call(p, "GenDBRpt", "11", "", "", "");
        Assert.Matches(@"\n Src: TI100 +Targ: +Move: ", s);
        Assert.Matches(@"\n Spnt: PI100 ", s);
        Assert.Matches(@"\n Fopt: +Pout: TI100OUT ", s);
    }

    [Fact]
    public void AspenPlusEOModelIsRefusedItsLicence()
    {
        // This is an Aspen Plus model of run type 2 with .bkp, .inp and .appdf files side by side,
        // each holding one plain text row.
        string p = HostRun.NewProject(), off = Path.Combine(p, "offline");
        Directory.CreateDirectory(off);
        File.WriteAllText(Path.Combine(off, "ap.bkp"), "B1.T;300;K\r\n");
        // Dates ap.bkp one hour back, so it is older than the two files written after it.
        File.SetLastWriteTimeUtc(Path.Combine(off, "ap.bkp"), System.DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(off, "ap.inp"), "B1.T;300;K\r\n");
        File.WriteAllText(Path.Combine(off, "ap.appdf"), "B1.T;300;K\r\n");
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO Models (MID, ModelName, ModelPath, OnLinePath, APRunType) VALUES (1, 'ap.bkp', '"
            + off + "', '" + Path.Combine(p, "online") + "', 2)");
        // The EO path fails on the .appdf. The message and the routine that raised it are printed
        // while the exit code stays 0.
        string s = HostRun.Call(p, "OffToOn", "", "true", "false", "", "", "false", "1", "true", "100", "0", "false", "agent");
        Assert.Contains("Failed to load file ap.appdf.", s);
        Assert.Contains("Routine=ConfigDLLAppContent.System.String APEOOffToOn(", s);
        // the same model run by the sequential-modular engine gets its own variable list
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Models SET APRunType = 1");
        Assert.DoesNotContain("Routine=", HostRun.Call(p, "OffToOn", "", "true", "false", "", "", "false", "1", "true", "100", "0", "false", "agent"));
        // Run type 1 writes its list as ap_APSM_VarList.mdf, where plant.hsc got a _HYSYS_ one.
        // VarMDBExists confirms the list for MID 1.
        Assert.True(File.Exists(Path.Combine(p, "online", "ap_APSM_VarList.mdf")));
        Assert.Contains("bVarMDBExists = True", HostRun.Call(p, "VarMDBExists", "1"));
    }

    [Fact]
    public void XDiffComparesTwoXFilesOfAnEOModel()
    {
        string p = OnlineModel(), on = Path.Combine(p, "online");
        // The X files are the model rows without the Solver line. b.x raises Temperature by 10 and
        // turns Pressure from CONST to CALC.
        string x = Model.Substring(Model.IndexOf("FEED.T"));
        File.WriteAllText(Path.Combine(on, "a.x"), x);
        File.WriteAllText(Path.Combine(on, "b.x"), x.Replace(";300;", ";310;").Replace(";CONST", ";CALC"));
        // Temperature is added with units C, so the diff converts from kelvin: 300 K less 273.15
        // gives 26.85, 310 K gives 36.85, and the difference is 10.
        AddVars(p, "%22FEED%22.Temperature;C;3;1\r\n", 1);
        string root = Path.Combine(p, "aspen"); // where the X-file reader of Aspen Plus 38.0 is installed
        // The reader's install folders are created empty under ASPENTECH_ROOT, which the finally
        // block clears so that no later test sees it.
        foreach (string d in new[] { "Aspen Plus 38.0/Engine/Xeq", "APrSystem 38.0/Engine/Xeq", "Aspen Plus 38.0/Engine/OOMF/Xeq" })
            Directory.CreateDirectory(Path.Combine(root, d));
        System.Environment.SetEnvironmentVariable("ASPENTECH_ROOT", root);
        try
        {
            // Model 1 is still run type 1, and GetXDiff refuses any model that is not EO.
            Assert.Contains("Only EO model is allowed", HostRun.Call(p, "GetXDiff", "a.x", "b.x", "false", "", "1", "10", "", ""));
            HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Models SET APRunType = 2");
            string s = HostRun.Call(p, "GetXDiff", "a.x", "b.x", "false", "", "1", "10", "", "").Replace("\r", "");
            // A spec change prints its old and new state, Fixed for CONST and Free for CALC.
            // MassFlow is the same in both files and is left out.
            Assert.Contains("\nFEED.Pressure\tFixed\tFree\n", s);
            Assert.Matches(@"\nFEED\.Temperature\t26\.85[0-9]*\t36\.85[0-9]*\t10\t27\.137", s);
            Assert.DoesNotContain("MassFlow", s);
            // Full paths into a folder whose name has capitals give the same diff as bare names in
            // the online folder.
            string up = Directory.CreateDirectory(Path.Combine(p, "Online2")).FullName; // a folder with capitals
            File.Copy(Path.Combine(on, "a.x"), Path.Combine(up, "a.x"));
            File.Copy(Path.Combine(on, "b.x"), Path.Combine(up, "b.x"));
            Assert.Contains("\nFEED.Pressure\tFixed\tFree\n", HostRun.Call(p, "GetXDiff", Path.Combine(up, "a.x"), Path.Combine(up, "b.x"), "false", "", "1", "10", "", "").Replace("\r", ""));
        }
        finally { System.Environment.SetEnvironmentVariable("ASPENTECH_ROOT", null); }
    }
}
