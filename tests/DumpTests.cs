/*
 * Checks the text-dump path: tables are written to text files and joined into one dump with a
 * version header and "Table-" sections. A second project takes the dump in as text tables, which
 * are then moved into its real tables, with migration steps for dumps from older versions.
 * MakeProject seeds tags, a unit, a model with one variable and setup values. DumpAndImport
 * exports the five Tables, imports them into a new project and returns that project for the tests
 * to read. Every step that succeeds is expected to answer with empty text, and the later tests
 * cover per-run dumps, publish conflicts and error messages.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class DumpTests
{
    const string Pw = HostRun.Pw;
    /// <summary>
    /// The tables exported and imported, in this order; the import reports its record counts in the
    /// same order.
    /// </summary>
    static readonly string[] Tables = { "Setup", "Tags", "UnitsTypes", "Units", "Models" };

    /// <summary>
    /// Returns the text after the first occurrence of a label, with trailing line breaks removed,
    /// so a labelled value can be read out of a call's output.
    /// </summary>
    static string After(string s, string sLabel) => s.Substring(s.IndexOf(sLabel) + sLabel.Length).TrimEnd('\r', '\n');

    /// <summary>
    /// The client work folder is the AOLSysWorkDir environment variable, or an AOLSysWorkDir folder
    /// under the temp path, followed by the project's folder name, Config and the client name.
    /// </summary>
    static string WorkDir(string p, string sClient) =>
        Path.Combine(Environment.GetEnvironmentVariable("AOLSysWorkDir") ?? Path.Combine(Path.GetTempPath(), "AOLSysWorkDir"), Path.GetFileName(p), "Config", sClient);

    // tags, units, a model and setup values, as a user gives them
    static string MakeProject()
    {
        string p = HostRun.NewProject();
        HostRun.Call(p, "AddNewTags", Pw, "", "TagName\r\nFI101\r\nTI102\r\n");
        // FI101 gets unit type 1, source units 1, type 1, device IOP1 and limits 0 to 100. The
        // Setup value a;b contains the ';' delimiter the dumps use.
        foreach (string s in new[] { "INSERT INTO UnitsTypes (ID, UnitsType) VALUES (1, 'Temperature')",
            "INSERT INTO Units (UID, Name, TypeID, Factor, Offset, Removable) VALUES (1, 'C', 1, 1.5, 0, 1)",
            "INSERT INTO Models (MID, ModelName, Description, RunModelInRTOMode, WatchDog) VALUES (1, 'M1', 'model one', 1, 2)",
            "INSERT INTO Variables (VarID, MID, Name, VarUnitsType, VariableUnits, SourceTag) VALUES (1, 1, 'B1.T', 1, 1, 1)",
            "UPDATE Setup SET MessageLevel = 3, AveragePeriod = 2.5, CimioAGDesc = 'a;b'",
            "UPDATE Tags SET UnitType = 1, SourceUnits = 1, Description = 'flow', TagType = 1, CIMIODevice = 'IOP1', LowLimit = 0, UpperLimit = 100 WHERE TID = 1" })
            Assert.Equal("", HostRun.Call(p, "ExecuteNonQuery", Pw, s).Trim());
        return p;
    }

    // the project dumped to files, one text; a new project takes it in
    static string DumpAndImport(string p)
    {
        // Each table is first written to its own text file under Exp; GetWholeDump then gathers
        // those files.
        foreach (string t in Tables)
            Assert.Equal("", HostRun.Call(p, "Table2TxtFile", Pw, t, "", "", "Exp", "").Trim());
        string sDump = HostRun.Call(p, "GetWholeDump", Pw, "Exp", string.Join(",", Tables), ";");
        // The dump text follows the textDB label, and its header names version 38.0 and the ';'
        // delimiter.
        string sDB = After(sDump, "textDB = ");
        Assert.StartsWith("Version=38.0\tDelimiter=;", sDB);
        Assert.Contains("Table-Tags\r\nTID;TagName;", sDB);
        string p2 = HostRun.NewProject();
        // Build 1 is read from the version string 38.0.1. The five counts follow Tables: Setup 1,
        // Tags 2, UnitsTypes 1, Units 1, Models 1.
        string s = HostRun.Call(p2, "PutWholeDump", Pw, "Imp", string.Join(",", Tables), sDB, ";", "38.0.1", "en-US", "");
        Assert.Contains("arrRSCount = (5 items)\n  1\n  2\n  1\n  1\n  1", s.Replace("\r", ""));
        Assert.Contains("iBuildNumberInDump = 1", s);
        // Moves the imported text tables into the real tables; an empty first line of the answer
        // means no error.
        s = HostRun.Call(p2, "Files2TextTables", "38.0", ";", Pw, string.Join(",", Tables), "", "", "", "Imp", "false", "null");
        Assert.StartsWith("\n", s.Replace("\r", ""));
        return p2;
    }

    [Fact]
    public void DumpedProjectIsImportedIntoANewProject()
    {
        string p2 = DumpAndImport(MakeProject());
        string s = HostRun.Call(p2, "GetTagList", Pw, "0,0,0,0,0");
        Assert.Contains("(2 rows)", s);
        // \w* spans a field whose value is not checked.
        Assert.Matches(@"1\tFI101\t\w*\tflow", s);
        s = HostRun.Call(p2, "GetAllUnits", Pw, "false", "", "0");
        Assert.Contains("1\tC\t\t1\t1.5", s);
        Assert.Contains("Temperature", s);
        s = HostRun.Call(p2, "GetSetupModelsRSs", Pw, "1");
        Assert.Matches(@"1\tM1\t\w*\tmodel one", s);
        // Setup's MessageLevel 3 and the a;b value survive the round trip, even though a;b
        // contains the delimiter.
        Assert.Contains("1\t\t3\t", s);
        Assert.Contains("a;b", s);
    }

    [Fact]
    public void PostImportFixesRunOnTheImportedProject()
    {
        string p2 = DumpAndImport(MakeProject());
        // SIG1 is a project-wide signal on TID 1, and BuildNumber is reset to 0 so that
        // UpdateBuildNumber has to set it again.
        HostRun.Call(p2, "ExecuteNonQuery", Pw, "INSERT INTO SigTIDs (SIGNAME, TID, IsOutput) VALUES ('SIG1', 1, 0)");
        HostRun.Call(p2, "ExecuteNonQuery", Pw, "UPDATE Setup SET BuildNumber = 0");
        Assert.Equal("", HostRun.Call(p2, "PostImportFinalFixes", "1", "38.0").Trim());
        Assert.Equal("", HostRun.Call(p2, "FixScheduleForRTOProjectPostImport", "38.0", "1", Pw).Trim());
        Assert.Equal("", HostRun.Call(p2, "UpdateModelsForFieldsMigratedFromSetup", Pw, "M1", "(HistoryRoot,/hist)").Trim());
        Assert.Equal("", HostRun.Call(p2, "UpdateBuildNumber", Pw).Trim());
        // HistoryRoot /hist comes from the (name,value) pair given to
        // UpdateModelsForFieldsMigratedFromSetup.
        string s = HostRun.Call(p2, "GetCliRS", Pw, "SELECT SaveModelAfterSuccRun, RunOrder, NumConsecutiveSuccRuns, HistoryRoot FROM Models");
        Assert.Contains("True\t1\t0\t/hist", s);
        // The plot scales equal FI101's limits, 0 and 100.
        Assert.Contains("FI101\t0\t100", HostRun.Call(p2, "GetCliRS", Pw, "SELECT TagName, LowerPlotScale, UpperPlotScale FROM Tags"));
        Assert.EndsWith("\n1\t1", HostRun.Call(p2, "GetCliRS", Pw, "SELECT ID, BuildNumber FROM Setup").Replace("\r", "").TrimEnd());
        s = HostRun.Call(p2, "GetCRJXandSigTIDMIDsRSs", Pw, "1");
        Assert.Contains("rsSigTIDMIDs =  (1 rows)", s);
        // SIG1 is copied into a per-model record for MID 1, keeping its TID and output flag.
        Assert.Contains("SIG1\t1\tFalse\t1", s);
        Assert.Contains("rsJournals =  (1 rows)", s);
        Assert.Contains("rsXFiles =  (1 rows)", s);
        // A model added after import gets its own case-script and signal records only through the
        // two Add calls, as shown for MID 4.
        HostRun.Call(p2, "ExecuteNonQuery", Pw, "INSERT INTO Models (MID, ModelName) VALUES (4, 'M4')");
        Assert.Equal("", HostRun.Call(p2, "AddCRJXRecordsForAModel", Pw, "M4").Trim());
        Assert.Equal("", HostRun.Call(p2, "AddSigTIDMIDsRecordsForAModel", Pw, "M4").Trim());
        s = HostRun.Call(p2, "GetCRJXandSigTIDMIDsRSs", Pw, "4");
        Assert.Contains("SIG1\t1\tFalse\t4", s);
        Assert.Contains("rsCaseScripts =  (1 rows)", s);
    }

    [Fact]
    public void CheckConflictsBeforePublishReportsTheUsersConflicts()
    {
        string p = MakeProject();
        HostRun.Call(p, "ExecuteNonQuery", Pw, "INSERT INTO SigTIDs (SIGNAME, TID, IsOutput) VALUES ('SIG1', 1, 0)");
        // The tag map has the form name=(name,type,device,source), and the signal map has the form
        // signal=(tag,output). FI101 arrives with device IOP2 where the project has IOP1, and SIG1
        // moves from FI101 to TI102, giving two messages.
        string s = HostRun.Call(p, "CheckConflictsBeforePublish", Pw, "M1", "1,2", "FI101=(FI101,1,IOP2,DS1),TI102=(TI102,0,,DS1)", "SIG1=(TI102,false)", "null", "");
        Assert.Contains("lstMessage = (2 items)", s);
        Assert.Contains("Tag FI101: type 1, device IOP1 here; type 1, device IOP2", s);
        Assert.Contains("Signal SIG1 now uses tag TI102 (was FI101).", s);
        Assert.Contains("bPWSigTagRenamed = True", s);
        // The rename is written back, so SIG1 now points at TID 2.
        Assert.Contains("\t2\tFalse", HostRun.Call(p, "GetCliRS", Pw, "SELECT SIGNAME, TID, IsOutput FROM SigTIDs"));
        // With the device matching IOP1 and no signal map, no messages come back.
        s = HostRun.Call(p, "CheckConflictsBeforePublish", Pw, "M1", "1", "FI101=(FI101,1,IOP1,DS1)", "null", "null", "");
        Assert.Contains("lstMessage = (0 items)", s);
        HostRun.Call(p, "ExecuteNonQuery", Pw, "INSERT INTO SigTIDMIDs (SIGNAME, TID, IsOutput, MID) VALUES ('SIG2', 1, 1, 1)");
        // A model-wide map of the form model={signal=(tag,output)} renames SIG2, which is stored
        // for MID 1, and sets the model-wide flag.
        s = HostRun.Call(p, "CheckConflictsBeforePublish", Pw, "M1", "", "null", "null", "M1={SIG2=(TI102,true)}", "");
        Assert.Contains("Signal SIG2 now uses tag TI102 (was FI101).", s);
        Assert.Contains("bMWSigTagRenamed = True", s);
        // A model in the map that does not exist gives a not-found message.
        Assert.Contains("M9 not found.", HostRun.Call(p, "CheckConflictsBeforePublish", Pw, "M9", "", "null", "null", "M9={SIG2=(TI102,true)}", ""));
    }

    [Fact]
    public void ModelRunDumpWritesTextTablesThatImportReadsBack()
    {
        string p = MakeProject();
        // Writes the input for run R1 to ModelRunInputs/R1.txt under the project folder.
        Assert.Equal("", HostRun.Call(p, "DumpInputForModelRun", "R1", "M1", "0").Trim());
        string sFile = File.ReadAllText(Path.Combine(p, "ModelRunInputs", "R1.txt"));
        Assert.Contains("Table-VARIABLES", sFile);
        string p2 = HostRun.NewProject();
        HostRun.Call(p2, "PutWholeDump", Pw, "Imp", "MODELS,VARIABLES,UNITSTYPES,UNITS", sFile, ";", "38.0", "", "");
        HostRun.Call(p2, "Files2TextTables", "38.0", ";", Pw, "MODELS,VARIABLES,UNITSTYPES,UNITS", "", "", "", "Imp", "true", "null");
        string s = HostRun.Call(p2, "GetCliRS", Pw, "SELECT MID, MID2, Name, VarUnitsType, VarUnitsType2, VariableUnits, SourceTag, SourceTag2 FROM textVariables");
        // In the text tables, IDs are shown as names (M1, Temperature, C, FI101), and the numeric
        // IDs are kept in the columns ending in 2.
        Assert.Contains("M1\t1\tB1.T\tTemperature\t1\tC\tFI101\t1", s);
        Assert.Contains("M1\tmodel one", HostRun.Call(p2, "GetCliRS", Pw, "SELECT ModelName, Description, WatchDog FROM textModels"));
        Assert.Contains("C\tTemperature\t1", HostRun.Call(p2, "GetCliRS", Pw, "SELECT Name, TypeID, TypeID2 FROM textUnits"));
    }

    [Fact]
    public void DataConditioningRunInputIsDumpedInTheReadersOrder()
    {
        string p = MakeProject();
        // The formula refers to TID 2 by number in brackets.
        HostRun.Call(p, "ExecuteNonQuery", Pw, "UPDATE Tags SET Formula = '[2]*2' WHERE TID = 1");
        HostRun.Call(p, "StartDataConditioningRun", "DC1", "", "d", "46366", "46367", "FI101,TI102", "1=true,2=true", "null", "null");
        // The run's input file is written to ConditionedData/DC1/InputForDCRun.txt.
        string s = File.ReadAllText(Path.Combine(p, "ConditionedData", "DC1", "InputForDCRun.txt"));
        // Sections are split on a blank line followed by "Table-", and the first line of each
        // section is its table name; the list fixes the order the reader expects.
        Assert.Equal(new[] { "SETUP", "TAGS", "SECTIONS", "BADDATASLICES", "BADDATASLICETAGS", "PATTERNS", "PATTERNTAGS", "PATTERNMATCHS", "UNITSTYPES", "UNITS" },
            s.Split("\r\n\r\nTable-").Skip(1).Select(t => t.Split("\r\n")[0]));
        // The FI101 row carries the unit type and unit names next to their IDs.
        Assert.Matches(@"\r\n1;FI101;\d*;flow;\d*;1;\d*;\d*;\d*;Temperature;1;\d*;C;1;", s);
        // The reference [2] is written as [TI102], the name of TID 2.
        Assert.Contains(";[TI102]*2;", s);
    }

    [Fact]
    public void TableDumpAndTagValuesAreTakenIn()
    {
        string p = MakeProject();
        HostRun.Call(p, "Table2TxtFile", Pw, "UnitsTypes", "", "", "Exp", "");
        // GetDump returns a single table's text under the textTable label; Name in its one row is
        // empty.
        string s = After(HostRun.Call(p, "GetDump", Pw, "Exp", "UnitsTypes", ";"), "textTable = ");
        Assert.EndsWith("Table-UnitsTypes\r\nID;UnitsType;Name\r\n1;Temperature;", s);
        s = HostRun.Call(p, "PutDump", Pw, WorkDir(p, ""), "Imp", "UnitsTypes", ";", s, "38.0", "", "", "");
        // Of the header fields ID, UnitsType and Name, only the first two are listed to load.
        Assert.Contains("arrFldToLoad = (2 items)\n  ID\n  UnitsType", s.Replace("\r", ""));
        // The TagVals text has two rows, FI101 and TID 7 named NOPE, which is not a tag.
        HostRun.Call(p, "PutDump", Pw, WorkDir(p, ""), "Imp", "TagVals", ";", "TID;TagName;Value;Quality;CharVal\r\n1;FI101;12.5;0;\r\n7;NOPE;3;0;x", "38.0", "", "", "");
        string sSQL = "INSERT INTO TagValsTemp (TID, TagName, [Value], Quality, CharVal) SELECT TID, TagName, Value, Quality, CharVal FROM TagVals.txt";
        // The numeric argument is the expected record count. With 2, the unknown tag is reported
        // in sRpt; with 3, the call answers that only 2 records exist.
        Assert.Contains("sRpt = Tag NOPE does not exist", HostRun.Call(p, "TagValsTxt2Table", Pw, "", sSQL, "2", "Imp", ""));
        Assert.StartsWith("There are only 2 records", HostRun.Call(p, "TagValsTxt2Table", Pw, "", sSQL, "3", "Imp", ""));
        HostRun.Call(p, "ExecuteNonQuery", Pw, "INSERT INTO textTags (TID, WeightGood, Dummy3, Formula2) VALUES (1, 4.5, '0', 'abc')");
        Assert.Equal("", HostRun.Call(p, "TagValFromTextTable", Pw, "true", "true").Trim());
        // Tags keeps WeightGood 1 and empty Dummy3 and Formula2, so the textTags values 4.5, '0'
        // and 'abc' are not copied.
        Assert.Contains("1\t1\t\t", HostRun.Call(p, "GetCliRS", Pw, "SELECT TID, WeightGood, Dummy3, Formula2 FROM Tags"));
    }

    [Fact]
    public void ImportMigrationsAndMessages()
    {
        string p = MakeProject();
        string sDir = Path.Combine(p, "ConditionedData", "R1");
        Directory.CreateDirectory(sDir);
        // The list file has a 37.0 header and one data row of seven fields.
        File.WriteAllText(Path.Combine(sDir, "ConditionedDataSetList.txt"), "Version=37.0\tDelimiter=;\tCulture=\r\n\r\nDatasetName;TimeStamp\r\nD1;2026-01-01 00:00;Y;Y;N;N;ok");
        // With 38.0 the file stays as it was; with 37.0, two U fields are inserted before the last
        // field.
        Assert.Equal("", HostRun.Call(p, "AddTwoFieldsToConditionedDataSetList", "38.0", "1").Trim());
        Assert.EndsWith(";N;N;ok", File.ReadAllText(Path.Combine(sDir, "ConditionedDataSetList.txt")));
        Assert.Equal("", HostRun.Call(p, "AddTwoFieldsToConditionedDataSetList", "37.0", "1").Trim());
        Assert.EndsWith("\r\nD1;2026-01-01 00:00;Y;Y;N;N;U;U;ok", File.ReadAllText(Path.Combine(sDir, "ConditionedDataSetList.txt")));
        string s;
        // an older Setup holds fields now of the RTO model; only the fields Setup still has are loaded
        s = HostRun.Call(p, "PutWholeDump", Pw, "Imp", "Setup", "Version=37.0\r\n\r\nTable-Setup\r\nID;MessageLevel;RTOModelName;HistoryRoot\r\n1;2;M1;/h", ";", "37.0.5", "", "");
        // RTOModelName and HistoryRoot are reported for the model, build 5 is read from 37.0.5,
        // and migration is switched on.
        Assert.Contains("sRTOModelName = M1\n", s.Replace("\r", ""));
        Assert.Contains("(HistoryRoot, /h)", s);
        Assert.Contains("bCurVerMigrationOn = True", s);
        Assert.Contains("iBuildNumberInDump = 5", s);
        // The last argument limits Setup to ID and MessageLevel.
        HostRun.Call(p, "Files2TextTables", "37.0", ";", Pw, "Setup", "", "", "", "Imp", "false", "Setup=(ID,MessageLevel)");
        Assert.Contains("1\t2", HostRun.Call(p, "GetCliRS", Pw, "SELECT ID, MessageLevel FROM Setup"));
        // a dump older than per-model scripts: its one record goes to every model
        Assert.Contains("bNeedToAddMIDToCRJX = True", HostRun.Call(p, "PutWholeDump", Pw, "Imp", "CaseScripts", "Version=37.0\r\n\r\nTable-CaseScripts\r\nCase1;Case2\r\nc1;c2", ";", "37.0", "", ""));
        // Model 3 is added before the post-import step, so the single c1 record ends up under MID
        // 1 and MID 3.
        HostRun.Call(p, "ExecuteNonQuery", Pw, "INSERT INTO Models (MID, ModelName) VALUES (3, 'M3')");
        HostRun.Call(p, "Files2TextTables", "37.0", ";", Pw, "CaseScripts", "", "", "", "Imp", "false", "null");
        Assert.Equal("", HostRun.Call(p, "AddMissingCRJXRecordsPostImport", "37.0", "true", Pw).Trim());
        s = HostRun.Call(p, "GetCliRS", Pw, "SELECT MID, Case1 FROM CaseScripts").Replace("\r", "");
        Assert.Contains("(2 rows)\nMID\tCase1\n1\tc1\n3\tc1", s);
        // After the call, FI101 has AveragePeriod 120, marked as user entered.
        Assert.Equal("", HostRun.Call(p, "UpdateDBForImportOfAverageDatasets", Pw, "2").Trim());
        Assert.Contains("FI101\t120\tTrue", HostRun.Call(p, "GetCliRS", Pw, "SELECT TagName, AveragePeriod, AveragePeriodUserEntered FROM Tags"));
        Assert.Equal("", HostRun.Call(p, "ReinitializeBeforeImportingData").Trim());
        // With the agent null and no command set, the first line of the output is empty.
        Assert.Equal("", HostRun.Call(p, "ExecuteUpdateOnLineCommand", p, "M1", "null").Split('\n')[0].Trim());
        // The script writes its working directory, and the later check shows the command runs in
        // the project folder. File.SetUnixFileMode is not supported on Windows.
        File.WriteAllText(Path.Combine(p, "upd.sh"), "#!/bin/sh\npwd > ran.txt\n");
        File.SetUnixFileMode(Path.Combine(p, "upd.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        HostRun.Call(p, "ExecuteNonQuery", Pw, "UPDATE Models SET UpdateOnlineCmd = 'upd.sh'");
        Assert.Contains("Update command upd.sh executed successfully.", HostRun.Call(p, "ExecuteUpdateOnLineCommand", p, "M1", "agent"));
        Assert.Equal(p, File.ReadAllText(Path.Combine(p, "ran.txt")).Trim());
        HostRun.Call(p, "ExecuteNonQuery", Pw, "UPDATE Models SET UpdateOnlineCmd = 'none.sh'");
        // A command file that does not exist is reported by name.
        Assert.Contains("none.sh does not exist.", HostRun.Call(p, "ExecuteUpdateOnLineCommand", p, "M1", "agent"));
        File.WriteAllText(Path.Combine(p, "msg.txt"), "one\r\ntwo\r\nthree\r\n");
        // The lines after the last one seen, "one", are returned; with a time in 2100, none are.
        s = HostRun.Call(p, "GetNewMessage", Path.Combine(p, "msg.txt"), "one", "2000-01-01T00:00:00");
        Assert.Contains("lstMessage = (2 items)\n  two\n  three", s.Replace("\r", ""));
        Assert.Contains("lstMessage = (0 items)", HostRun.Call(p, "GetNewMessage", Path.Combine(p, "msg.txt"), "one", "2100-01-01T00:00:00"));
    }

    [Fact]
    public void DumpErrorsAreReported()
    {
        string p = MakeProject();
        // Each entry point answers "Invalid password." when given a bad password.
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "GetWholeDump", "bad", "Exp", "Tags", ";"));
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "PutWholeDump", "bad", "Imp", "Tags", "", ";", "38.0", "", ""));
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "Files2TextTables", "38.0", ";", "bad", "Tags", "", "", "", "Imp", "false", "null"));
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "CheckConflictsBeforePublish", "bad", "M1", "1", "null", "null", "null", ""));
        // The dump holds only Tags, so the first line of the answer names the missing Units.
        string s = HostRun.Call(p, "PutWholeDump", Pw, "Imp", "Tags,Units", "Version=38.0\r\n\r\nTable-Tags\r\nTID;TagName\r\n5;X", ";", "38.0", "", "");
        Assert.Contains("Units", s.Split('\n')[0]);
        // Nothing has been exported to a Nowhere folder, so Units has no file to read.
        Assert.Contains("Units", HostRun.Call(p, "Files2TextTables", "38.0", ";", Pw, "Units", "", "", "", "Nowhere", "false", "null").Split('\n')[0]);
        // The unsupported dump version 39.0 is named in the answer.
        Assert.Contains("39", HostRun.Call(p, "PutDump", Pw, WorkDir(p, ""), "Imp", "Tags", ";", "TID;TagName", "39.0", "", "", ""));
        // A folder with no exported files gives an empty list.
        Assert.Contains("(0 items)", HostRun.Call(p, "GetWholeDump", Pw, "Nowhere", "Tags", ";"));
    }
}
