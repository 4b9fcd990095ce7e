/*
 * Serves configuration-database requests for clients through static methods that each check the
 * caller's password against m_PwOnServer, do their work, and return an error string that is empty
 * on success and otherwise ends with the failing routine's name. The readers compare client-held
 * OLE Automation timestamps with the server's per-table or per-field timestamps and query only
 * when the client copy is stale, then stamp the client arrays with a time taken just before the
 * query. The tag editors share one staged pattern: empty TempTag9s, load client-supplied
 * semicolon-delimited text into it through a per-client work folder, confirm the row count, apply
 * commands against it and, in most of them, empty it again. The remaining methods hand file
 * export, dump reading and file loading to helpers that use the same folder. Every database call
 * here runs inside a lock on m_cnCfgDBSQLLockObject around the connection from GetCfgDBCn, so
 * these static methods never use that connection at the same time.
 */
namespace AOLConfigDLL
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using AOLUtils;
    using AOLLocalization;
    using myResources = AOLLocalization.Properties.Resources;

    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Returns, in rs, only the columns of one configuration table that the client lacks, plus
        /// the table's ID column. Changed and TimeStamp are parallel arrays indexed by field
        /// position. A flag is set when the client's stamp for that position is older than the
        /// server's. TimeStamp must be at least as long as Changed. Changed must have at least
        /// lastFieldOrder entries, because the column loop reads that many flags. Flags are only
        /// ever set to true here, never cleared, so the caller must reset them between calls.
        /// </summary>
        public static string GetTable(string sPw, int Table_ID, ref bool[] Changed, ref double[] TimeStamp, ref DataTable rs)
        {
            // Empty means success; every failure path jumps to ExitRoutine with a message in this
            // string rather than throwing.
            string errString = "";
            try
            {
                // The shared server password gates every call; a mismatch returns the
                // InvalidPassword resource text and leaves rs and both arrays untouched.
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }
                // Releases the caller's previous table before any new query. rs is therefore null
                // whenever the method returns without querying, and that includes the case where
                // nothing has changed.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                // Exclusive upper bound on the field positions scanned when the column list is
                // built. Each table ID pairs it with that table's field metadata from
                // dicAOLTableInfo, which is later used to look up the UserEntered flag.
                short lastFieldOrder;
                AOLTableInfo nAOLTableInfo = null;
                // The same table IDs are tested again below to pick the ID column and the
                // FROM/ORDER BY clause, so a new table must be added to all three chains.
                if (Table_ID == 9) //Tags
                {
                    lastFieldOrder = 78;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["TAGS"];
                }
                else if (Table_ID == 2) //Models
                {
                    lastFieldOrder = 103;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["MODELS"];
                }
                else if (Table_ID == 22) //Variables
                {
                    lastFieldOrder = 84;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["VARIABLES"];
                }
                else if (Table_ID == 3) //RunSequences
                {
                    lastFieldOrder = 7;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["RUNSEQUENCES"];
                }
                else if (Table_ID == 5) //ResultSets
                {
                    lastFieldOrder = 16;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["RESULTSETS"];
                }
                else if (Table_ID == 6) //DCRuns
                {
                    lastFieldOrder = 26;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["DCRUNS"];
                }
                else if (Table_ID == 45) //CleanupSpecs
                {
                    lastFieldOrder = 6;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["CLEANUPSPECS"];
                }
                else if (Table_ID == 46) //ResultsPlots
                {
                    lastFieldOrder = 14;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["RESULTSPLOTS"];
                }
                else if (Table_ID == 4) //ModelRunInputs
                {
                    lastFieldOrder = 2;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["MODELRUNINPUTS"];
                }
                else if (Table_ID == 8) //Snapshots
                {
                    lastFieldOrder = 8;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["SNAPSHOTS"];
                }
                else if (Table_ID == 29) //CustomForms
                {
                    lastFieldOrder = 9;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["FORMS"];
                }
                else if (Table_ID == 11) //BadDataSlices
                {
                    lastFieldOrder = 7;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["BADDATASLICES"];
                }
                else if (Table_ID == 12) //BadDataSliceTags
                {
                    lastFieldOrder = 5;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["BADDATASLICETAGS"];
                }
                else if (Table_ID == 13) //Patterns
                {
                    lastFieldOrder = 6;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["PATTERNS"];
                }
                else if (Table_ID == 14) //PatternTags
                {
                    lastFieldOrder = 18;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["PATTERNTAGS"];
                }
                else if (Table_ID == 15) //PatternMatchs
                {
                    lastFieldOrder = 13;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["PATTERNMATCHS"];
                }
                else if (Table_ID == 7) //TrainingObjects
                {
                    lastFieldOrder = 38;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["TRAININGOBJECTS"];
                }
                else if (Table_ID == 23) //TrainingObjTags
                {
                    lastFieldOrder = 14;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["TRAININGOBJTAGS"];
                }
                else if (Table_ID == 26) //NNLayers
                {
                    lastFieldOrder = 7;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["NNLAYERS"]; 
                }
                else if (Table_ID == 24) //TrainedVars
                {
                    lastFieldOrder = 12;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["TRAINEDVARS"];
                }
                else if (Table_ID == 25) //TrainingResults
                {
                    lastFieldOrder = 8;
                    nAOLTableInfo = AOLSystemHelper.dicAOLTableInfo["TRAININGRESULTS"];
                }
                else
                {
                    // An unknown ID stops the call before any flag or timestamp is touched.
                    errString = string.Format(myResources.UnexpectedTableIDEncountered, Table_ID.ToString());
                    goto ExitRoutine;
                }

                // For each tracked position, GetCfgTimeStampIndex translates the pair (Table_ID,
                // position) into a slot in the server's timestamp store. A lookup error aborts the
                // call, and any flags already set in earlier passes are kept.
                for (short iii = 0; iii < Changed.Length; iii++)
                {
                    errString = AOLSystemHelper.GetCfgTimeStampIndex(Table_ID, iii, out short nIndex);
                    if (errString.Length > 0)
                    {
                        goto ExitRoutine;
                    }
                    // Stale test on OLE Automation day numbers: a client value of 45000.25 against
                    // a server value of 45000.75 means the field changed half a day after the
                    // client last read it, so that flag turns true. Equal values count as up to
                    // date.
                    if (TimeStamp[iii] < AOLSystemHelper.GetCfgTimeStampByIndex(nIndex))
                    {
                        Changed[iii] = true;
                    }
                }
                // When the second-to-last flag is set, every flag before it is forced true, so the
                // query returns all tracked columns. For a five-entry array with Changed[3] true,
                // entries 0 to 2 become true and entry 4 keeps its own result.
                if (Changed[Changed.Length - 2] == true)
                {
                    for (short iii = 0; iii < Changed.Length - 2; iii++)
                    {
                        Changed[iii] = true;
                    }
                }

                // Scans for any true flag; a single one is enough to run the query.
                bool bNotChanged = true;
                for (int iii = 0; iii < Changed.Length; iii++)
                {
                    if (Changed[iii] == true)
                    {
                        bNotChanged = false;
                        break;
                    }
                }
                if (bNotChanged == true)
                {
                    // Nothing is stale, so the method returns success with rs null and no
                    // timestamp moved; the caller keeps its cached copy.
                    goto ExitRoutine;
                }

                string SQL = "SELECT ";
                // The ID column is always selected first, whatever the flags say, so the returned
                // rows can be matched to the client's cached rows.
                string sIDFieldName;
                if (Table_ID == 9) //Tags
                {
                    sIDFieldName = "TID";
                }
                else if (Table_ID == 2) //Models
                {
                    sIDFieldName = "MID";
                }
                else if (Table_ID == 22) //Variables
                {
                    sIDFieldName = "VarID";
                }
                else if (Table_ID == 3) //RunSequences
                {
                    sIDFieldName = "SeqID";
                }
                else if (Table_ID == 5) //ResultSets
                {
                    sIDFieldName = "ResultSetID";
                }
                else if (Table_ID == 6) //DCRuns
                {
                    sIDFieldName = "DCRunID";
                }
                else if (Table_ID == 45) //CleanupSpecs
                {
                    sIDFieldName = "ID";
                }
                else if (Table_ID == 46) //ResultsPlots
                {
                    sIDFieldName = "ID";
                }
                else if (Table_ID == 4) //ModelInputs
                {
                    sIDFieldName = "ID";
                }
                else if (Table_ID == 8) //Snapshots
                {
                    sIDFieldName = "SnapshotID";
                }
                else if (Table_ID == 29) //CustomForms
                {
                    sIDFieldName = "FID";
                }
                else if (Table_ID == 11) //BadDataSlices
                {
                    sIDFieldName = "AUTOID";
                }
                else if (Table_ID == 12) //BadDataSliceTagsTableID
                {
                    sIDFieldName = "AUTOID";
                }
                else if (Table_ID == 7) //TrainingObjects
                {
                    sIDFieldName = "AUTOID";
                }
                else if (Table_ID == 23) //TrainingObjTags
                {
                    sIDFieldName = "AUTOID";
                }
                else if ((Table_ID == 26) || (Table_ID == 24)
                    || (Table_ID == 25)) //NNLayers, TrainedVars, TrainingResults
                {
                    sIDFieldName = "AUTOID";
                }
                else if ((Table_ID == 13) || (Table_ID == 14)
                    || (Table_ID == 15)) //Patterns, PatternTags, PatternMatchs
                {
                    sIDFieldName = "AUTOID";
                }
                else
                {
                    sIDFieldName = "";
                    errString = string.Format(myResources.UnexpectedTableIDEncountered, Table_ID.ToString());
                    goto ExitRoutine;
                }

                // The trailing comma and space are removed further down if no other column
                // follows.
                SQL += "[" + sIDFieldName + "], ";
                List<string> lstFields = new List<string>();
                // Positions at or beyond lastFieldOrder are never turned into columns, even when
                // their flag is set; their timestamps are still refreshed at the end.
                for (short iii = 0; iii < lastFieldOrder; iii++)
                {
                    if (Changed[iii] == true)
                    {
                        // Resolves the column name for this table and position; an error here
                        // aborts before any SQL is run.
                        errString = AOLSystemHelper.GetFieldName(Table_ID, iii, out string sFieldName);
                        if (errString.Length > 0)
                        {
                            goto ExitRoutine;
                        }
                        // The case-insensitive comparison skips the ID column because it was
                        // already placed first; without this check it would be selected twice.
                        if (String.Compare(sIDFieldName, sFieldName, true) != 0)
                        {
                            lstFields.Add("[" + sFieldName + "]");
                            string sUpperFieldName = sFieldName.ToUpper();
                            // Fields whose metadata has HasUserEnteredFlag also bring along a
                            // companion column named with the suffix UserEntered. The metadata
                            // lookup uses the upper-cased field name as its key.
                            if (nAOLTableInfo.dicAOLFieldInfo.ContainsKey(sUpperFieldName) && (nAOLTableInfo.dicAOLFieldInfo[sUpperFieldName].HasUserEnteredFlag == true))
                            {
                                lstFields.Add("[" + sFieldName + "UserEntered]");
                            }
                        }
                    }
                }
                // With no data columns, "SELECT [TID], " is trimmed to "SELECT [TID]", so the
                // statement becomes "SELECT [TID] FROM Tags ORDER BY TagName".
                if (lstFields.Count == 0)
                {
                    SQL = SQL.TrimEnd(new char[] { ' ', ',' });
                }
                // Example with two changed Tags fields: "SELECT [TID], [TagName],[Descr] FROM ",
                // where Descr stands for whatever name GetFieldName returns.
                SQL += string.Join(",", lstFields) + " FROM ";

                // Each table has its own fixed sort column. Order is a reserved word, so it is
                // bracketed. Every ID accepted above has a branch here.
                if (Table_ID == 9) //Tags
                {
                    SQL += "Tags ORDER BY TagName";
                }
                else if (Table_ID == 2) //Models
                {
                    SQL += "Models ORDER BY ModelName";
                }
                else if (Table_ID == 22) //Variables
                {
                    SQL += "Variables ORDER BY Name";
                }
                else if (Table_ID == 3) //RunSequences
                {
                    SQL += "RunSequences ORDER BY [Order]";
                }
                else if (Table_ID == 5) //ResultSets
                {
                    SQL += "ResultSets ORDER BY [Order]";
                }
                else if (Table_ID == 6) //DCRuns
                {
                    SQL += "DCRuns ORDER BY [DCRunID]";
                }
                else if (Table_ID == 45) //CleanupSpecs
                {
                    SQL += "CleanupSpecs ORDER BY [Folder]";
                }
                else if (Table_ID == 46) //ResultsPlots
                {
                    SQL += "ResultsPlots ORDER BY [Name]";
                }
                else if (Table_ID == 4) //ModelInputs
                {
                    SQL += "ModelRunInputs ORDER BY [Name]";
                }
                else if (Table_ID == 8) //Snapshots
                {
                    SQL += "Snapshots ORDER BY [Name]";
                }
                else if (Table_ID == 29) //CustomForms
                {
                    SQL += "Forms ORDER BY FormName";
                }
                else if (Table_ID == 11) //BadDataSlices
                {
                    SQL += "BadDataSlices ORDER BY AutoID";
                }
                else if (Table_ID == 12) //BadDataSliceTags
                {
                    SQL += "BadDataSliceTags ORDER BY AutoID";
                }
                else if (Table_ID == 7) //TrainingObjects
                {
                    SQL += "TrainingObjects ORDER BY AutoID";
                }
                else if (Table_ID == 23) //TrainingObjTags
                {
                    SQL += "TrainingObjTags ORDER BY AutoID";
                }
                else if (Table_ID == 26) //NNLayers
                {
                    SQL += "NNLayers ORDER BY AutoID";
                }
                else if (Table_ID == 24) //TrainedVars
                {
                    SQL += "TrainedVars ORDER BY AutoID";
                }
                else if (Table_ID == 25) //TrainingResults
                {
                    SQL += "TrainingResults ORDER BY AutoID";
                }
                else if (Table_ID == 13) //Patterns
                {
                    SQL += "Patterns ORDER BY AutoID";
                }
                else if (Table_ID == 14) //PatternTags
                {
                    SQL += "PatternTags ORDER BY AutoID";
                }
                else if (Table_ID == 15) //PatternMatchs
                {
                    SQL += "PatternMatchs ORDER BY AutoID";
                }

                // The snapshot time is taken before the read. A change that the server stamps
                // while the query is running then carries a later time than SnapTime and is picked
                // up on the next call.
                double SnapTime = DateTime.Now.ToOADate();
                // All database work in this class goes through this one lock and the shared
                // connection from GetCfgDBCn.
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), SQL, out rs);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                // Only positions that were marked stale get the new time. The arrays are updated
                // only after the query succeeds, so a failed read leaves them unchanged and the
                // next call tries again.
                for (int iii = 0; iii < Changed.Length; iii++)
                {
                    if (Changed[iii] == true)
                    {
                        TimeStamp[iii] = SnapTime;
                    }
                }
            }
            catch (Exception ee)
            {
                // Any exception, such as a missing dictionary key or an index beyond the arrays,
                // becomes the returned message plus its stack trace.
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }
            ExitRoutine:
            if (errString.Length > 0)
            {
                // Appends the declaring class and the method signature, so a message passed up
                // through several layers still names where it started.
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Refreshes, as whole tables, every table listed in
        /// AOLSystemHelper.TablesWithSingleTimestamp. rs, TimeStamp and sErr are parallel arrays in
        /// that list's order and must be at least as long as the list. The return value reports
        /// only password failures and exceptions; errors for individual tables are left in sErr.
        /// </summary>
        public static string GetWholeTables(string sPw, ref DataTable[] rs, ref double[] TimeStamp, ref string[] sErr)
        {
            string errString = "";
            // Filled by the order-field lookup for each stale table; an empty value leaves the
            // SELECT unordered.
            string sOrderFld = string.Empty;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                // First pass: clears every per-table error and releases every previous result, so
                // a null rs entry after the call means that table was not refetched.
                for (int iii = 0; iii < AOLSystemHelper.TablesWithSingleTimestamp.Count; iii++)
                {
                    sErr[iii] = "";
                    if (rs[iii] != null)
                    {
                        rs[iii].Clear();
                        rs[iii].Dispose();
                        rs[iii] = null;
                    }
                }

                // Second pass: queries only the tables whose client stamp is older than their
                // single server stamp; the others keep a null result and their old stamp.
                for (int iii = 0; iii < AOLSystemHelper.TablesWithSingleTimestamp.Count; iii++)
                {
                    // m_arrCfgTimeStampIndexForTablesWithSingleTimestamp maps a list position to
                    // the server timestamp slot, so it must stay in step with
                    // TablesWithSingleTimestamp.
                    if (TimeStamp[iii] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.m_arrCfgTimeStampIndexForTablesWithSingleTimestamp[iii]))
                    {
                        string sTableName = AOLSystemHelper.TablesWithSingleTimestamp[iii];
                        sErr[iii] = AOLSystemHelper.GetOrderFiledNameForTablesWithSingleTimestamp(sTableName, out sOrderFld);
                        // Reads every column; these tables are tracked by one stamp, not per
                        // field, so there is no column selection.
                        string SQL = "SELECT * FROM " + AOLSystemHelper.TablesWithSingleTimestamp[iii];
                        if (sOrderFld != "")
                        {
                            SQL += " ORDER BY " + sOrderFld;
                        }

                        // Taken before the query for the same reason as in GetTable: a change
                        // during the read stays newer than the stored stamp.
                        double SnapTime = DateTime.Now.ToOADate();
                        lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                        {
                            sErr[iii] = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), SQL, out rs[iii]);
                        }
                        // On a failed read, the partial table is released and the loop stops. The
                        // return value stays empty, later tables keep null results and unchanged
                        // stamps, and the error text sits only in that table's sErr entry.
                        if (sErr[iii].Length > 0)
                        {
                            if (rs[iii] != null)
                            {
                                rs[iii].Clear();
                                rs[iii].Dispose();
                                rs[iii] = null;
                            }
                            goto ExitRoutine;
                        }
                        // The stamp advances only for a table that was read successfully.
                        TimeStamp[iii] = SnapTime;
                    }
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Single-table form of GetWholeTables: the caller supplies the table name, the server
        /// timestamp slot in iIndex and the sort column. rs is null on return unless the table was
        /// stale and was read without error.
        /// </summary>
        public static string GetWholeTable(string sPw, string TableName, short iIndex, string sOrderFld, out DataTable rs, ref double TimeStamp)
        {
            string errString = "";
            // An out parameter must be assigned on every path; null here also means "not
            // refetched" when the client stamp is current.
            rs = null;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                // Compares the client's stamp with the server slot named by iIndex; if the client
                // is current, the method returns success without querying.
                if (TimeStamp < AOLSystemHelper.GetCfgTimeStampByIndex(iIndex))
                {
                    string SQL = "SELECT * FROM " + TableName;
                    if (sOrderFld != "")
                    {
                        SQL += " ORDER BY " + sOrderFld;
                    }
                    double SnapTime = DateTime.Now.ToOADate();
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        errString = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), SQL, out rs);
                    }
                    if (errString.Length > 0)
                    {
                        goto ExitRoutine;
                    }
                    // Updated only after a successful read, so a retry after an error queries
                    // again.
                    TimeStamp = SnapTime;
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                // On any error, including an exception after the query, the partly filled table is
                // released so the caller never receives a half-built result.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Renames tags in a staged sequence built around the work table TempTag9s. The pairs of ID
        /// and new name arrive as delimited text and are loaded into TempTag9s. The caller's SQL in
        /// arrCommand[1] to arrCommand[3] is then run against it, and TempTag9s is emptied at the
        /// end. arrCommand must have at least four elements; element 0 is never executed here.
        /// </summary>
        public static string RenameTags(
            string sPw,
            ref string[] arrCommand,
            string sProjectTopDir,
            string sTableFName,
            string sTableContent,
            string sSchemaIni,
            string sClientFolderName,
            int nItem)
        {
            string errString = "";
            string myCommand;
            string myConfirm;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                // Each client gets its own subfolder under the configuration work directory for
                // the text file and schema.ini used in the load; CheckWorkDir must succeed first.
                string tempWorkDir = System.IO.Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);
                errString = AppUtils.CheckWorkDir(tempWorkDir);
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                //stage 2
                myCommand = "DELETE FROM TempTag9s";
                // Stage 2 begins by emptying TempTag9s and confirming, through this COUNT query,
                // that no rows remain, so leftovers from an earlier run cannot join the rename.
                myConfirm = "SELECT COUNT(*) As MyCount FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ChangeAndConfirm(
                                        GetCfgDBCn(),
                                        myCommand,
                                        myConfirm,
                                        0);
                }
                if (errString.Length > 0)
                {
                    errString = myResources.ErrorEncounteredWhileCleaningTempTag9sErr + errString;
                    goto ExitRoutine;
                }

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // Loads the client's semicolon-delimited content, described by sSchemaIni and
                    // written under sTableFName in the work folder, into the TID9 and TagName9
                    // columns of TempTag9s.
                    errString = AOLUtils.SQLDBUtils.AddNewRsFromContentStringViaCN
                                 (GetCfgDBCn(),
                                 tempWorkDir,
                                 AOLConstants.StringSemicolon,
                                 sSchemaIni,
                                 sTableFName,
                                 sTableContent,
                                 "TempTag9s (TID9, TagName9)",
                                 "SELECT TID9, TagName9");
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }               

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The loaded row count must equal nItem; a mismatch stops the rename before
                    // any command touches the Tags table.
                    errString = AOLUtils.SQLDBUtils.ConfirmCount(GetCfgDBCn(), myConfirm, nItem);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
                // Runs the three caller-supplied statements in order and stops at the first
                // failure. Commands that already ran are not undone, and their timestamps have
                // already been moved.
                for (int iii = 1; iii <= 3; iii++)
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        errString = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), arrCommand[iii]);
                    }
                    if (errString.Length > 0)
                    {
                        goto ExitRoutine;
                    }
                    // After the first command the Tags_TagName stamp is moved, and after the
                    // second and third the Tags_Validated stamp. GetTable then sees those server
                    // stamps as newer than the client copies and refetches the affected fields.
                    if (iii == 1)
                    {
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"), System.DateTime.Now.ToOADate());
                    }
                    else
                    {
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Validated"), System.DateTime.Now.ToOADate());
                    }
                }

                //Stage 4
                myCommand = "DELETE FROM TempTag9s";
                // Stage 4 empties the work table again once the commands have run.
                myConfirm = "SELECT COUNT(*) As MyCount FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ChangeAndConfirm(
                                        GetCfgDBCn(),
                                        myCommand,
                                        myConfirm,
                                        0);
                }
                if (errString.Length > 0)
                {
                    // No jump is needed here: ExitRoutine comes next, and it adds the routine name
                    // after this prefixed message.
                    errString = myResources.ErrorEncounteredWhileCleaningTempTag9sAfterTextFileHasBeenLoadedIntoTableErr + errString;
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Uses the same TempTag9s load as RenameTags, but runs every element of arrCommand from
        /// index 1 on. It then returns TempTag9s with the reference columns ModelRef, VarRef and
        /// TagRef that those commands are expected to fill. No configuration timestamp is moved.
        /// TempTag9s is not emptied afterwards, so its rows stay until the next staged call clears
        /// them.
        /// </summary>
        public static string GetTagRefs(
            string sPw,
            string[] arrCommand,
            string TableFName,
            string sTableContent,
            string SchemaIni,
            string ClientFolderName,
            out DataTable rs,
            int nTags)
        {
            string errString = "";
            string MyCommand;
            string myConfirm;
            rs = null;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                string tempWorkDir = System.IO.Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, ClientFolderName);
                errString = AppUtils.CheckWorkDir(tempWorkDir);
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                //stage 2
                MyCommand = "DELETE FROM TempTag9s";
                myConfirm = "SELECT COUNT(*) As MyCount FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ChangeAndConfirm(
                                        GetCfgDBCn(),
                                        MyCommand,
                                        myConfirm,
                                        0);
                }
                if (errString.Length > 0)
                {
                    // Unlike RenameTags and DeleteTags, a failure to clear the work table is
                    // returned without an added prefix.
                    goto ExitRoutine;
                }
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.AddNewRsFromContentStringViaCN
                                 (GetCfgDBCn(),
                                 tempWorkDir,
                                 AOLConstants.StringSemicolon,
                                 SchemaIni,
                                 TableFName,
                                 sTableContent,
                                 "TempTag9s (TID9, TagName9)",
                                 "SELECT TID9, TagName9");
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
               
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The load must produce exactly nTags rows before any command runs.
                    errString = AOLUtils.SQLDBUtils.ConfirmCount(GetCfgDBCn(), myConfirm, nTags);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
                // Starts at 1, so with a one-element array no command runs and the rows come back
                // as they were loaded.
                for (int iii = 1; iii < arrCommand.Length; iii++)
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        errString = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), arrCommand[iii]);
                    }
                    if (errString.Length > 0)
                    {
                        goto ExitRoutine;
                    }
                }

                // Reads back from the work table, not from Tags, so the result lists one row per
                // loaded tag.
                MyCommand = "SELECT TID9, TagName9, ModelRef, VarRef, TagRef FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), MyCommand, out rs);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Deletes the tags whose IDs are loaded into TempTag9s. nTags is the total the client
        /// expects before the delete and nTagsDel the number to remove. After the delete, the
        /// remaining Tags count must equal nTags minus nTagsDel.
        /// </summary>
        public static string DeleteTags(
            string sPw,
            string sProjectTopDir,
            string sTableFName,
            string sTableContent,
            string sSchemaIni,
            string sClientFolderName,
            int nTags,
            int nTagsDel)
        {
            string errString = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                string tempWorkDir = System.IO.Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);
                errString = AppUtils.CheckWorkDir(tempWorkDir);
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                //Stage 1
                string myCommand = "DELETE FROM TempTag9s";
                // Stage 1 empties the work table and confirms it holds zero rows before the IDs
                // are loaded.
                string myConfirm = "SELECT COUNT(*) As MyCount FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ChangeAndConfirm(
                                        GetCfgDBCn(),
                                        myCommand,
                                        myConfirm,
                                        0);
                }
                if (errString.Length > 0)
                {
                    errString = myResources.ErrorEncounteredWhileCleaningTempTag9sErr + errString;
                    goto ExitRoutine;
                }

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // Only the ID column is loaded here; TagName9 is not used by the delete.
                    errString = AOLUtils.SQLDBUtils.AddNewRsFromContentStringViaCN
                                 (GetCfgDBCn(),
                                 tempWorkDir,
                                 AOLConstants.StringSemicolon,
                                 sSchemaIni,
                                 sTableFName,
                                 sTableContent,
                                 "TempTag9s (TID9)",
                                 "SELECT TID9");
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The number of loaded IDs must equal nTagsDel before any tag row is changed.
                    errString = AOLUtils.SQLDBUtils.ConfirmCount(GetCfgDBCn(), myConfirm, nTagsDel);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                //Stage 3
                myCommand = "UPDATE Tags SET Dummy2 = ''";
                // Blanks the Dummy2 marker on every tag first, so a mark left from an earlier run
                // cannot cause an extra row to be deleted.
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), myCommand);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
                // Marks with 'zzzzz' exactly the tags whose TID matches a loaded TID9. IDs with no
                // match mark nothing.
                myCommand = "UPDATE Tags SET Tags.Dummy2 = 'zzzzz' FROM Tags INNER JOIN TempTag9s ON Tags.TID = TempTag9s.TID9 ";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), myCommand);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                // Deletes by marker rather than by join, so the delete uses only the rows marked
                // in the step before.
                myCommand = "DELETE FROM Tags WHERE Dummy2 = 'zzzzz'";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), myCommand);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }
                // Moves the deletion stamps for tags and for the bad-data-slice, pattern-tag and
                // pattern-match records. This happens before the count check below, so clients are
                // told of the change even if that check then fails.
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"), System.DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("BADDATASLICETAG_DELETED"), System.DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("PATTERNTAG_DELETED"), System.DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("PATTERNMATCH_DELETED"), System.DateTime.Now.ToOADate());

                myCommand = "SELECT COUNT(*) As MyCount FROM Tags";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // Example: with 120 tags before and 5 to delete, Tags must now hold 115 rows;
                    // any other count is returned as an error.
                    errString = AOLUtils.SQLDBUtils.ConfirmCount(GetCfgDBCn(), myCommand, nTags - nTagsDel);
                }
                if (errString.Length > 0)
                {
                    goto ExitRoutine;
                }

                //Stage 4
                myCommand = "DELETE FROM TempTag9s";
                // Stage 4 empties the work table once the delete has been confirmed.
                myConfirm = "SELECT COUNT(*) As MyCount FROM TempTag9s";
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.ChangeAndConfirm(
                                        GetCfgDBCn(),
                                        myCommand,
                                        myConfirm,
                                        0);
                }
                if (errString.Length > 0)
                {
                    errString = myResources.ErrorEncounteredWhileCleaningTempTag9sAtTheEndOfDeleteTagsBRoutineErr + errString;
                    goto ExitRoutine;
                }
                else
                {
                    // Only after a clean final stage does the file cleanup run; its result becomes
                    // the method's return value.
                    errString = FileFolderUtils.DeleteRawDataFromExcel_and_NoSSD_FileIfNoRawDataFileLeft();
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }        

        /// <summary>
        /// Writes a configuration table to a text file in the client's work folder through
        /// Table2TxtFileByCN, using the given schema.ini text, SQL command and file header. The
        /// password is checked only when bChkPw is true.
        /// </summary>
        public static string Table2TxtFileForConfigDB(
            bool bChkPw,
            string sPw,
            string sTableName,
            string sSchemaIni,
            string sCommand,
            string sClientFolderName,
            string sProjectTopDir,
            string sFileContentHeader)
        {
            string errString = "";
            try
            {
                // With bChkPw false the password is ignored entirely, so any sPw is accepted.
                if ((m_PwOnServer != sPw) && (bChkPw == true))
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                // The folder is passed on as it is; no CheckWorkDir call happens on this path.
                string tempWorkDir = System.IO.Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    errString = AOLUtils.SQLDBUtils.Table2TxtFileByCN(
                                        GetCfgDBCn(),
                                        sTableName,
                                        sSchemaIni,
                                        sCommand,
                                        tempWorkDir,
                                        sFileContentHeader);
                }
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Reads a dump of the tables named in arrTable from the client's work folder, joined with
        /// sDelimiter, into textDB. No database call is made, so no lock is taken.
        /// </summary>
        public static string GetWholeDump(string sPw, string ClientFolderName, ref string[] arrTable, string sDelimiter, string sProjectTopDir, out string textDB)
        {
            string errString = "";
            // textDB is empty on every path that does not reach the helper, including a password
            // failure.
            textDB = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    errString = myResources.InvalidPassword;
                    goto ExitRoutine;
                }

                // The helper gets the combined client folder path and may update arrTable through
                // the ref.
                errString = FileFolderUtils.GetWholeDump(System.IO.Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, ClientFolderName), ref arrTable, sDelimiter, out textDB);
            }
            catch (Exception ee)
            {
                errString = ee.Message + "\r\n" + ee.StackTrace;
            }

            ExitRoutine:
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }

        /// <summary>
        /// Passes a whole file-to-table load to Files2TextTablesViaCN, holding the lock for the
        /// full call. All the ref arrays and the optional dicTableFieldsToLoad go to the helper
        /// unchanged.
        /// </summary>
        public static string Files2TextTables(string sVer, string sDelimiter, string sPw, ref string[] arrTable, ref string[] arrSchemaIni, ref string[] arrCommand, ref int[] arrRSCount, string ClientFolderName, bool bIsTextTable, Dictionary<string, List<string>> dicTableFieldsToLoad = null)
        {
            string errString = "";
            // The password check sits outside the try block, and this method uses no goto; a
            // failure still gets the routine suffix below.
            if (m_PwOnServer != sPw)
            {
                errString = myResources.InvalidPassword;
            }
            else
            {
                try
                {
                    // Unlike the other methods, this one passes the work directory root and
                    // ClientFolderName separately, along with the password, and leaves it to the
                    // helper to combine them.
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        errString = AOLUtils.SQLDBUtils.Files2TextTablesViaCN(
                                        GetCfgDBCn(),
                                        AOLUtils.ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig,
                                        sVer,
                                        sDelimiter,
                                        sPw,
                                        ref arrTable,
                                        ref arrSchemaIni,
                                        ref arrCommand,
                                        ref arrRSCount,
                                        ClientFolderName,
                                        bIsTextTable,
                                        dicTableFieldsToLoad);
                    }
                }
                catch (Exception ee)
                {
                    errString = ee.Message + "\r\n" + ee.StackTrace;
                }               
            }

            // The same suffix rule as elsewhere: only a non-empty error gets the class and method
            // name appended.
            if (errString.Length > 0)
            {
                errString += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errString;
        }
    }
}
