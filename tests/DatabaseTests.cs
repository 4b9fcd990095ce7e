/*
 * Runs the configuration-database calls end to end through HostRun.Call. HostRun.Call takes a
 * project path, a call name and string arguments, and returns the call's text output, which the
 * asserts search. Each test starts from a new project seeded by NewProjectWithTags, and later
 * steps build on rows that earlier steps wrote. Record sets come back as tab-separated rows with a
 * "(n rows)" count, and carriage returns are stripped before multi-line matches.
 */
using System.IO;
using System.Linq;
using Xunit;

public class DatabaseTests
{
    /// <summary>
    /// Runs a query under the test password and returns the record set as text, so a test can look
    /// at a table directly after a call has changed it.
    /// </summary>
    static string Sql(string p, string sSQL) => HostRun.Call(p, "GetCliRS", HostRun.Pw, sSQL);

    static string NewProjectWithTags()
    {
        string p = HostRun.NewProject();
        // The second argument is a CRLF-separated list whose first line is the TagName header; the
        // asserts below rely on FI101, TI102 and PI103 getting TIDs 1, 2 and 3.
        HostRun.Call(p, "AddNewTags", HostRun.Pw, "", "TagName\r\nFI101\r\nTI102\r\nPI103\r\n");
        return p;
    }

