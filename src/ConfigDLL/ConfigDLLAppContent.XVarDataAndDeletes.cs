/*
 * Serves a model's variable data as tab-separated text rows, and edits variables, unit mappings
 * and tags in the configuration database. GetXVarData looks up the model's folders, opens the
 * variable-list database, and then either queries VarList directly or picks the first required
 * data file. When that file's write time differs from the stored stamp, it reloads the file's
 * table by reading the file through a version-specific COM reader and bulk inserting the rows. The
 * other routines run SQL, filter numeric IDs with IsIntegerText and stamp named configuration
 * timestamps. Each public method returns an empty string on success, or an error text ending with
 * the routine name.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

using AOLUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        #region "X var file access routines"

        // Reads the variable data of a model, reloading the file table when the file has changed
        // 11/30/16 : Add BoundType
        // 05/24/22 : Allow sOrderDir to either ASC or DESC
        // 05/28/22 : Pass sMisc (arrMisc joined by AOLConstants.StringVerticalBar), pass back sRes
        public static string GetXVarData(string sPw, string ClientFolderName, int iMID, string sFoldersIn, ref int iStartRow, ref int iEndRow, string sOrder, string sOrderDir,
            ref bool[] arrXFileRequired, ref bool[] arrXFileExists, ref string sMisc, ref string sRes)
        {
            // Returns "" on success; on success sRes holds rows separated by CRLF, with fields
            // inside a row separated by a tab. sMisc receives arrMisc joined by the vertical-bar
            // constant on every exit, even after an early error. Every failing step jumps to
            // LReturn, which disposes the recordset, closes the variable-list connection, releases
            // the COM reader, restores the current folder and deletes any temporary copy. New
            // exits should go through LReturn too, not return directly.
            string sRetMsg = "";
            // Slots 0 and 1 come from GetXFileInfo, slots 2 to 4 hold the step index, feed index
            // and cleaning type as text, and slot 5 holds the variable count. Slots never reached
            // stay null and join as empty fields.
            string[] arrMisc = new string[6];
            string sModelDir = "";
            string sModelFile = "";
            string sExeDir = "";
            string sOffSizeDir = "";
            string sReplacedTableDir = null;

            short iJobType = 0;
            short iStepType = 0;
            short iStepIndex = 0;
            short iFeedIndex = 0;
            short iClnType = 0;
            short iJob = 0;

            string sSQL = "";
            int i = 0;
            bool bICstitch = false;
            int iLB = 0;
            int iUB = 0;

            // Scratch buffer of 14 type slots that XFileRdAll receives by ref; it is zeroed before
            // each read.
            long[] varType = new long[14];
            RTERTOCOMLib.XFileReader comReader = null;
            string sDataFile = "";

            int[] iSpec = null;
            double[] dVal = null;
            double[] dUpper = null;
            double[] dLower = null;
            double[] dStep = null;
            string[] sUnits = null;
            string[] saa = null;
            string[] saaa = null;
            string sData = null;
            int Row = 0;
            int row1 = 0;
            int Cnt = 0;
            int iRowCnt = 0;
            int iLastIdx = 0;

            // Selects the nine-field row layout with Spec, BoundType and bounds instead of the
            // four-field one (XID, LongName, Units, Value).
            bool bFullInfo = false;

            SqlConnection CliCn = null;
            DataTable CliRs = null;
            string ParFn = "";
            string sStm = null;
            string sCountStm = null;
            string sPath = null;
            string sWorkPath = null;
            string sTableName = null;
            string sSchema = null;
            string sxOrder = null;
            string sxValue = null;
            DateTime dtFileDate = default(DateTime);
            DateTime dtXFileDate = default(DateTime);
            short iValueFld = 0;
            int iReplacedRows = 0;
            string saa1 = null;
            // Set by ConnectToVarListDB; when true and sVersions is non-empty, the database is
            // unlocked at LReturn.
            bool bCreatedCli = false;

            string sVersions = "";
            string sModelVersion = "";
            string sAPVersion = "";
            string sOldDrive = "";
            string sNewDir = "";

            try
            {
                sMisc = "";
                sRes = "";

                // A plain string comparison against the server password; a mismatch returns the
                // localized message before any database is touched.
                if (!(sPw == m_PwOnServer))
                {
                    sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.InvalidPassword);
                    goto LReturn;
                }

                // sOrder and sOrderDir are concatenated into ORDER BY. Only a name that passes
                // IsSqlName is kept, otherwise XID is used. Only DESC in any letter case is kept,
                // otherwise ASC is used. For example, "LongName;x" becomes XID and "down" becomes
                // ASC.
                if (!IsSqlName(sOrder))
                    sOrder = "XID";
                if (!string.Equals(sOrderDir, "DESC", StringComparison.OrdinalIgnoreCase))
                    sOrderDir = "ASC";

                // The tab character separates fields within each row of sRes.
                saa1 = Convert.ToChar((int)ConsoleKey.Tab).ToString();  // FYI ASCII 9 = TAB

                // Bounds of the required-file flags; the search below scans iLB to iUB and maps
                // index i to job number i + 1.
                iLB = arrXFileRequired.GetLowerBound(0);
                iUB = arrXFileRequired.GetUpperBound(0);

                // A negative end row asks for the default window, rows 0 through 200.
                if (iEndRow < 0)
                {
                    iStartRow = 0;
                    iEndRow = 200;
                }

                // SQL wrapped in a lock object
                lock (m_cnCfgDBSQLLockObject)
                {
                    // Resolves the model's folders, job and step types, indexes and versions. Only
                    // this lookup holds the configuration-database lock; the variable-list work
                    // below runs outside it.
                    sRetMsg = SQLDBUtils.GetModelAttrsByMIDExEx(GetCfgDBCn(), iMID, sFoldersIn, out sModelDir, out sModelFile, out sExeDir, out sOffSizeDir, out iJobType,
                        out bICstitch, out iStepType, out sModelVersion, out iStepIndex, out iFeedIndex, out iClnType, out sVersions);

                } // lock (m_cnCfgDBSQLLockObject)

                if (!string.IsNullOrEmpty(sRetMsg))
                    goto LReturn;

                // Fills arrMisc[0], arrMisc[1] and the existence flags; index 0 of arrXFileExists
                // is the VarList database tested below.
                sRetMsg = GetXFileInfo(sModelDir, sExeDir, sOffSizeDir, iJobType, bICstitch, "", iStepType, iStepIndex, iFeedIndex, iClnType, sVersions,
                    out arrMisc[0], out arrMisc[1], ref arrXFileExists);
                if (!string.IsNullOrEmpty(sRetMsg))
                    goto LReturn;

                // Let's create caller return values
                arrMisc[2] = Convert.ToString(iStepIndex);
                arrMisc[3] = Convert.ToString(iFeedIndex);
                arrMisc[4] = Convert.ToString(iClnType);

                // For example, iStepType 1 with iJobType 2 gives the full layout, while iStepType
                // 3, or any iJobType other than 2, gives the short one.
                bFullInfo = iStepType <= 2 && iJobType == 2;

                if (!arrXFileExists[0]) // VarList Doesn't exist
                {
                    sRetMsg = global::AOLLocalization.Properties.Resources.ModelVariableDatabaseDoesNotExistPerformingOfflineToOnlineWillCreateIt;
                    goto LReturn;
                }

                // Opened once for both branches; the reload and grid steps reconnect only if CliCn
                // is null.
                sRetMsg = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sVersions, out bCreatedCli, out CliCn);
                if (sRetMsg != "")
                    goto LReturn;

                // VarList path: the grid query reads VarList alone with TOP iEndRow, and the
                // variable count comes from the NumVar cached in XFileTimeStamp.
                if (arrXFileRequired[0]) // VarList
                {
                    iJob = 1;
                    sTableName = FileFolderUtils.XTableName(1);
                    if (bFullInfo)
                        sSQL = "SELECT TOP " + Convert.ToString(iEndRow) + " XID, LongName, Units, Spec, BoundType, Value, UpperBound, LowerBound, StepBound FROM VarList WHERE NodeType = 0 ORDER BY " + sOrder + " " + sOrderDir;
                    else
                        sSQL = "SELECT TOP " + Convert.ToString(iEndRow) + " XID, LongName, Units, Value FROM VarList WHERE NodeType = 0 ORDER BY " + sOrder + " " + sOrderDir;
                    // Find out how many variables are there
                    sStm = "SELECT NumVar FROM XFileTimeStamp WHERE Name = 'VarList'";
                    // Rows[0] is read with no row check, so XFileTimeStamp must hold a VarList
                    // row; otherwise the exception lands in the catch and becomes the returned
                    // message.
                    sRetMsg = SQLDBUtils.GetCliRS(CliCn, sStm, out CliRs);
                    if (!string.IsNullOrEmpty(sRetMsg))
                        goto LReturn;
                    Cnt = Convert.ToInt32(CliRs.Rows[0]["NumVar"]);
                    if (CliRs != null)
                    {
                        CliRs.Clear();
                        CliRs.Dispose();
                        CliRs = null;
                    }
                    // If still not initialized
                    if (Cnt < 0)
                    {
                        // Let's count
                        sStm = "SELECT COUNT(*) As MyCount FROM VarList WHERE NodeType = 0";
                        // A negative NumVar means the count was never stored. The NodeType 0 rows
                        // are counted and the total is written back, so later calls skip the
                        // COUNT.
                        sRetMsg = SQLDBUtils.CountRs(CliCn, sStm, out Cnt);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        sStm = "UPDATE XFileTimeStamp SET NumVar = " + Convert.ToString(Cnt);
                        sRetMsg = SQLDBUtils.ExecuteNonQuery(CliCn, sStm);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                    }
                    // Slot 5 reports the number of variables, not the number of rows returned.
                    arrMisc[5] = Convert.ToString(Cnt);
                }
                else // Either SS and DMC2, and/or Treal*.p
                {
                    // Stays -1 if no required flag is set; the method then returns success with an
                    // empty sRes.
                    iJob = -1;
                    // Data files for jobs other than 11 are looked up under the off-size folder,
                    // in a subfolder named by the step index.
                    sReplacedTableDir = Path.Combine(sOffSizeDir, arrMisc[2]);

                    for (i = iLB; i <= iUB; i++)
                    {
                        if (arrXFileRequired[i])
                        {
                            // Only the first set flag is used; for example, flags set at indexes 3
                            // and 5 select job 4 and index 5 is ignored.
                            iJob = (short)(i + 1);
                            if (iJob == 11)
                                sPath = sExeDir;
                            else
                                sPath = sReplacedTableDir;
                            FileFolderUtils.XFileName(iJob, iStepIndex, iFeedIndex, iClnType, sPath, out ParFn, out iReplacedRows);
                            // The existence flag for this index is refreshed from the disk,
                            // overriding what GetXFileInfo reported.
                            arrXFileExists[i] = File.Exists(ParFn);
                            if (!arrXFileExists[i])
                            {
                                sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.RequiredFileDoesNotExist, ParFn);
                                goto LReturn;
                            }
                            if (iJob == 11) // treal*.P is placed in the run directory
                            {
                                // Job 11 is read from a .tmp copy that is overwritten on each
                                // call. ParFn then names the copy, and LReturn deletes it because
                                // iJob is 11.
                                File.Copy(ParFn, ParFn + ".tmp", true);
                                ParFn = ParFn + ".tmp";
                            }
                            break; // Once a first required file found get out
                        }
                    }
                    // No required file was chosen, so the method leaves with an empty message and
                    // no rows.
                    if (iJob <= 0)
                        goto LReturn;
                    sTableName = FileFolderUtils.XTableName(iJob);
                    // Get the number of variables if VarList not required and query it
                    sStm = "SELECT NumVar, TimeStamp FROM XFileTimeStamp WHERE Name = '" + sTableName + "'";
                    // Same single-row read as the VarList branch, this time also taking the stored
                    // TimeStamp that the file's write time is compared with.
                    sRetMsg = SQLDBUtils.GetCliRS(CliCn, sStm, out CliRs);
                    if (!string.IsNullOrEmpty(sRetMsg))
                        goto LReturn;
                    Cnt = Convert.ToInt32(CliRs.Rows[0]["NumVar"]);
                    dtXFileDate = Convert.ToDateTime(CliRs.Rows[0]["TimeStamp"]);
                    arrMisc[5] = Convert.ToString(Cnt);
                    if (CliRs != null)
                    {
                        CliRs.Clear();
                        CliRs.Dispose();
                        CliRs = null;
                    }
                    // Get the last write for the file if exists
                    dtFileDate = File.GetLastWriteTime(ParFn);
                    // Exact DateTime equality decides whether the table is current. Any
                    // difference, older or newer, triggers a full reload; equality skips to the
                    // grid query below.
                    if (!(dtFileDate == dtXFileDate))
                    {
                        // The table is emptied before reading so that the bulk insert below loads
                        // a fresh copy.
                        sStm = "DELETE FROM " + sTableName;
                        sRetMsg = SQLDBUtils.ExecuteNonQuery(CliCn, sStm);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;

                        sRetMsg = GetAPAPROOMFXeqDir();
                        if (!string.IsNullOrEmpty(sRetMsg))
                        {
                            sNewDir = "";
                            sOldDrive = "";
                            goto LReturn;
                        }

                        // Read it
                        // We need to restore curdir later, so store it
                        sNewDir = Environment.CurrentDirectory;
                        // Get the drive letter
                        sOldDrive = Path.GetPathRoot(sNewDir);
                        ArrayUtils.InitLongArray(varType, 0L);

                        // Called only after the current directory and its root have been saved, so
                        // that RestoreCurFolder can return to them after the read or at LReturn.
                        sRetMsg = SetFolderToAP();
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;

                        // Read spec, value, bound
                        iSpec = new int[Cnt];
                        // The arrays are sized by Cnt, the stored variable count; XFileRdAll fills
                        // one entry per variable in file order.
                        dVal = new double[Cnt];
                        dUpper = new double[Cnt];
                        dLower = new double[Cnt];
                        dStep = new double[Cnt];
                        // The internal version string forms the suffix of the COM ProgID used for
                        // the reader.
                        sRetMsg = GetAPlusInternalVersion(out sAPVersion);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        Trace.WriteLine(string.Format("RteRtoComVersion - {0}", sAPVersion));

                        // Late binding to the version specific XFileReader COM class
                        comReader = (RTERTOCOMLib.XFileReader)Activator.CreateInstance(Type.GetTypeFromProgID("Rtertocom.XFileReader." + sAPVersion) ?? typeof(RTERTOCOMLib.XFileReader));

                        // Type.GetTypeFromProgID returns null for an unregistered ProgID, in which
                        // case the reader is created from the interop class instead. XFileRdAll
                        // gets Cnt, the file path and the type buffer, and fills the bound, value,
                        // step, spec and units arrays by ref.
                        sRetMsg = XFileRdAll(ref comReader, Cnt, false, ParFn, ref varType, ref dLower, ref dVal, ref dUpper, ref dStep, ref iSpec, ref sUnits);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;

                        // The reader's pointers are released before the folder is restored and
                        // before the temporary file is deleted at LReturn.
                        if (comReader != null)
                            comReader.ReleasePointers();
                        // This code is to ensure removal of the dll from the file lock list.
                        // When we try to delete the file later it otherwise stays locked (COM object is supposed
                        // to be 'released' by the COM GC when the service API reference is removed. however, weird
                        // enough this does not happen properly;
                        try
                        {
                            while (Marshal.ReleaseComObject(comReader) == 0)
                                ;
                        }
                        catch (Exception)
                        {
                        }
                        // Clearing the reference means the cleanup at LReturn sees no reader to
                        // release after a successful read.
                        comReader = null;

                        // Set back the original current location
                        RestoreCurFolder(sOldDrive, sNewDir);
                        // Emptied after the restore, so the RestoreCurFolder call at LReturn
                        // receives empty values on this path.
                        sOldDrive = "";
                        sNewDir = "";
                        // check the record count
                        sCountStm = "SELECT COUNT(*) As MyCount FROM " + sTableName;
                        // An expected count of 0 confirms the DELETE has taken effect before
                        // inserting; on failure the message is prefixed with the table name.
                        sRetMsg = SQLDBUtils.ChangeAndConfirm(CliCn, "", sCountStm, 0);
                        if (!string.IsNullOrEmpty(sRetMsg))
                        {
                            sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.ErrorEncounteredWhileCleaningTableErr, sTableName) + sRetMsg;
                            goto LReturn;
                        }

                        // Build the data for the bulk insert
                        saa = new string[6];
                        // One header line plus Cnt data lines.
                        saaa = new string[Cnt + 1];
                        sSchema = "[" + sTableName + ".txt]" // <-- this file name should be the same as the bulk-table name
                            + "\r\nColNameHeader = True" // the first row holds the column names
                            + "\r\nFormat = TabDelimited"
                            + "\r\nCharacterSet = Unicode"
                            + "\r\nCol1=XID Long"
                            + "\r\nCol2=Spec Integer"
                           + "\r\nCol3=Value Double"
                           + "\r\nCol4=UpperBound Double"
                           + "\r\nCol5=LowerBound Double"
                           + "\r\nCol6=StepBound Double";
                        Row = 0;
                        saa[0] = "XID";
                        saa[1] = "Spec";
                        saa[2] = "Value";
                        saa[3] = "UpperBound";
                        saa[4] = "LowerBound";
                        saa[5] = "StepBound";
                        // Builds the format-file text for the six column names with the semicolon
                        // constant and returns it in sSchema; a non-empty message aborts the
                        // reload.
                        sRetMsg = SQLDBUtils.GetSQLSchemaForConfigTableBulkInsert(sTableName, AOLConstants.StringSemicolon, saa, false, out sSchema);
                        if (sRetMsg.Length > 0)
                            goto LReturn;
                        // saaa[0] is the header line; the bulk insert skips it with firstrow = 2.
                        saaa[Row] = String.Join(AOLConstants.StringSemicolon, saa);
                        saa[2] = "-1";
                        // XID is the 1-based position in the file, so table keys follow file
                        // order: the third variable read gets XID 3.
                        for (i = 0; i <= Cnt - 1; i++)
                        {
                            Row++;
                            saa[0] = Convert.ToString(Row);
                            saa[1] = Convert.ToString(iSpec[i]);
                            // Convert.ToString uses the current culture, so the decimal separator
                            // written to the data file follows the server's culture settings.
                            saa[2] = Convert.ToString(dVal[i]);
                            saa[3] = Convert.ToString(dUpper[i]);
                            saa[4] = Convert.ToString(dLower[i]);
                            saa[5] = Convert.ToString(dStep[i]);
                            saaa[Row] = String.Join(AOLConstants.StringSemicolon, saa);
                        }
                        // CRLF matches the rowterminator given in the bulk insert statement.
                        sData = String.Join("\r\n", saaa);

                        // BCP-IN the new data
                        sWorkPath = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, ClientFolderName);
                        // The per-client work folder must pass CheckWorkDir before the format file
                        // and data file are written into it.
                        sRetMsg = AppUtils.CheckWorkDir(sWorkPath);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        // The format file has a fixed name in the work folder, and the bulk insert
                        // statement references it by full path.
                        sRetMsg = FileFolderUtils.PutFileContent(Path.Combine(sWorkPath, "Schema.fmt"), sSchema);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        // The data file is named after the table it loads.
                        sDataFile = Path.Combine(sWorkPath, sTableName + ".txt");
                        sRetMsg = FileFolderUtils.PutFileContent(sDataFile, sData);
                        if (!string.IsNullOrEmpty(sRetMsg))
                        {
                            sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.FailedToWriteToFile, sDataFile);
                            goto LReturn;
                        }
                        // Both paths are embedded as SQL string literals, so single quotes are
                        // doubled. The field terminator must match the separator used to join each
                        // line above, and firstrow = 2 skips the header.
                        sStm = string.Format("bulk insert {0} from '{1}' with (fieldterminator = ';', rowterminator = '\\r\\n',  firstrow = 2, FORMATFILE  = '{2}')", sTableName, sDataFile.Replace("'", "''"), Path.Combine(sWorkPath, "Schema.fmt").Replace("'", "''"));
                        // check connection first
                        if (CliCn == null)
                        {
                            sRetMsg = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sVersions, out bCreatedCli, out CliCn);
                            if (sRetMsg != "")
                                goto LReturn;
                        }

                        // File2TableB receives the statement together with the work folder, data
                        // file and table name.
                        sRetMsg = SQLDBUtils.File2TableB(CliCn, sWorkPath, sStm, sDataFile, sTableName);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;

                        // Get variable names and units
                        saa = new string[9];
                        // One slot per requested row; the default window of 0 to 200 gives 201
                        // slots, while the query below returns at most 200 rows.
                        saaa = new string[(iEndRow - iStartRow + 1)];
                        // Names and units are read in XID order and paired by position with the
                        // arrays from the file, so the i-th VarList row is shown with the i-th
                        // value read.
                        sStm = "SELECT TOP 200 LongName, Units FROM VarList WHERE NodeType = 0 ORDER BY XID";
                        sRetMsg = SQLDBUtils.GetCliRS(CliCn, sStm, out CliRs);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        iRowCnt = CliRs.Rows.Count;
                        if (iRowCnt <= 0) // This may never be the case as VarList usually exists and contains some number of rows to get.
                            goto LReturn;
                        // iEndRow is trimmed to the rows actually found, so the caller learns the
                        // real end of the window.
                        if (iRowCnt < iEndRow)
                            iEndRow = iRowCnt;
                        i = 0;
                        foreach (DataRow rr in CliRs.Rows)
                        {
                            if (i >= saaa.Length) // More data than necessary -> done
                                break;
                            // Fills the nine-field layout from the arrays just read. Slot 4, the
                            // bound type, is never set here and joins as an empty field.
                            saa[0] = Convert.ToString(i + 1);
                            saa[1] = Convert.ToString(rr["LongName"]);
                            if (Convert.IsDBNull(rr["Units"]))
                                saa[2] = "";
                            else
                                saa[2] = Convert.ToString(rr["Units"]);

                            saa[3] = SpecTypeString((short)iSpec[i]);

                            saa[5] = dVal[i].ToString(StringUtils.DigitalFormat);
                            saa[6] = dUpper[i].ToString(StringUtils.DigitalFormat);
                            saa[7] = dLower[i].ToString(StringUtils.DigitalFormat);
                            saa[8] = dStep[i].ToString(StringUtils.DigitalFormat);

                            saaa[i] = String.Join(saa1, saa);
                            i = i + 1;
                        }
                        if (CliRs != null)
                        {
                            CliRs.Clear();
                            CliRs.Dispose();
                            CliRs = null;
                        }
                        // On a reload, sRes is built from the arrays just read rather than from
                        // the table, and the grid query below is not run.
                        sRes = String.Join("\r\n", saaa);

                        // check the count again before updating the time
                        sCountStm = "SELECT COUNT(*) As MyCount FROM " + sTableName;
                        // A second check for Cnt rows; a failure is reported as a timeout while
                        // waiting for this table to finish loading.
                        sRetMsg = SQLDBUtils.ChangeAndConfirm(CliCn, "", sCountStm, Cnt);
                        if (!string.IsNullOrEmpty(sRetMsg))
                        {
                            sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.TimeOutWhileWaitingForTableLoadingToCompleteErr, sTableName);
                            goto LReturn;
                        }

                        // Put par's time stamp into database
                        sStm = "UPDATE XFileTimeStamp SET [TimeStamp] = '" + dtFileDate.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "' WHERE Name = '" + sTableName + "'";
                        // The file's write time is stored in invariant text with milliseconds;
                        // this is the value compared at the next call to decide whether to reload.
                        sRetMsg = SQLDBUtils.ExecuteNonQuery(CliCn, sStm);
                        if (!string.IsNullOrEmpty(sRetMsg))
                            goto LReturn;
                        // The reload path ends here, with sRes already filled.
                        goto LReturn;
                    }
                }

                // Prep for grid display
                if (CliCn == null)
                {
                    // Needed only if the connection was dropped; both branches above normally
                    // leave it open.
                    sRetMsg = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sVersions, out bCreatedCli, out CliCn);
                    if (sRetMsg != "")
                        goto LReturn;
                }
                // For data-file jobs the query joins the file table with VarList on XID; names and
                // units come from VarList and the other fields from the file table. LongName and
                // Units stay unqualified, while other sort columns are prefixed with the table
                // name, so sOrder "Value" becomes the table name plus ".Value".
                if (iJob != 1) // Not repetitive -> combine the straight table with varlist
                {
                    if (sOrder == "LongName" || sOrder == "Units")
                        sxOrder = sOrder;
                    else
                        sxOrder = sTableName + "." + sOrder; // full table name
                    sSQL = "SELECT TOP " + Convert.ToString(iEndRow) + " VarList.XID, LongName, Units, " + sTableName + ".Spec, " + sTableName + ".BoundType, " + sTableName + ".Value, " +
                           sTableName + ".UpperBound, " + sTableName + ".LowerBound, " + sTableName + ".StepBound FROM " + sTableName + " INNER JOIN VarList ON " + sTableName + ".XID = VarList.XID WHERE NodeType = 0 ORDER BY " + sxOrder + " " + sOrderDir;
                }
                // For iJob 1 this runs the VarList query built in the first branch.
                sRetMsg = SQLDBUtils.GetCliRS(CliCn, sSQL, out CliRs);
                if (!string.IsNullOrEmpty(sRetMsg))
                    goto LReturn;
                // Value sits at index 5 in the nine-field layout and at index 3 in the four-field
                // layout.
                if (bFullInfo)
                    iValueFld = 5; // Since BoundType is a separate field
                else
                    iValueFld = 3;
                iRowCnt = CliRs.Rows.Count;
                if (iRowCnt <= 0)
                    goto LReturn;
                if (iRowCnt < iEndRow)
                    iEndRow = iRowCnt;
                // Sized for rows iStartRow through iEndRow plus one. For example, iStartRow 0 with
                // 50 rows returned trims iEndRow to 50 and gives 52 slots; 50 are filled, and
                // unfilled slots join as empty lines.
                saaa = new string[(iEndRow - iStartRow + 2)];
                iLastIdx = saaa.GetUpperBound(0);
                i = 0;
                if (bFullInfo)
                    saa = new string[9];
                else
                    saa = new string[4];
                // Reading starts at iStartRow within the result set; because the query is TOP
                // iEndRow, a start row past the returned rows fills no slots.
                for (row1 = iStartRow; row1 <= CliRs.Rows.Count - 1; row1++)
                {
                    DataRow rr = CliRs.Rows[row1];
                    saa[0] = rr["XID"].ToString();
                    saa[1] = rr["LongName"].ToString();
                    if (Convert.IsDBNull(rr["Units"]))
                        saa[2] = "";
                    else
                        saa[2] = Convert.ToString(rr["Units"]);
                    if (Convert.IsDBNull(rr["Value"]))
                    {
                        saa[iValueFld] = "";
                    }
                    else
                    {
                        sxValue = Convert.ToString(rr["Value"]);
                        double temp_23;
                        // Values that parse with invariant settings are reformatted with
                        // DigitalFormat; other text is passed through unchanged.
                        if (Double.TryParse(sxValue, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out temp_23))
                        {
                            saa[iValueFld] = Convert.ToDouble(sxValue).ToString(StringUtils.DigitalFormat);
                        }
                        else
                            saa[iValueFld] = sxValue;
                    }
                    if (bFullInfo)
                    {
                        saa[3] = SpecTypeString(Convert.ToInt16(rr["Spec"]));
                        // The bound-type label is filled only on the VarList path; on the joined
                        // path slot 4 stays empty.
                        if (iJob == 1)
                            saa[4] = BoundTypeString(Convert.ToInt16(rr["BoundType"]));

                        saa[6] = Convert.ToDouble(rr["UpperBound"]).ToString(StringUtils.DigitalFormat);
                        saa[7] = Convert.ToDouble(rr["LowerBound"]).ToString(StringUtils.DigitalFormat);
                        saa[8] = Convert.ToDouble(rr["StepBound"]).ToString(StringUtils.DigitalFormat);
                    }
                    saaa[i] = String.Join(saa1, saa);
                    i = i + 1;

                    // Stops once the last slot of saaa has been filled.
                    if (i > iLastIdx) // More data than necessary -> done
                        break; // Exit For
                }
                if (CliRs != null)
                {
                    CliRs.Clear();
                    CliRs.Dispose();
                    CliRs = null;
                }
                sRes = String.Join("\r\n", saaa);
            }
            catch (Exception ex)
            {
                // Exceptions become the returned message, with their stack trace, and still pass
                // through the cleanup below.
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

        LReturn: ;

            // sMisc is built after the label so that it is returned on every exit path.
            sMisc = String.Join(AOLConstants.StringVerticalBar, arrMisc);

            if (CliRs != null)
            {
                CliRs.Clear();
                CliRs.Dispose();
                CliRs = null;
            }
            // Closes the variable-list connection; the database is unlocked only when this call
            // created it and a version string is known.
            SQLDBUtils.CloseDBConnection(ref CliCn, true);
            if (bCreatedCli && !string.IsNullOrEmpty(sVersions))
                VarListDBUtils.UnlockVarListDB(sVersions);

            if (comReader != null)
                comReader.ReleasePointers();
            // This code is to ensure removal of the dll from the file lock list.
            // When we try to delete the file later it otherwise stays locked
            // COM object is supposed to be 'released' by the COM GC when the service API reference is removed
            // however, weird enough this does not happen properly
            try
            {
                while (Marshal.ReleaseComObject(comReader) == 0) ;
            }
            catch (Exception)
            {
            }
            comReader = null;

            // Restores the folder saved before the read; the values are empty unless an error left
            // the reload path after the folder was saved.
            RestoreCurFolder(sOldDrive, sNewDir);
            // Removes job 11's .tmp copy; for other jobs ParFn names the real data file and is not
            // deleted.
            if (iJob == 11 && !string.IsNullOrEmpty(ParFn) && File.Exists(ParFn))
            {
                File.Delete(ParFn);
            }

            // The error text ends with the class name and the method signature taken from
            // reflection.
            if (!string.IsNullOrEmpty(sRetMsg))
                sRetMsg = sRetMsg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sRetMsg;
        }

        static string SpecTypeString(short iSpec)
        {
            // Codes 0 and 2 both show as CALC, codes 1 and 3 to 6 have their own labels, and any
            // other code shows as "?????".
            string sSpec = "";
            switch (iSpec)
            {
                case 0:
                    sSpec = "CALC";
                    break;
                case 1:
                    sSpec = "CONST";
                    break;
                case 2:
                    sSpec = "CALC";
                    break;
                case 3:
                    sSpec = "MEAS";
                    break;
                case 4:
                    sSpec = "PARAM";
                    break;
                case 5:
                    sSpec = "OPTIM";
                    break;
                case 6:
                    sSpec = "RECON";
                    break;
                default:
                    sSpec = "?????";
                    break;
            }
            return sSpec;
        }

        // 11/30/16 : Added
        static string BoundTypeString(short iBoundType)
        {
            // Codes 0 to 2 map to labels; any other code returns an empty string, so the grid
            // shows a blank bound type.
            string sBoundType = "";
            switch (iBoundType)
            {
                case 0:
                    sBoundType = "Hard";
                    break;
                case 1:
                    sBoundType = "Soft";
                    break;
                case 2:
                    sBoundType = "Relaxed";
                    break;
            }
            return sBoundType;
        }

        static bool IsSqlName(string sName)
        {
            // Accepts a name that starts with a letter or underscore and continues with letters,
            // digits, underscores or dots, such as "XID" or "VarList.XID". It rejects spaces,
            // brackets and other punctuation, such as "XID DESC", so the ORDER BY text stays a
            // bare column reference.
            return !string.IsNullOrEmpty(sName) && Regex.IsMatch(sName, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }

        static bool IsIntegerText(string sValue)
        {
            long lValue;
            // long.TryParse with default styles accepts surrounding whitespace and a leading sign,
            // such as " -42 ", and rejects "4x" and the empty string. It filters IDs before they
            // are concatenated into SQL.
            return long.TryParse(sValue, out lValue);
        }

        #endregion

        /// <summary>
        /// Delete variables from the VarList table
        /// </summary>
        public static string DeleteVariables(string sPw, List<string> lstVID)
        {
            // Entries of lstVID that are not integer text are dropped before the IN list is built,
            // so {"5","x","9"} gives "VarID in (5, 9)". The Variable_Deleted timestamp is set to
            // the current OLE Automation date only after the delete succeeds.
            string sRetMsg = "";
            try
            {

                if (!(sPw == m_PwOnServer))
                {
                    sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.InvalidPassword);
                    goto LReturn;
                }

                // Wrapped in a lock object.
                lock (m_cnCfgDBSQLLockObject)
                {
                	// Runs on the shared configuration connection under the same lock as the other
                	// configuration-database work.
                	sRetMsg = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), "DELETE FROM Variables WHERE VarID in (" + string.Join(", ", lstVID.Where(IsIntegerText)) + ")");
                }

                if (sRetMsg != "")
                    goto LReturn;

                Double dCurTime = DateTime.Now.ToOADate();
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"), dCurTime);

            }
            catch (Exception ex)
            {
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

        LReturn:
            if (sRetMsg != "")
                sRetMsg = sRetMsg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sRetMsg;
        }

        /// <summary>
        /// Update variables' units mapping
        /// </summary>
        public static string UpdateUnitsByUnitsInModel(string sPw, string sSQLs)
        {
            // sSQLs holds statements separated by CRLF, and ExecuteCommands runs them on the
            // shared configuration connection; a null or empty sSQLs returns success without
            // running anything.
            string sRetMsg = "";
            string[] saSQLs = null;
            Double dCurTime = 0;
            try
            {

                if (!(sPw == m_PwOnServer))
                {
                    sRetMsg = string.Format(global::AOLLocalization.Properties.Resources.InvalidPassword);
                    goto LReturn;
                }

                if (string.IsNullOrEmpty(sSQLs))
                    goto LReturn;

                // StringSplitOptions.None keeps empty entries, so a trailing CRLF yields an empty
                // last statement.
                saSQLs = sSQLs.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // Wrapped with lock object
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRetMsg = SQLDBUtils.ExecuteCommands(GetCfgDBCn(), saSQLs);
                }

                if (sRetMsg != "")
                    goto LReturn;

            }
            catch (Exception ex)
            {
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

        LReturn:

            dCurTime = DateTime.Now.ToOADate();

            // Both units timestamps receive the same time value.
            AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType"), dCurTime);
            AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits"), dCurTime);

            if (!string.IsNullOrEmpty(sRetMsg))
                sRetMsg = sRetMsg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sRetMsg;
        }

        /// <summary>
        /// Clean up variable's mapping info.  This routine should be called only when the mapping no longer works due to bad tag mapping.
        /// </summary>
        public static string CleanupVariableMappingInfo(string[] TagID)
        {
            // Zeroes SourceTag, TargetTag and RTOResultsValue on every Variables row whose value
            // is one of the given tag IDs, using three statements run under the configuration
            // lock. A null or empty array returns success with no change, and no password is
            // checked.
            string sRetMsg = "";
            string[] saSQLs = new string[3];
            string sTagIDs = "";

            try
            {

                if (TagID == null || TagID.Count() == 0)
                    goto LReturn;

                // Non-integer IDs are dropped, so {"7","x","12"} gives "7,12" inside each IN list.
                sTagIDs = string.Join(",", TagID.Where(IsIntegerText));
                saSQLs[0] = "UPDATE Variables SET SourceTag = 0 WHERE SourceTag IN (" + sTagIDs + ")";
                saSQLs[1] = "UPDATE Variables SET TargetTag = 0 WHERE TargetTag IN (" + sTagIDs + ")";
                saSQLs[2] = "UPDATE Variables SET RTOResultsValue = 0 WHERE RTOResultsValue IN (" + sTagIDs + ")";

                // Wrapped with lock object
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRetMsg = SQLDBUtils.ExecuteCommands(GetCfgDBCn(), saSQLs);
                }

                if (sRetMsg != "")
                {
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue"), DateTime.Now.ToOADate());
                    goto LReturn;
                }

                // One timestamp per updated column, each taken from the current time.
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue"), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

        LReturn:

            if (sRetMsg.Length > 0)
                sRetMsg = sRetMsg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sRetMsg;
        }

        /// <summary>
        /// Replaces references to the given tags in tag formulas, clears all links to them and deletes the tags
        /// </summary>
        public static string RemoveReferencesAndDeleteTags(SqlConnection cn, List<string> lstToBeDeletedTagName, List<string> lstToBeDeletedTID)
        {
            // Works in three passes on the caller's connection, without taking
            // m_cnCfgDBSQLLockObject: rewrite formulas that mention the tags, zero every link
            // field pointing at them, then delete the tag rows. A null or empty name list returns
            // success. The name and TID lists are parallel, so entry i of each must describe the
            // same tag.
            string sRetMsg = "";
            List<string> lstToBeDeletedTIDL;
            string sSQLs;
            List<string> lstSQLs;
            string sFormula;
            DataTable dtResult = null;


            try
            {
                if (lstToBeDeletedTagName == null)
                    goto LReturn;

                if (lstToBeDeletedTagName.Count == 0)
                    goto LReturn;

                // Formulas refer to a tag by its TID in square brackets, so TID 12 appears as
                // "[12]".
                lstToBeDeletedTIDL = new List<string>();
                
                foreach (string tid in lstToBeDeletedTID)
                {
                    lstToBeDeletedTIDL.Add("[" + tid + "]");
                }

                // Step 1 : Update tags that use these to-be deleted tags in their formula, Sequentially update here.
                sSQLs = "SELECT Formula, TID FROM Tags WHERE NOT Formula=''";
                // Only tags whose formula is not empty are read and examined.
                sRetMsg = SQLDBUtils.GetCliRS(cn, sSQLs, out dtResult);
                if (sRetMsg != "")
                    goto LReturn;

                lstSQLs = new List<string>();
                foreach (DataRow dr in dtResult.Rows)
                {
                    if (dr["Formula"] != DBNull.Value)
                    {
                        sFormula = dr["Formula"].ToString();
                        bool change = false;
                        // The loop runs over the TID count and indexes the name list with the same
                        // i, so a name list shorter than the TID list throws and ends in the
                        // catch.
                        for (int i = 0; i < lstToBeDeletedTID.Count; i++)
                        {
                            if (sFormula.Contains(lstToBeDeletedTIDL[i]))
                            {
                                // Each reference is replaced by the tag name between asterisk
                                // markers; "[12]*2" for a tag named TagA becomes
                                // "*****<TagA>*****" followed by "*2".
                                sFormula = sFormula.Replace(lstToBeDeletedTIDL[i], "*****<" + lstToBeDeletedTagName[i] + ">*****");
                                change = true;
                            }
                        }
                        if (change) //we need to do an update to the database
                        {
                            // Quotes in the rewritten formula are doubled for the SQL literal, and
                            // the cast requires TID to come back as an int.
                            lstSQLs.Add("UPDATE Tags SET Formula='" + sFormula.Replace("'", "''") + "' WHERE TID=" + ((int)dr["TID"]).ToString());
                        }
                    }
                }

                // Update tags tables
                if (lstSQLs.Count > 0)
                {
                    // All formula updates run in one ExecuteCommands call, and Tags_Formula is
                    // stamped only when at least one formula changed.
                    sRetMsg = SQLDBUtils.ExecuteCommands(cn, lstSQLs.ToArray());
                    if (sRetMsg != "")
                        goto LReturn;

                    // Update the "tags_formula" timestamp
                    // All changes in tags.formula
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Formula"), DateTime.Now.ToOADate());
                }
                if (dtResult != null)
                {
                    dtResult.Clear();
                    dtResult.Dispose();
                    dtResult = null;
                }

                // Step 2 : Screen through all tables for the to-be deleted tags and update them

                lstSQLs.Clear();
                foreach (string tid in lstToBeDeletedTID)
                {
                    if (!IsIntegerText(tid))
                        continue;
                    // Index 0 of each link-field array is skipped. The 31 Variables fields, 4 Tags
                    // fields and 7 Models fields are each reset to 0 where they hold this TID, so
                    // one ID produces 42 statements.
                    for (int j = 1; j <= 31; j++)
                        lstSQLs.Add("UPDATE Variables SET " + AOLConstants.garrVTLinkFldName[j] + "=0 WHERE " + AOLConstants.garrVTLinkFldName[j] + "=" + tid);
                    for (int j = 1; j <= 4; j++)
                        lstSQLs.Add("UPDATE Tags SET " + AOLConstants.garrTTLinkFldName[j] + "=0 WHERE " + AOLConstants.garrTTLinkFldName[j] + "=" + tid);
                    for (int j = 1; j <= 7; j++)
                        lstSQLs.Add("UPDATE Models SET " + AOLConstants.garrMTLinkFldName[j] + "=0 WHERE " + AOLConstants.garrMTLinkFldName[j] + "=" + tid);
                }

                // Each timestamp is named by the table prefix plus the field name, one per link
                // field, and all share the same time value.
                if (lstSQLs.Count > 0)
                {
                    sRetMsg = SQLDBUtils.ExecuteCommands(cn, lstSQLs.ToArray());
                    if (sRetMsg != "")
                        goto LReturn;
                    // Update deleted variable's timestamp
                    double dCurTime = DateTime.Now.ToOADate();
                    for (int fldIdx = 1; fldIdx <= 31; fldIdx++)
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_" + AOLConstants.garrVTLinkFldName[fldIdx]), dCurTime);
                    for (int fldIdx = 1; fldIdx <= 4; fldIdx++)
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_" + AOLConstants.garrTTLinkFldName[fldIdx]), dCurTime);
                    for (int fldIdx = 1; fldIdx <= 7; fldIdx++)
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_" + AOLConstants.garrMTLinkFldName[fldIdx]), dCurTime);
                }

                // Step 3 : Delete the to-be deleted tags
                lstSQLs.Clear();
                foreach (string tid in lstToBeDeletedTID)
                {
                    if (!IsIntegerText(tid))
                        continue;
                    // Tag rows are removed last, after formulas and links no longer point at them;
                    // non-integer IDs are skipped here as in step 2.
                    lstSQLs.Add("DELETE FROM Tags WHERE TID=" + tid);
                }
                if (lstSQLs.Count > 0)
                {
                    sRetMsg = SQLDBUtils.ExecuteCommands(cn, lstSQLs.ToArray());
                    if (sRetMsg != "")
                        goto LReturn;
                    double dCurTime = DateTime.Now.ToOADate();
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"), dCurTime);
                }
            }
            catch (Exception ex)
            {
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
        // Also disposes the formula recordset when an exit happens between the query and its
        // explicit disposal.
        LReturn:
            if (dtResult != null)
            {
                dtResult.Clear();
                dtResult.Dispose();
                dtResult = null;
            }
            if (sRetMsg != "")
                sRetMsg = sRetMsg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sRetMsg;
        }


    }

}
