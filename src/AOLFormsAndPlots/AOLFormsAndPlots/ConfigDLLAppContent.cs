/*
 * Builds fixed-width text reports about the online model's configuration from the configuration
 * database and, for the FIXED/FREE column, from the model's base.x file. Each report method writes
 * a named file under ProjectTopDir, reads it back into sFileContent in its Finish section, and
 * returns an empty or null string when no step failed, or the error text followed by a Routine=
 * line. The two methods that read base.x follow the same order: GetAPAPROOMFXeqDir, save the
 * current folder, SetFolderToAP, find the online model, copy base.x, size the arrays, create the
 * COM reader, then XFileRdAll. The class-level m_DirSave and m_DriveSave carry the saved folder to
 * RestoreCurFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Data;
using System.Data.OleDb;

using AOLConfigDLL;
using AOLUtils;
using AOLBDUTILSLib;
using AOLLocalization;
using ASCLIB;
using RTERTOCOMLib;


namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region ClientFormsAPlusReports

        /// <summary>
        /// Writes prminp.rpt with one row per variable linked to a tag: description, tag name,
        /// averaging and steady-state windows, limits, FIXED or FREE as recorded in the online
        /// base.x, and the critical flag. sFName and sFileContent are set even when a step fails,
        /// so the caller still gets whatever was written. The model lookup and COM reader setup
        /// come before the database rows are read because each row's FIXED/FREE text indexes the
        /// types read from base.x.
        /// </summary>
        public static string RpPrmInp(string ClientFolderName, ref string sFName, ref string sFileContent)
        {
            string strRet = "";
            string sFPath = "";
            string sLine = "";
            string sHeader = null;
            string sMsg = null, aplusModelDir = null, sDesc2 = null;
            object oMID = DBNull.Value;
            string sLink = "";
            string sRange = "";
            string sUpper = null;
            string sLower = null;
            int sdwNVars = 0;
            string onlineDir = null;
            string aplusdllname = null;
            string mpctrlFilePath = null;
            string mpctrlFilePathNew = "";
            string strVarName = "";
            string sCritical = null;
            string[] sNames;
            double[] dblArHighLim;
            double[] dblArLowLimit;
            double[] dblArVarVar;
            double[] dblArDV;
            int[] iArVarType;
            long[] lDpCntTbl = new long[14];
            Int16 sdwCMType = 0;
            XFileReader xrd = null;
            DataTable tableCli = null;
            StreamWriter sw = null;
            string varName = null;
            string aplusinternalversion = null;
            int x = 0;
            short nVars = 0;
            short y = 0;
            try
            {
                sFName = "prminp.rpt";

                sFPath = Path.Combine(ProjectTopDir, sFName);

                //'-- Produce Header
                sw = new StreamWriter(sFPath);

                // The header is kept in sHeader so the same text can be written again each time
                // the row count starts a new page.
                sHeader = "\r\n                             Parameter Input TAG Report\r\n                             --------------------------\r\n                                                                               AVG   SSD     Upper     Lower     PDF   C\r\nPV Desc                                  PV Tag                                Win   Win     Val Lim   Val Lim   Spec  R\r\n---------------------------------------- -----------------------------------  ----  ----     --------- --------- ----- -\r\n";

                sw.WriteLine(sHeader);
                // On failure the saved-folder fields are blanked before the jump, because the
                // current folder has not been captured yet and Finish still passes them to
                // RestoreCurFolder.
                strRet = GetAPAPROOMFXeqDir();
                if (!string.IsNullOrEmpty(strRet))
                {
                    m_DirSave = "";
                    m_DriveSave = "";
                    goto Finish;
                }

                // The current folder is captured before SetFolderToAP changes anything, so Finish
                // can pass it back to RestoreCurFolder; the drive is its first character, for
                // example C for a folder on drive C.
                m_DirSave = System.Environment.CurrentDirectory;
                m_DriveSave = m_DirSave.Substring(0, 1);
                strRet = SetFolderToAP();            
                if (!string.IsNullOrEmpty(strRet))
                    goto Finish;

                // Looks for the model registered with the online run type whose file name ends in
                // .apwz, .apw or .bkp; its MID comes back through oMID.
                sMsg = "SELECT MID FROM Models WHERE ApRunType = " + Convert.ToString((int)APlusRunType.OnLine) + " AND (ModelName LIKE '%.apwz' OR ModelName LIKE '%.apw' OR ModelName LIKE '%.bkp')";
                oMID = DBNull.Value;
                // Every configuration-database call in this file runs under
                // m_cnCfgDBSQLLockObject, so threads sharing the connection from GetCfgDBCn use it
                // one at a time.
                lock (m_cnCfgDBSQLLockObject)
                {
                    strRet = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), sMsg, out oMID);
                }
                if (!string.IsNullOrEmpty(strRet))
                    goto Finish;

                // If no model matches, oMID stays DBNull and this is reported as a failure to find
                // the online path.
                if (Convert.IsDBNull(oMID))
                {
                    strRet = AOLLocalization.Properties.Resources.FailedToRetrieveOnlinePathForTheModelRunningInRTOMode;
                    goto Finish;
                }
                // Resolves the model type, DLL name, model folder and online folder for that MID;
                // the last two outputs are discarded.
                strRet = GetModelAttrsByMID(Convert.ToInt32(oMID), out sdwCMType, out bool bSCNothing, out aplusdllname, out aplusModelDir, out onlineDir, out string _, out string _);

                // The online folder has to exist because base.x is read from it.
                if (!Directory.Exists(onlineDir))
                {
                    strRet = String.Format(AOLLocalization.Properties.Resources.OnLineFolderDoesNotExist, onlineDir);
                    goto Finish;
                }

                mpctrlFilePath = Path.Combine(onlineDir, "base.x");
                // The reader works on a per-client copy named from ClientFolderName, for example
                // C1_base.x beside base.x. Copy overwrites a copy left by an earlier run, and the
                // copy is deleted after reading and again in Finish.
                mpctrlFilePathNew = Path.Combine(onlineDir, ClientFolderName + "_base.x");

                if (!File.Exists(mpctrlFilePath))
                {
                    strRet = String.Format(AOLLocalization.Properties.Resources.FileDoesNotExistOnServerMachine, mpctrlFilePath);
                    goto Finish;
                }
                File.Copy(mpctrlFilePath, mpctrlFilePathNew, true);

                // sdwNVars sizes every array passed to XFileRdAll; a count of zero or less ends
                // the report with an error, and a hint about generating EO variables is added for
                // EO steady-state and MPC models.
                strRet = GetNVarFromVarDB(aplusdllname, sdwCMType, bSCNothing, onlineDir, "", ref sdwNVars);
                if (!string.IsNullOrEmpty(strRet)) goto Finish;

                ModelTypeEnum modelType = (ModelTypeEnum)TypeUtils.GetModelType(aplusdllname);
                if (sdwNVars <= 0)
                {
                    strRet = String.Format(AOLLocalization.Properties.Resources.ModelContainsNoVariable, aplusdllname);
                    if ((modelType == ModelTypeEnum.EOSteadyState) || (modelType == ModelTypeEnum.MPC))
                        strRet += "  Please ensure that EO variables are generated during offline-to-online.";
                    goto Finish;
                }

                dblArHighLim = new double[sdwNVars];
                dblArLowLimit = new double[sdwNVars];
                dblArVarVar = new double[sdwNVars];
                dblArDV = new double[sdwNVars];
                iArVarType = new int[sdwNVars];
                sNames = new string[sdwNVars];

                strRet = GetAPlusInternalVersion(out aplusinternalversion);
                if (!string.IsNullOrEmpty(strRet))
                {
                    goto Finish;
                }
                System.Diagnostics.Trace.WriteLine(String.Format("RteRtoComVersion - {0}", aplusinternalversion));
                // The COM class is chosen by the internal version returned above, as ProgID
                // Rtertocom.XFileReader. followed by that version; when that ProgID is not
                // registered GetTypeFromProgID returns null and the XFileReader type from the
                // interop library is created instead.
                xrd = (XFileReader)Activator.CreateInstance(System.Type.GetTypeFromProgID("Rtertocom.XFileReader." + aplusinternalversion) ?? typeof(XFileReader));
                // The 14-entry count table is zeroed before XFileRdAll fills it.
                ArrayUtils.InitLongArray(lDpCntTbl, 0);

                // Fills the parallel arrays from the client copy, one slot per model variable,
                // indexed from 0 to sdwNVars - 1.
                strRet = XFileRdAll(ref xrd, sdwNVars, false, mpctrlFilePathNew, ref lDpCntTbl, ref dblArVarVar, ref dblArDV, ref dblArHighLim, ref dblArLowLimit, ref iArVarType, ref sNames);
                if (!string.IsNullOrEmpty(strRet)) goto Finish;

                if (File.Exists(mpctrlFilePathNew))
                {
                    File.Delete(mpctrlFilePathNew);
                }
                xrd.uom_init();

                // The inner join keeps only variables whose SourceTag matches a tag TID, so
                // unlinked variables never appear; rows come out in tag-name order.
                sMsg = "SELECT TagName, Tags.Description, LowLimit, UpperLimit, AveragePeriod, SSTimeSpan, Critical, XID FROM Variables INNER JOIN Tags ON Variables.SourceTag = Tags.TID ORDER BY TagName";
                lock (m_cnCfgDBSQLLockObject)
                {
                    strRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sMsg, out tableCli);
                }
                if (!string.IsNullOrEmpty(strRet))
                    goto Finish;
                y = 0;
                nVars = 0;
                foreach (DataRow row in tableCli.Rows)
                {
                    // y counts rows on the current page and nVars counts all rows; both are
                    // incremented before the page check below.
                    y++; nVars++;

                    // A null description prints as an empty field instead of the text of DBNull.
                    if (Convert.IsDBNull(row["Description"]))
                        sDesc2 = "";
                    else
                        sDesc2 = row["Description"].ToString();

                    // The widths 41 and 37 given to AOLFormatStr line up with the dashed PV Desc
                    // and PV Tag columns of the header.
                    sDesc2 = StringUtils.AOLFormatStr(sDesc2, 41, true);
                    varName = StringUtils.AOLFormatStr(row["TagName"].ToString(), 37, true);

                    // Windows print as whole numbers right-aligned in four characters plus two
                    // spaces, so an SSTimeSpan of 30 becomes "  30  ". sLink holds AveragePeriod
                    // and sRange holds SSTimeSpan, and sLink is written first to follow the
                    // AVG-then-SSD header order.
                    sRange = Convert.ToInt32(row["SSTimeSpan"]).ToString("###0").PadLeft(4) + "  ";
                    sLink = Convert.ToInt32(row["AveragePeriod"]).ToString("###0").PadLeft(4) + "  ";

                    // Limits at or beyond plus or minus 1.0e20 count as unbounded and print blank;
                    // otherwise E2 gives two decimals in scientific form, so 150 becomes
                    // 1.50E+002.
                    if (Convert.ToDouble(row["UpperLimit"]) < 1.0e20)
                        sUpper = Convert.ToDouble(row["UpperLimit"]).ToString("E2");
                    else
                        sUpper = " ";

                    sUpper = StringUtils.AOLFormatStr("   " + sUpper, 12, false);

                    // The lower limit follows the same rule: -1.0e20 or below prints blank.
                    if (Convert.ToDouble(row["LowLimit"]) > -1.0e20)
                        sLower = Convert.ToDouble(row["LowLimit"]).ToString("E2");
                    else
                        sLower = " ";

                    sLower = StringUtils.AOLFormatStr(" " + sLower, 10, false);

                    // XID is used directly as a zero-based index into the arrays read from base.x;
                    // an XID outside 0 to sdwNVars - 1 raises IndexOutOfRangeException, which the
                    // catch turns into the returned message.
                    x = Convert.ToInt32(row["XID"]);
                    strVarName = " ???? ";
                    // Type 1 from the file is reported as FIXED and any other value as FREE.
                    if (iArVarType[x] == 1)
                        strVarName = " FIXED";
                    else
                        strVarName = " FREE ";

                    // Critical prints as a single Y or N in the last column of the header.
                    if (Convert.ToBoolean(row["Critical"]))
                        sCritical = "Y";
                    else sCritical = "N";
                    
                    // Because y is incremented before this test, rows 1 to 50 follow the first
                    // header, row 51 triggers a repeated header and resets y to 0, and the next
                    // repeat comes at row 102.
                    if (y > 50)
                    {
                        sw.WriteLine("\r\n" + sHeader);
                        y = 0;
                    }

                    // Column order follows the header: description, tag, AVG window, SSD window,
                    // upper, lower, FIXED/FREE, critical.
                    sLine = sDesc2 + varName + sLink + sRange + sUpper + sLower + strVarName + sCritical;
                    sw.WriteLine(sLine);
                }

                // The table is released here on success; Finish repeats the same release for the
                // error paths and sees null after this.
                if (tableCli != null)
                {
                    tableCli.Clear();
                    tableCli.Dispose();
                    tableCli = null;
                }

                // nVars equals the number of rows written, so seven rows print as "   7" after the
                // localized label.
                sLine = "\r\n    " + AOLLocalization.Properties.Resources.TotalLinkedPoints + " " + nVars.ToString("###0").PadLeft(4);
                sw.WriteLine(sLine);

                // Closing here flushes the report before Finish reads it back; Finish also calls
                // Close, which covers early jumps that skip this line.
                sw.Close();
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed file open or a database value that cannot be
                // converted, becomes the error text with its stack trace, and control then falls
                // through into Finish.
                strRet = ex.Message + "\r\n" + ex.StackTrace;
            }

            // Reached by every goto and by normal completion, so cleanup and the read-back run on
            // every path.
            Finish:
            if (tableCli != null)
            {
                tableCli.Clear();
                tableCli.Dispose();
                tableCli = null;
            }

            // The writer is closed before GetFileContent so buffered lines are on disk;
            // sFileContent therefore holds a partial report when a step failed after the header.
            if (sw != null) sw.Close();
            FileFolderUtils.GetFileContent(sFPath, out sFileContent);
            {
                // Pointers held by the reader are released before the COM object; the loop calls
                // ReleaseComObject until the wrapper count reaches zero, and its exceptions, such
                // as ArgumentNullException when xrd was never created, are ignored.
                if ((xrd != null)) xrd.ReleasePointers();
                try
                {
                    while (System.Runtime.InteropServices.Marshal.ReleaseComObject((xrd)) != 0)
                    { }
                }
                catch (Exception)
                { }
                xrd = null;
            };

            // Returns the process to the folder captured before SetFolderToAP, or passes empty
            // strings when the first directory check failed.
            RestoreCurFolder(m_DriveSave, m_DirSave);

            // Removes the client copy of base.x if an error left it behind; File.Exists is false
            // for the empty initial path, so jumps taken before the path was built skip the
            // delete.
            if (File.Exists(mpctrlFilePathNew))
            {
                File.Delete(mpctrlFilePathNew);
            }

            // Failures get a Routine= line built by reflection from the declaring type name and
            // the method signature.
            if (!string.IsNullOrEmpty(strRet))
            {
                strRet += "\r\nRoutine= " + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return strRet;
        }

        /// <summary>
        /// Looks up FIXED or FREE for a caller-chosen set of variables without writing a report:
        /// sXID lists XIDs separated by AOLConstants.StringSemicolon, and sSpecOut receives one
        /// entry per XID, in the same order, joined with the same separator. It repeats RpPrmInp's
        /// model lookup, base.x copy, XFileRdAll call and cleanup, but runs no Variables or Tags
        /// query. The return value is empty or null on success and error text otherwise.
        /// </summary>
        public static string RpPrmInpNew(string ClientFolderName, ref string sXID, ref string sSpecOut)
        {
            string errmsg = "";
            string sMsg = null;
            object oMID = DBNull.Value;
            string onlineDir = null;
            string aplusdllname = null;
            string mpctrlFilePath = null;
            string mpctrlFilePathNew = "";
            string[] sNames;
            double[] dblArHighLim;
            double[] dblArLowLimit;
            double[] dblArVarVar;
            double[] dblArDV;
            int[] iArVarType;
            long[] lDpCntTbl = new long[14];
            Int16 sdwCMType = 0;
            XFileReader xrd = null;
            string aplusModelDir = null;
            string[] sVarXidArr;
            string[] strArrNames;
            int sdwNVars = 0;
            int iSpXid;
            int i;
            string aplusinternalversion = "";

            try
            {
                // Cleared first so that any failure, which jumps past the final Join, leaves
                // sSpecOut empty.
                sSpecOut = "";
                errmsg = GetAPAPROOMFXeqDir();
                if (!string.IsNullOrEmpty(errmsg))
                {
                    m_DirSave = "";
                    m_DriveSave = "";
                    goto Finish;
                }

                // The folder saved here is what Finish passes to RestoreCurFolder.
                m_DirSave = System.Environment.CurrentDirectory;
                m_DriveSave = m_DirSave.Substring(0, 1);
                errmsg = SetFolderToAP();
                if (!string.IsNullOrEmpty(errmsg))
                    goto Finish;

                sMsg = "SELECT MID FROM Models WHERE ApRunType = "
                     + Convert.ToString((int)APlusRunType.OnLine) + " AND (ModelName LIKE '%.apwz'"
                     + " OR ModelName LIKE '%.apw' OR ModelName LIKE '%.bkp')";
                oMID = DBNull.Value;
                lock (m_cnCfgDBSQLLockObject)
                {
                    errmsg = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), sMsg, out oMID);
                }
                if (!string.IsNullOrEmpty(errmsg))
                    goto Finish;

                if (Convert.IsDBNull(oMID))
                {
                    errmsg = AOLLocalization.Properties.Resources.FailedToRetrieveOnlinePathForTheModelRunningInRTOMode;
                    goto Finish;
                }

                errmsg = GetModelAttrsByMID(Convert.ToInt32(oMID), out sdwCMType, out bool bSCNothing, out aplusdllname, out aplusModelDir, out onlineDir, out string _, out string _);

                if (!Directory.Exists(onlineDir))
                {
                    errmsg = String.Format(AOLLocalization.Properties.Resources.OnLineFolderDoesNotExist, onlineDir);
                    goto Finish;
                }

                mpctrlFilePath = Path.Combine(onlineDir, "base.x");
                mpctrlFilePathNew = Path.Combine(onlineDir, ClientFolderName + "_base.x");

                if (!File.Exists(mpctrlFilePath))
                {
                    errmsg = String.Format(AOLLocalization.Properties.Resources.FileDoesNotExistOnServerMachine, mpctrlFilePath);
                    goto Finish;
                }
                File.Copy(mpctrlFilePath, mpctrlFilePathNew, true);

                // The variable count sizes every array below; zero or less ends the lookup with an
                // error, with a hint added for EO steady-state and MPC models.
                errmsg = GetNVarFromVarDB(aplusdllname, sdwCMType, bSCNothing, onlineDir, "", ref sdwNVars);
                if (!string.IsNullOrEmpty(errmsg)) goto Finish;
                ModelTypeEnum modelType = (ModelTypeEnum)TypeUtils.GetModelType(aplusdllname);
                if (sdwNVars <= 0)
                {
                    errmsg = String.Format(AOLLocalization.Properties.Resources.ModelContainsNoVariable, aplusdllname);
                    if ((modelType == ModelTypeEnum.EOSteadyState) || (modelType == ModelTypeEnum.MPC))
                        errmsg += "  Please ensure that EO variables are generated during offline-to-online.";
                    goto Finish;
                }

                dblArHighLim = new double[sdwNVars];
                dblArLowLimit = new double[sdwNVars];
                dblArVarVar = new double[sdwNVars];
                dblArDV = new double[sdwNVars];
                iArVarType = new int[sdwNVars];
                sNames = new string[sdwNVars];

                errmsg = GetAPlusInternalVersion(out aplusinternalversion);
                if (!string.IsNullOrEmpty(errmsg)) goto Finish;
                System.Diagnostics.Trace.WriteLine(String.Format("RteRtoComVersion - {0}", aplusinternalversion));
                // Same ProgID choice as in RpPrmInp: the versioned class when registered,
                // otherwise the XFileReader type from the interop library.
                xrd = (XFileReader)Activator.CreateInstance(System.Type.GetTypeFromProgID("Rtertocom.XFileReader." + aplusinternalversion) ?? typeof(XFileReader));
                ArrayUtils.InitLongArray(lDpCntTbl, 0);

                errmsg = XFileRdAll(ref xrd, sdwNVars, false, mpctrlFilePathNew, ref lDpCntTbl, ref dblArVarVar, ref dblArDV, ref dblArHighLim, ref dblArLowLimit, ref iArVarType, ref sNames);
                if (!string.IsNullOrEmpty(errmsg)) goto Finish;
                if (File.Exists(mpctrlFilePathNew))
                {
                    File.Delete(mpctrlFilePathNew);
                }
                xrd.uom_init();

                // Split yields one string per XID, so "3;7" gives "3" and "7" when the separator
                // is a semicolon; an empty sXID yields one empty string, which Convert.ToInt32
                // rejects with a FormatException that the catch reports.
                sVarXidArr = sXID.Split(AOLConstants.StringSemicolon.ToCharArray());
                var xidLowIdx = sVarXidArr.GetLowerBound(0);
                var xidUpIdx = sVarXidArr.GetUpperBound(0);

                // GetLowerBound is 0 for the array Split returns, so xidUpIdx + 1 is the number of
                // XIDs and each output slot matches its input position.
                strArrNames = new string[xidUpIdx + 1];

                for (i = xidLowIdx; i <= xidUpIdx; i++)
                {
                    // Each XID indexes iArVarType directly, and an XID out of range raises an
                    // exception, so no partial result is returned. With iArVarType[3] = 1 and
                    // iArVarType[7] = 0, input 3;7 gives " FIXED" then " FREE ".
                    iSpXid = Convert.ToInt32(sVarXidArr[i]);
                    strArrNames[i] = " ???? ";
                    if (iArVarType[iSpXid] == 1)
                        strArrNames[i] = " FIXED";
                    else
                        strArrNames[i] = " FREE ";
                }
                // Join puts the separator back, giving " FIXED; FREE " for the example above when
                // it is a semicolon.
                sSpecOut = String.Join(AOLConstants.StringSemicolon, strArrNames);
            }
            catch (Exception ex)
            {
                // Exceptions become the error text with the stack trace, and sSpecOut keeps the
                // empty value set on entry.
                errmsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            // The COM release runs on every path so the reader's references are not kept after
            // return.
            Finish:
            {
                if ((xrd != null)) xrd.ReleasePointers();
                try
                {
                    while (System.Runtime.InteropServices.Marshal.ReleaseComObject((xrd)) != 0)
                    { }
                }
                catch (Exception)
                { }
                xrd = null;
            };
            // Restores the folder saved before SetFolderToAP, or receives empty strings when the
            // first directory check failed.
            RestoreCurFolder(m_DriveSave, m_DirSave);

            if (File.Exists(mpctrlFilePathNew))
            {
                // The delete is wrapped so that a failure to remove the copy during cleanup cannot
                // replace errmsg.
                try
                {
                    File.Delete(mpctrlFilePathNew);
                }
                catch (Exception) { }
            }

            // Failures get the same reflection-built Routine= suffix as the other methods.
            if (!string.IsNullOrEmpty(errmsg))
            {
                errmsg += "\r\nRoutine= " + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return errmsg;
        }

        /// <summary>
        /// Writes taglnk.rpt, listing each tag that feeds an averaging or steady-state output tag,
        /// with the names of those output tags and a variable whose SourceTag is the tag. Rows are
        /// numbered from 1 in tag-name order, and the closing count is the number of tags listed.
        /// ostat is set to 0 on entry and not changed.
        /// </summary>
        public static string RpTagLnk(ref string sFName, ref string sFileContent, ref int ostat)
        {
            ostat = 0;
            string errmsg = null;
            string sTagVarY = null;
            string sTagType = null;
            short x = 0;
            short idx1 = 0;
            Dictionary<string, string> tagDict = null;
            string sFPath = "";
            string sLine = "";
            DataTable tableVar = null;
            DataTable tableTagName = null;
            DataRow[] rowsV;
            int VarType, AvgLNK, SSLNK;
            string sVarX3 = null;
            string sVarX = null;
            string sVarName = null;
            try
            {
                sFName = "taglnk.rpt";

                sFPath = Path.Combine(ProjectTopDir, sFName);

                using (StreamWriter sw = new StreamWriter(sFPath))
                {
                    sVarX3 = "\r\n                             TAG file linkages Report\r\n                             ------------------------\r\n\r\n       TAG                       AVG Output                SSD Output                X Variable\r\n       ------------------------- ------------------------- ------------------------- ------------------------------------------\r\n";
                    sw.WriteLine(sVarX3);

                    // Only variables linked to a tag (SourceTag > 0) are loaded, since they are
                    // looked up by SourceTag below.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        errmsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables WHERE SourceTag > 0 ORDER BY MID", out tableVar);
                    }

                    // Jumping out of the using block disposes the writer, so the header is flushed
                    // before Finish reads the file.
                    if (!string.IsNullOrEmpty(errmsg))
                        goto Finish;

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        errmsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Tags ORDER BY TagName", out tableTagName);
                    }
                    if (!string.IsNullOrEmpty(errmsg))
                        goto Finish;

                    // tagDict maps TID text to tag name so linked output tags can be named without
                    // further queries; a duplicate TID makes Add throw ArgumentException, which
                    // ends the report through the catch.
                    tagDict = new Dictionary<string, string>();
                    x = 0; idx1 = 0;
                    foreach (DataRow row in tableTagName.Rows)
                        tagDict.Add(row["TID"].ToString(), row["TagName"].ToString());
                    foreach (DataRow row in tableTagName.Rows)
                    {
                        // AverageTag and SSOutputTag hold TIDs of output tags; a tag with neither
                        // above zero has no linkage and is not listed. A null in either column
                        // makes Convert.ToInt32 throw.
                        AvgLNK = Convert.ToInt32(row["AverageTag"]);
                        SSLNK = Convert.ToInt32(row["SSOutputTag"]);

                        if ((AvgLNK > 0) || (SSLNK > 0))
                        {
                            // The page check runs before printing and x is incremented after, so a
                            // fresh header precedes rows 51, 101 and so on.
                            if (x >= 50)
                            {
                                sw.WriteLine("\r\n" + sVarX3);
                                x = 0;
                            }

                            // VarType holds this tag's TID, used below as the SourceTag filter.
                            VarType = Convert.ToInt32(row["TID"]);
                            idx1++;

                            // An unlinked output column prints a dotted placeholder; otherwise the
                            // TID is converted to text to match the dictionary keys.
                            if (AvgLNK <= 0)
                                sTagVarY = "...................      ";
                            else
                                sTagVarY = GetTagNameFromDic(tagDict, Convert.ToString(AvgLNK));

                            if (SSLNK <= 0)
                                sTagType = "...................      ";
                            else
                                sTagType = GetTagNameFromDic(tagDict, Convert.ToString(SSLNK));

                            sVarX = StringUtils.AOLFormatStr2(row["TagName"].ToString(), 25, true);

                            // DataTable.Select filters the preloaded variables in memory; when
                            // several variables share the source tag only the first returned is
                            // shown, and a tag feeding no variable shows a blank.
                            rowsV = tableVar.Select("SourceTag = " + Convert.ToString(VarType));
                            if (rowsV.GetLength(0) == 0)
                                sVarName = " ";
                            else
                                sVarName = rowsV[0]["Name"].ToString();

                            // The third listed tag, for example, starts with "     3": a leading
                            // space, then the number right-aligned in five characters.
                            sLine = " " + idx1.ToString("####0").PadLeft(5) + " " + sVarX + " " + sTagVarY + " " + sTagType + " " + sVarName;

                            sw.WriteLine(sLine);

                            x++;
                        }
                    }

                    // idx1 counts listed tags, so it equals the last row number.
                    sLine = "\r\n        " + AOLLocalization.Properties.Resources.TotalLinkedPoints + " " + idx1.ToString("####0").PadLeft(5);
                    sw.WriteLine(sLine);
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            // Finish releases both tables and the dictionary on every path, then reads whatever
            // was written back into sFileContent.
            Finish:
            if (tableTagName != null)
            {
                tableTagName.Clear();
                tableTagName.Dispose();
                tableTagName = null;
            }
            if (tableVar != null)
            {
                tableVar.Clear();
                tableVar.Dispose();
                tableVar = null;
            }

            if (tagDict != null)
            {
                tagDict.Clear();
                tagDict = null;
            }
            FileFolderUtils.GetFileContent(sFPath, out sFileContent);

            if (!string.IsNullOrEmpty(errmsg))
            {
                errmsg += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                                            + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return errmsg;
        }

        /// <summary>
        /// Writes tagprm.rpt, listing tags with a non-blank ParameterName together with the
        /// parameter name and how the tag is used around Case1, Case2 and the full case. sDevice
        /// filters on the CIMIODevice column, and only the exact value ALL lists tags from every
        /// device. Rows are numbered by VarType, which also gives the closing total.
        /// </summary>
        public static string RpTagPrm(ref string sFName, ref string sFileContent, string sDevice, ref int ostat)
        {
            ostat = 0;
            string sVarX3 = null;
            string strToCase;
            string endCase;
            string fCase = "";
            string sLine = null;
            string sVarX = null;
            string errmsg = "";
            short l = 0;
            int VarType = 0;
            string sParam = null;
            string sFPath = null;
            string strPln;
            bool gblInpBCasBl = false;
            bool gblInpBCasTe = false;
            bool gblOutACasBl = false;
            bool gblOutACasTe = false;
            bool gblOutAftFullMp = false;
            DataTable paramTable = null;
            // strPln is compared with the upper-cased CIMIODevice of each tag, so the device match
            // ignores case, for example dev1 matches DEV1.
            strPln = sDevice.ToUpper();

            // sFName and sFPath are set before the try so Finish can read the file back even if
            // opening it throws.
            sFName = "tagprm.rpt";

            sFPath = Path.Combine(ProjectTopDir, sFName);

            try
            {
                using (StreamWriter sw = new StreamWriter(sFPath))
                {
                    sVarX3 = "\r\n                             TAG / Parameter Report\r\n                             ----------------------\r\n\r\n       Tag                                 Parameter                       Case1   Case2   Full\r\n       ----------------------------------- ------------------------------- ------  ------  ------";
                    sw.WriteLine(sVarX3);

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        errmsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Tags ORDER BY TagName", out paramTable);
                    }
                    if (!string.IsNullOrEmpty(errmsg))
                        goto Finish;

                    l = 0; VarType = 0;
                    foreach (DataRow var in paramTable.Rows)
                    {
                        endCase = var["CIMIODevice"].ToString();
                        // Tags from other devices are left out; the ALL test uses sDevice as
                        // given, so a lowercase all is treated as a device name.
                        if ((sDevice != "ALL") && (strPln != endCase.ToUpper()))
                        {
                            if (l >= 50)
                            {
                                sw.WriteLine("\r\n" + sVarX3);
                                l = 0;
                            }
                        }
                        else
                        {
                            // Tags whose ParameterName is null, empty or only whitespace have no
                            // parameter link and are left out.
                            if (Convert.IsDBNull(var["ParameterName"]))
                            {
                                if (l >= 50)
                                {
                                    sw.WriteLine("\r\n" + sVarX3);
                                    l = 0;
                                }
                            }
                            else
                            {
                                endCase = var["ParameterName"].ToString().Trim();
                                if ((string.IsNullOrEmpty(endCase)))
                                {
                                    if (l >= 50)
                                    {
                                        sw.WriteLine("\r\n" + sVarX3);
                                        l = 0;
                                    }
                                }
                                else
                                {
                                    // The Case1 and Case2 columns combine the input-before and
                                    // output-after flags: both true gives In/Out, one gives In or
                                    // Out, neither gives a dash. A null flag makes
                                    // Convert.ToBoolean throw.
                                    gblInpBCasBl = Convert.ToBoolean(var["InputBeforeCase1"]);
                                    gblOutACasBl = Convert.ToBoolean(var["OutputAfterCase1"]);
                                    if (gblInpBCasBl == true & gblOutACasBl == true)
                                        strToCase = "In/Out";
                                    else if (gblInpBCasBl == true)
                                        strToCase = "In";
                                    else if (gblOutACasBl == true)
                                        strToCase = "Out";
                                    else
                                        strToCase = "-";

                                    gblInpBCasTe = Convert.ToBoolean(var["InputBeforeCase2"]);
                                    gblOutACasTe = Convert.ToBoolean(var["OutputAfterCase2"]);
                                    if (gblInpBCasTe == true & gblOutACasTe == true)
                                        endCase = "In/Out";
                                    else if (gblInpBCasTe == true)
                                        endCase = "In";
                                    else if (gblOutACasTe == true)
                                        endCase = "Out";
                                    else
                                        endCase = "-";

                                    // The full case has only an output flag, so its column is Out
                                    // or empty.
                                    gblOutAftFullMp = Convert.ToBoolean(var["OutputAfterFullCase"]);
                                    if (gblOutAftFullMp == true)
                                        fCase = "Out";
                                    else
                                        fCase = "";

                                    // VarType counts listed tag/parameter rows and numbers each
                                    // line from 1.
                                    VarType++;

                                    // Widths 35 and 31 match the dashed Tag and Parameter columns;
                                    // the case texts are fitted to 6 characters with two spaces
                                    // between columns.
                                    sVarX = StringUtils.AOLFormatStr2(var["TagName"].ToString(), 35, true);
                                    sParam = StringUtils.AOLFormatStr2(var["ParameterName"].ToString().Trim(), 31, true);

                                    sLine = " " + VarType.ToString("####0").PadLeft(5) + " " + sVarX + " " + sParam + " " + StringUtils.AOLFormatStr2(strToCase, 6, true) + "  " + StringUtils.AOLFormatStr2(endCase, 6, true) + "  " + fCase;

                                    sw.WriteLine(sLine);

                                    if (l >= 50)
                                    {
                                        sw.WriteLine("\r\n" + sVarX3);
                                        l = 0;
                                    }
                                }
                            }
                        }
                    }
                    // The total equals the number of rows written.
                    sLine = "\r\n      Total Tag/Parameter links = " + VarType.ToString("####0").PadLeft(5);
                    sw.WriteLine(sLine);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become the error text with the stack trace; Finish still runs
                // afterwards.
                errmsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            Finish:

            if (paramTable != null)
            {
                paramTable.Clear();
                paramTable.Dispose();
                paramTable = null;
            }
            // The using block has already closed the writer here, so the file read back is
            // complete up to the last line written.
            FileFolderUtils.GetFileContent(sFPath, out sFileContent);

            if (!string.IsNullOrEmpty(errmsg))
            {
                errmsg += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                                            + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return errmsg;
        }
        // RpTagPrm

        public static string RpUlkMes(ref string sFName, ref string sFileContent, string SEARSUF, ref int ostat)
        {
            // Writes ulkmeas.rpt, numbering every variable whose Name ends with SEARSUF and whose
            // SourceTag is zero or less, meaning no tag feeds it, in MID order; the last line
            // gives their count. ostat is set to 0 on entry.
            string errmsg = "";
            string varname = "";
            string sFPath = "";
            string sLine = null;
            DataTable measTable = null;
            string sVarX3 = null;
            int VarType = 0;
            int y = 0;
            string sVarX = null;
            try
            {
                ostat = 0;
                int idx2 = SEARSUF.Length;

                sFName = "ulkmeas.rpt";

                sFPath = Path.Combine(ProjectTopDir, sFName);

                using (StreamWriter sw = new StreamWriter(sFPath))
                {
                    sVarX3 = "\r\n                             Unlinked Plant Measurements Report\r\n                             ----------------------------------\r\n";
                    sw.WriteLine(sVarX3);

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // SEARSUF becomes a LIKE suffix pattern, with single quotes doubled so
                        // they stay inside the SQL string literal: O'X becomes '%O''X'.
                        errmsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables WHERE Name LIKE '%" + SEARSUF.Replace("'", "''") + "' AND SourceTag <= 0 ORDER BY MID", out measTable);
                    }
                    if (!string.IsNullOrEmpty(errmsg))
                        goto Finish;

                    y = 0;
                    VarType = 0;
                    foreach (DataRow row in measTable.Rows)
                    {
                        varname = row["Name"].ToString();

                        // The page check runs before printing and y is incremented after, so a
                        // fresh header precedes rows 51, 101 and so on.
                        if (y >= 50)
                        {
                            sw.WriteLine("\r\n" + sVarX3);
                            y = 0;
                        }

                        VarType++;

                        // Each line is the running number right-aligned in six characters, three
                        // spaces, then the variable name; the twelfth reads "    12   " followed
                        // by the name.
                        sVarX = VarType.ToString("#####0").PadLeft(6) + "   " + varname;
                        sw.WriteLine(sVarX);
                        y++;
                    }

                    // VarType equals the number of lines written, printed right-aligned in four
                    // characters after the localized label.
                    sLine = "\r\n        " + AOLLocalization.Properties.Resources.TotalUnlinkedPlantMeasurements + " " + VarType.ToString("###0").PadLeft(4);
                    sw.WriteLine(sLine);
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            Finish:

            if (measTable != null)
            {
                measTable.Clear();
                measTable.Dispose();
                measTable = null;
            }
            // The using block has closed the writer by now, so sFileContent holds everything
            // written, including a lone header when the query failed.
            FileFolderUtils.GetFileContent(sFPath, out sFileContent);

            if (!string.IsNullOrEmpty(errmsg))
            {
                errmsg += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                                            + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return errmsg;
        }

        #endregion //	#Region "ClientFormsAPlusReports" 
    }
}