    // records written, counted, read back, looked up by name, logged and copied
    [Fact]
    public void ConfigDatabaseIsReadAndWritten()
    {
        string p = NewProjectWithTags();
        // Two statements go in one comma-separated string: TID 3 gets TagType 1, and TIDs 1 and 2
        // get TagType 2.
        HostRun.Call(p, "ExecuteCommands", HostRun.Pw, "UPDATE Tags SET TagType = 1 WHERE TID = 3,UPDATE Tags SET TagType = 2 WHERE TID < 3");
        // Commits a tab-separated record set with a header row, adding TID 7 as LI107. The table
        // now holds TIDs 1, 2, 3 and 7.
        HostRun.Call(p, "CommitCliRS", HostRun.Pw, "SELECT TID, TagName, Description FROM Tags", "TID\tTagName\tDescription\n7\tLI107\tlevel");
        // Deletes TID 2 and then confirms the count: 4 rows minus 1 gives the expected 3, so no
        // error text comes back.
        HostRun.Call(p, "ChangeAndConfirm", HostRun.Pw, "DELETE FROM Tags WHERE TID = 2", "SELECT COUNT(*) FROM Tags", "3");
        Assert.Contains("7\tLI107\tlevel", Sql(p, "SELECT TID, TagName, Description FROM Tags"));
        // TIDs 1 and 3 still have a TagType above zero, and TID 7 was added without one, hence 2
        // at the start of the answer.
        Assert.StartsWith("2\n", HostRun.Call(p, "GetRSCount", HostRun.Pw, "SELECT * FROM Tags WHERE TagType > 0", "").Replace("\r", ""));
        Assert.Contains("nRsCount = 3", HostRun.Call(p, "CountRs", HostRun.Pw, "SELECT COUNT(*) FROM Tags"));
        Assert.StartsWith("LI107", HostRun.Call(p, "GetConfigInfo", HostRun.Pw, "SELECT TagName FROM Tags WHERE Description = 'level'"));
        // The answer is the largest TID, 7, plus one.
        Assert.StartsWith("8", HostRun.Call(p, "GetNextID", "Tags", "TID"));
        Assert.Contains("lID = 3", HostRun.Call(p, "GetIDByNameEx", "Tags", "TID", "TagName", "PI103", "=", "false", "0"));
        // An empty name with ">=" gives lID 1, while the pattern "PI*" finds PI103, which is TID
        // 3.
        Assert.Contains("lID = 1", HostRun.Call(p, "GetTIDByNameEx", "", "1", "", ">=", "0"));
        Assert.Contains("lID = 3", HostRun.Call(p, "GetTIDByNameEx", "PI*", "3", "", ">=", "0"));
        // Two queries and two null arguments go as parallel comma lists; the answer holds both
        // record sets, the second showing the aliased MAX(TID) as 7.
        string s = HostRun.Call(p, "GetRSArray", HostRun.Pw, "SELECT TagName FROM Tags WHERE TID = 1,SELECT MAX(TID) AS M FROM Tags", "null,null", "false");
        Assert.Contains("TagName\nFI101\n", s.Replace("\r", ""));
        Assert.Contains("M\n7\n", s.Replace("\r", ""));
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "UPDATE Setup SET ChangeLogSize = 10");
        HostRun.Call(p, "LogChange", "bob", "pc1", "Config", "it's renamed");
        // The apostrophe in the description is stored and read back unchanged.
        Assert.Contains("bob\tpc1\tConfig\tit's renamed", Sql(p, "SELECT * FROM ChangeLogs"));
        HostRun.Call(p, "ClearChangeLog");
        Assert.Contains("nRsCount = 0", HostRun.Call(p, "CountRs", HostRun.Pw, "SELECT COUNT(*) FROM ChangeLogs"));
        // A second project supplies the target folder. Reading q afterwards shows the three tags
        // left in p, so q now reads the copied files.
        string q = HostRun.NewProject(), sCopy = Path.Combine(q, "AOLConfig.mdf");
        Assert.Equal("", HostRun.Call(p, "CreateACopyOfCfgDB", sCopy, Path.Combine(q, "AOLConfig.ldf")).Trim());
        Assert.Contains("(3 rows)", Sql(q, "SELECT * FROM Tags"));
        // Deleting by the .mdf path removes the matching .ldf as well, as the next assert checks.
        HostRun.Call(p, "DeleteSQLDBFiles", sCopy);
        Assert.False(File.Exists(sCopy) || File.Exists(Path.Combine(q, "AOLConfig.ldf")));
    }

    // a full read of GetTable (a new client: every field by position, then added and deleted)
    [Fact]
    public void GetTableReadsTagsAndModelsInFull()
    {
        string p = NewProjectWithTags();
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO Models (MID, ModelName) VALUES (1, 'Crude')");
        // Table ID 9 answers with the three tags and table ID 2 with the one inserted model.
        Assert.Contains("rs =  (3 rows)", GetTable(p, 9, 78));
        Assert.Contains("rs =  (1 rows)", GetTable(p, 2, 103));
    }

    /// <summary>
    /// Builds the argument lists: nFields + 2 "false" values and as many "0" values, comma-joined,
    /// so 78 fields send 80 entries in each list.
    /// </summary>
    static string GetTable(string p, int iTableID, int nFields) => HostRun.Call(p, "GetTable", HostRun.Pw, iTableID.ToString(),
        string.Join(",", Enumerable.Repeat("false", nFields + 2)), string.Join(",", Enumerable.Repeat("0", nFields + 2)), "null");

    // mistakes the code checks: wrong password, counts not as expected, no model filter, unknown operator
    [Fact]
    public void DatabaseMistakesAreAnsweredWithTheCodesMessages()
    {
        string p = NewProjectWithTags();
        // Each call below gets a bad or mismatched input, and the error text is expected at the
        // start of the answer.
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "GetCliRS", "bad", "SELECT * FROM Tags"));
        // With an empty change statement only the count is checked: 3 tags against the expected 5.
        Assert.StartsWith("There are only 3 records in table SELECT COUNT(*) FROM Tags while 5 records are expected.",
            HostRun.Call(p, "ChangeAndConfirm", HostRun.Pw, "", "SELECT COUNT(*) FROM Tags", "5"));
        // ConfirmRSCount builds its own COUNT(*) AS MyCount query from the table name, and that
        // query appears in the message.
        Assert.StartsWith("There are only 3 records in table SELECT COUNT(*) AS MyCount FROM Tags while 2 records are expected.",
            HostRun.Call(p, "ConfirmRSCount", "1", HostRun.Pw, "Tags", "2", "false"));
        Assert.StartsWith("Model filter must be specified.", HostRun.Call(p, "GetVIDByNameEx", "", "0", "A", ">=", "0"));
        Assert.StartsWith("Unexpected operator: ?.", HostRun.Call(p, "GetTIDByNameEx", "", "127", "A", "?", "0"));
        Assert.StartsWith("Invalid password.", HostRun.Call(p, "GetWholeTables", "bad", "null,null", "0,0", ","));
        // An unknown table gives -1 rather than a message.
        Assert.StartsWith("-1", HostRun.Call(p, "GetNextID", "NoSuchTable", "ID"));
        // None of the failing calls above changed the three tags.
        Assert.Contains("(3 rows)", Sql(p, "SELECT * FROM Tags"));
    }

    // units listed (all, custom, by type, by name) and the distinct DCS/IMS units of the tags
    [Fact]
    public void UnitsAreListed()
    {
        string p = NewProjectWithTags();
        // Inserts one unit type and three units, of which only mK has Removable = 1. Tag TID 1
        // gets kg/h as its DCS/IMS units and the other two tags get degC.
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO UnitsTypes (ID, UnitsType, Name) VALUES (1, 'Temperature', 'TEMPERATURE');"
            + " INSERT INTO Units (UID, Name, TypeID, Factor, Offset, Removable, UnitRow, UnitCol) VALUES (1, 'K', 1, 1, 0, 0, 22, 1), (2, 'C', 1, 1, 273.15, 0, 22, 2), (3, 'mK', 1, 0.001, 0, 1, 22, 9);"
            + " UPDATE Tags SET DcsImsUnits = CASE TID WHEN 1 THEN 'kg/h' ELSE 'degC' END");
        string s = HostRun.Call(p, "GetAllUnits", HostRun.Pw, "false", "SELECT Name FROM Units ORDER BY Name", "0");
        // The caller's query orders by Name, so the rows come back as C, K, mK.
        Assert.Contains("rs =  (3 rows)\nName\nC\nK\nmK\n", s.Replace("\r", ""));
        Assert.Contains("rsUnits =  (1 rows)", s);
        // mK, the only removable unit, is listed with its 0.001 factor.
        Assert.Contains("3\tmK\t\t1\t0.001\t", HostRun.Call(p, "GetCustomUnits", HostRun.Pw, "0"));
        Assert.Contains("1\tTemperature\tTEMPERATURE", HostRun.Call(p, "GetCustomUOMRSs", HostRun.Pw));
        // Looking up C reports column 2 and its 273.15 offset; an unknown name gives a not-found
        // message.
        Assert.Contains("lUnitCol = 2\nOffset = 273.15", HostRun.Call(p, "GetUnitsInfoByName", HostRun.Pw, "C").Replace("\r", ""));
        Assert.StartsWith("XX not found.", HostRun.Call(p, "GetUnitsInfoByName", HostRun.Pw, "XX"));
        // The three tags hold only two distinct values, listed as degC and then kg/h.
        Assert.Contains("(2 items)\n  degC\n  kg/h", HostRun.Call(p, "GetUniqueDcsImsUnits", HostRun.Pw).Replace("\r", ""));
    }

    // a form cloned with its displays; journals and read scripts of a model defaulted and cleared
    [Fact]
    public void FormsClonedJournalsAndReadScriptsDefaultedAndCleared()
    {
        string p = NewProjectWithTags();
        // Form 1 has one row in each display table and a tag display for TID 3. Form 2 exists with
        // no description, and model 1 is Crude.
        HostRun.Call(p, "ExecuteNonQuery", HostRun.Pw, "INSERT INTO Forms (FID, FormName, Description) VALUES (1, 'Main', 'overview'), (2, 'Copy', NULL);"
            + " INSERT INTO ButtonDisplay (ButtonID, FID) VALUES (1, 1); INSERT INTO ButtonCondDisp (CondID, ButtonID) VALUES (1, 1);"
            + " INSERT INTO LabelDisplay (LabelID, FID) VALUES (1, 1); INSERT INTO GridDisplay (GridID, FID) VALUES (1, 1);"
            + " INSERT INTO GridRow (RowID, GridID) VALUES (1, 1); INSERT INTO TagDisplay (ID, FID, TID) VALUES (1, 1, 3);"
            + " INSERT INTO Models (MID, ModelName) VALUES (1, 'Crude')");
        Assert.Equal("", HostRun.Call(p, "CloneAForm", HostRun.Pw, "Main", "1", "Copy", "2").Trim());
        // Form 2 now carries the description of form 1, "overview".
        Assert.Contains("2\tCopy\tFalse\toverview", HostRun.Call(p, "GetFormList", HostRun.Pw, "true", "0,0,0,0", "0"));
        // The copied label, grid row and tag display get ID 2 and point at form 2 or grid 2, and
        // the tag display keeps TID 3.
        Assert.Contains("2\t2\n", Sql(p, "SELECT LabelID, FID FROM LabelDisplay").Replace("\r", ""));
        // The condition row is copied too: CondID 2 under the new button 2, which sits on form 2.
        Assert.Contains("CondID\tButtonID\tFID\n1\t1\t1\n2\t2\t2\n", Sql(p, "SELECT ButtonCondDisp.*, FID FROM ButtonCondDisp INNER JOIN ButtonDisplay"
            + " ON ButtonCondDisp.ButtonID = ButtonDisplay.ButtonID ORDER BY CondID").Replace("\r", ""));
        Assert.Contains("2\t2\n", Sql(p, "SELECT RowID, GridID FROM GridRow").Replace("\r", ""));
        Assert.Contains("2\t2\t3", Sql(p, "SELECT * FROM TagDisplay"));
        // Adds the per-model records for Crude first; the defaults and clears below then act on
        // MID 1.
        HostRun.Call(p, "AddCRJXRecordsForAModel", HostRun.Pw, "Crude");
        HostRun.Call(p, "DefaultJournals", HostRun.Pw, "1");
        HostRun.Call(p, "DefaultReadSupScripts", HostRun.Pw, "1");
        // The default journal names are made from the model name: Crude_Case1, Crude_Case2 and
        // Crude_FullCase.
        Assert.Contains("1\tCrude_Case1\tCrude_Case2\tCrude_FullCase", Sql(p, "SELECT * FROM Journals"));
        Assert.Contains("rec_param.ebs\topt_param.ebs\tParamRead", Sql(p, "SELECT * FROM ReadSupScripts"));
        HostRun.Call(p, "ClearJournals", HostRun.Pw, "1");
        HostRun.Call(p, "ClearReadSupScripts", HostRun.Pw, "1");
        // Clearing empties the three journal fields but keeps the row for MID 1.
        Assert.Contains("1\t\t\t\n", Sql(p, "SELECT * FROM Journals").Replace("\r", ""));
        // ReadSupScripts keeps three rows. In the first row, for MID 1, both case scripts are
        // emptied while Name stays Read.
        Assert.Contains("(3 rows)\nMID\tCase1\tCase2\tName\n1\t\t\tRead\n", Sql(p, "SELECT * FROM ReadSupScripts").Replace("\r", ""));
        // After the clears, the model shows an empty JouInit, JournalLevel 0 and ReadSuppInput 3.
        Assert.Contains("1\t\t0\t3", Sql(p, "SELECT MID, JouInit, JournalLevel, ReadSuppInput FROM Models"));
    }
}
