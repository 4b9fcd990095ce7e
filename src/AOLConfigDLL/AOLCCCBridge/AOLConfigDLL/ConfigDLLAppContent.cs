/*
 * Answers client requests about model variables, tags and units by querying either a per-model
 * variable-list database or the shared configuration database. Methods that read a variable-list
 * database find its location by model ID with GetVarDBPathNameByMID, connect through
 * VarListDBUtils.ConnectToVarListDB and unlock it again at the end if that call reported a lock.
 * Configuration-database reads take m_cnCfgDBSQLLockObject around the GetCfgDBCn query. Four
 * public methods compare the password with m_PwOnServer themselves; the others pass it to helpers
 * such as GetCustomUnits or Table2TxtFileForConfigDB. Every method returns an empty string on
 * success or an error text, and both outcomes end at a Routine_Error label that releases resources
 * and appends the routine name. The two tag methods compare the caller's per-column timestamps
 * with the server's configuration timestamps to pick which columns to resend, then write the send
 * time back for those columns.
 */
using AOLUtils;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// Public entry point: checks the password, resolves the model's variable-list database
        /// from iMID, connects to it, then lets the private overload run the query on that
        /// connection. Whatever happens, the label at the end closes the connection and releases
        /// any lock the connect call took.
        /// </summary>
        public static string GetAvailableObjectTypes(string sProjectName, string sPw, int iMID, 
            AOLUtils.ModelTypeEnum iModelType, AOLUtils.APlusRunType iAplusRunType,
            out List<int> lstObjectType)
        {
            string sRet = "";
            SqlConnection cnVarDB = null;
            // Set by ConnectToVarListDB when it locked the database; the cleanup below unlocks
            // only when this is true.
            bool bLocked = false;
            string sVarDBMachineAndFullFileName = "";
            // Assigned before the try so the caller gets an empty list rather than an unassigned
            // one on every early exit.
            lstObjectType = new List<int>();
            try
            {
                // InvariantCulture comparison is case-sensitive. A null sPw makes Equals throw,
                // which the catch turns into the returned error text.
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    // Nothing has been opened yet, so the cleanup only appends the routine name to
                    // the error.
                    goto Routine_Error;
                }

                sRet = GetVarDBPathNameByMID(iMID, out sVarDBMachineAndFullFileName);
                if(sRet!="")
                {
                    goto Routine_Error;
                }

                // From here on the database may be locked, so every later exit must pass through
                // Routine_Error to be unlocked.
                sRet = VarListDBUtils.ConnectToVarListDB(sProjectName, sVarDBMachineAndFullFileName, out bLocked, out cnVarDB);
                if(sRet!="")
                {
                    goto Routine_Error;
                }

                // Replaces lstObjectType with the list built by the private overload, which is
                // empty when no rows match.
                sRet = GetAvailableObjectTypes(cnVarDB, iModelType, iAplusRunType, out lstObjectType);
                if(sRet.Length>0)
                {
                    goto Routine_Error;
                }
            }
            catch (System.Exception e)
            {
                // Exception text plus stack trace becomes the returned error. Control then falls
                // through to Routine_Error, so cleanup runs after exceptions too.
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        // Reached both by falling out of the try on success and by every goto on failure.
        Routine_Error:
            SQLDBUtils.CloseDBConnection(ref cnVarDB, true);
            // Unlock needs both the lock flag and a known path; if GetVarDBPathNameByMID failed
            // the path is empty and nothing is unlocked.
            if (bLocked && string.IsNullOrEmpty(sVarDBMachineAndFullFileName) == false)
            {
                VarListDBUtils.UnlockVarListDB(sVarDBMachineAndFullFileName);
            }
            if (sRet.Length > 0)
            {
                // Appends a line such as "Routine=" followed by the class name, a dot and the
                // method's signature text, so nested failures show each routine they passed
                // through.
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Reads the distinct ObjectType values of VarList rows with NodeType 2 and a positive
        /// ParentID, using the database named by the connection itself. Zero matching rows is not
        /// an error: the result is an empty string and an empty list.
        /// </summary>
        private static string GetAvailableObjectTypes(SqlConnection cn, 
            AOLUtils.ModelTypeEnum iModelType, AOLUtils.APlusRunType iAplusRunType,
            out List<int> lstObjectType)
        {
            string sRet = "";
            string sSQL;
            DataTable myTable = null;
            lstObjectType = new List<int>();
            try
            {
                // The table name is qualified with cn.Database, so the query runs against whatever
                // variable-list database the caller connected to.
                sSQL = "SELECT DISTINCT ObjectType FROM " +
                string.Format("[{0}].[dbo].[{1}]", cn.Database, "VarList") +
                "WHERE NodeType = 2 AND ParentID > 0";

                //starting from Apstudio 2.2, RTE link will support process pool
                if (!((iModelType == AOLUtils.ModelTypeEnum.RTEOnly ||
                    iModelType == AOLUtils.ModelTypeEnum.RTEOnlyWithBiasUpdate ||
                    iModelType == AOLUtils.ModelTypeEnum.CCC)
                    &&
                    iAplusRunType == APlusRunType.Simulator))
                {
                    // RTEControl is kept only for the pairing of a model type of RTEOnly,
                    // RTEOnlyWithBiasUpdate or CCC with the Simulator run type. For example, CCC
                    // with Simulator returns RTEControl rows, while CCC with any other run type
                    // filters them out.
                    sSQL = sSQL + " AND ObjectType <> " + ((int)(AOLUtils.VarListType.RTEControl)).ToString();
                }

                sRet = SQLDBUtils.GetCliRS(cn, sSQL, out myTable);

                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                // Empty result leaves sRet empty, so the caller sees success with no object types.
                if (myTable.Rows.Count == 0)
                {
                    goto Routine_Error;
                }

                int iType;
                foreach (DataRow row in myTable.Rows)
                {
                    // The direct int cast expects an integer column; a NULL or another type throws
                    // and is returned as the error text by the catch.
                    iType = (int)row["ObjectType"];
                    lstObjectType.Add(iType);
                }

            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (myTable != null)
            {
                // The table is cleared and disposed on every path, so only the copied integers
                // leave this method.
                myTable.Clear();
                myTable.Dispose();
                myTable = null;
            }
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Returns the sorted distinct DcsImsUnits values of the Tags table, with at most one empty
        /// entry. lstUnits stays null when the password check fails, so callers must look at the
        /// returned string before using the list.
        /// </summary>
        public static string GetUniqueDcsImsUnits(string sPwIn, out List<string> lstUnits)
        {
            string sRet = "";
            string sSQL;
            DataTable myTable = null;
            string sDcsImsUnits;
            bool bEmptyFound = false;

            lstUnits = null;

            try
            {
                if (sPwIn.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto Routine_Error;
                }

                // Created only after the password passes; any later failure returns an empty or
                // partly filled list together with the error text.
                lstUnits = new List<string>();

                sSQL = "SELECT DISTINCT DcsImsUnits FROM Tags ORDER BY DcsImsUnits";

                // The lock covers the shared configuration connection from GetCfgDBCn, so
                // concurrent callers cannot run queries on it at the same time.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out myTable);
                }

                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                // No tag rows returns success with an empty list.
                if (myTable.Rows.Count == 0)
                {
                    goto Routine_Error;
                }


                foreach (DataRow row in myTable.Rows)
                {
                    sDcsImsUnits = "";
                    // A database NULL comes back as DBNull.Value, which ToString turns into an
                    // empty string, so NULL and '' both reach the empty-string branch below.
                    if (row["DcsImsUnits"] == null)
                    {
                        sDcsImsUnits = "";
                    }
                    else
                    {
                        sDcsImsUnits = row["DcsImsUnits"].ToString();
                    }

                    if (sDcsImsUnits.Length == 0)
                    {
                        // NULL and '' are separate DISTINCT values but both become "", so only the
                        // first one is kept. For rows NULL, '' and "kg/h" the list is "", "kg/h".
                        if (bEmptyFound == false)
                        {
                            lstUnits.Add(sDcsImsUnits);
                            bEmptyFound = true;
                        }
                    }
                    else
                    {
                        lstUnits.Add(sDcsImsUnits);
                    }
                }

            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (myTable != null)
            {
                myTable.Clear();
                myTable.Dispose();
                myTable = null;
            }
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Finds a variable in the model's variable-list database whose LongName ends with a dot
        /// and sVarname. If none is found, it tries again with the name wrapped in
        /// AOLConstants.DoubleQuoteReplacement. It then reports the match count and the full name,
        /// units and spec of the matching row with the highest ID.
        /// </summary>
        public static string GetVariableInfo(string sProjectName, string sPw, string sModelName, int iMID, string sVarname,
            out int nMatches, out string sVarFullName, out string sUnitsType, out string sUnits, out int iUnitRow, out int iUnitCol, out int iSpecType)
        {
            string sRet = "";
            SqlConnection cnVarDB = null;
            DataTable myTable = null;
            string sSQL;
            DataRow row;
            string sVarQueryName;
            bool bLocked = false;
            string sVarDBMachineAndFullFileName ="";
            // Every out value is set before any check so early exits still assign them; on success
            // the row's values overwrite them.
            sRet = "";
            nMatches = 0;
            sVarFullName = "";
            sUnitsType = "";
            sUnits = "";
            // Preset values that the found row replaces; the caller should use them only when the
            // returned string is empty.
            iUnitRow = 44;
            iUnitCol = 554;
            iSpecType = 11;

            try
            {
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto Routine_Error;
                }

                // Errors from locating or connecting to the database are returned unchanged, apart
                // from the routine name appended at the end.
                sRet = GetVarDBPathNameByMID(iMID, out sVarDBMachineAndFullFileName);
                if (sRet != "")
                {
                    goto Routine_Error;
                }

                sRet = VarListDBUtils.ConnectToVarListDB(sProjectName, sVarDBMachineAndFullFileName, out bLocked, out cnVarDB);
                if(sRet!="")
                {
                    goto Routine_Error;
                }


                sVarQueryName = sVarname;

                // Matches names such as "Area.Unit.FIC1" for sVarname "FIC1", but not
                // "Area.UnitFIC1". Only single quotes are doubled, so % or _ in sVarname keep
                // their LIKE meaning.
                sSQL = "SELECT COUNT(*) As MyCount FROM VarList WHERE LongName Like '%." + EscapeSqlLiteral(sVarQueryName) + "'";
                sRet = SQLDBUtils.CountRs(cnVarDB, sSQL, out nMatches);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                if (nMatches == 0)
                {
                    //allow declared at the output side but referenced at the input side
                    sVarQueryName = AOLConstants.DoubleQuoteReplacement
                        + sVarname + AOLConstants.DoubleQuoteReplacement;

                    sSQL = "SELECT COUNT(*) As MyCount FROM VarList WHERE LongName Like '%." + EscapeSqlLiteral(sVarQueryName) + "'";
                    // sVarQueryName now holds the wrapped form, so the row query below uses
                    // whichever form produced matches.
                    sRet = SQLDBUtils.CountRs(cnVarDB, sSQL, out nMatches);
                    if (sRet.Length > 0)
                    {
                        goto Routine_Error;
                    }

                    if (nMatches == 0)
                    {
                        // Both the plain and the wrapped name found nothing; the error names the
                        // variable as the caller gave it.
                        sRet = string.Format(AOLLocalization.Properties.Resources.ThereIsNoVariableWhosePathEndsWith, sVarname);
                        goto Routine_Error;
                    }

                }

                //If there are more than one, throw out nMatches as it will not be used anyhow
                nMatches = nMatches;
                // TOP 1 with ORDER BY ID DESC picks the newest row when several variables end with
                // the same name. nMatches still reports the count from the query that matched.
                sSQL = "SELECT TOP 1 * FROM VarList " +
                    " WHERE LongName Like '%." + EscapeSqlLiteral(sVarQueryName) + "' ORDER BY ID DESC";

                sRet = SQLDBUtils.GetCliRS(cnVarDB, sSQL, out myTable);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                // One of the counts above was positive, so a row is expected here.
                row = myTable.Rows[0];

                if (row["LongName"] == System.DBNull.Value)
                {
                    sRet = string.Format(AOLLocalization.Properties.Resources.TheLongNameFieldIsBlankForVariable, sVarname);
                    goto Routine_Error;
                }

                // LongName is copied only after the DBNull check above, which returns an error for
                // a blank LongName.
                sVarFullName = row["LongName"].ToString();

                if (row["UnitsType"] == System.DBNull.Value)
                {
                    sUnitsType = "";
                }
                else
                {
                    sUnitsType = row["UnitsType"].ToString();
                }

                if (row["Units"] == System.DBNull.Value)
                {
                    sUnits = "";
                }
                else
                {
                    sUnits = row["Units"].ToString();
                }

                // UnitRow and UnitCol are cast straight to int. A NULL in either column throws,
                // and the catch returns it as an error.
                iUnitRow = (int)(row["UnitRow"]);
                iUnitCol = (int)(row["UnitCol"]);

                //Special string for RealSpec
                iSpecType = (short)(row["Spec"]);

            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        // Cleanup runs on success and failure alike: it closes the connection, releases any lock
        // and disposes the row table.
        Routine_Error:
            SQLDBUtils.CloseDBConnection(ref cnVarDB, true);

            SQLDBUtils.CloseDBConnection(ref cnVarDB, true);
            if (bLocked && string.IsNullOrEmpty(sVarDBMachineAndFullFileName) == false)
            {
                VarListDBUtils.UnlockVarListDB(sVarDBMachineAndFullFileName);
            }
            if (myTable != null)
            {
                myTable.Clear();
                myTable.Dispose();
                myTable = null;
            }
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Checks the password, then hands the dump to FileFolderUtils.PutWholeDump with a folder
        /// made of the configuration work directory and ClientFolderName. All out values and
        /// arrRSCount come from that call.
        /// </summary>
        public static string PutWholeDump(string sPw, string ClientFolderName,
            string[] arrTable, string textDB, string sProjectTopDir, string sDelimiter, 
            string sVer, string sCultureOfDataSource,
            out string[] arrFlds, ref int[] arrRSCount, out string sRTOModelName,
            out List<Tuple<string, string>> lstFieldNameValueFromSetupToModels,
            out bool bCurVerMigrationOn, out bool bNeedToAddMIDToCRJX, out bool bNeedToSplitSigTIDs,
            out int iBuildNumberInDump)
        {
            string sRet = "";
            arrFlds = null;

            sRTOModelName = "";
            // Defaults are set before the password check so every out value is assigned even when
            // the method exits early.
            lstFieldNameValueFromSetupToModels = new List<Tuple<string, string>>();
            bCurVerMigrationOn = false;
            bNeedToAddMIDToCRJX = false;
            bNeedToSplitSigTIDs = false;
            iBuildNumberInDump = 0;

            try
            {
                // Plain string != here: a null sPw simply fails the check and returns
                // InvalidPassword instead of throwing.
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto Routine_Error;
                }

                // ClientFolderName is joined under AOLSysWorkDirModifiedProjectNameConfig, so each
                // client works in its own subfolder of that directory.
                string sPath = Path.Combine(AOLUtils.ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, ClientFolderName);

                sRet = FileFolderUtils.PutWholeDump(sPw, sPath,
                    arrTable, textDB, sDelimiter, sVer, sCultureOfDataSource,
                    out arrFlds, ref arrRSCount, out sRTOModelName,
                    out lstFieldNameValueFromSetupToModels,
                    out bCurVerMigrationOn, out bNeedToAddMIDToCRJX, out bNeedToSplitSigTIDs,
                    out iBuildNumberInDump);

                if (sRet != "")
                {
                    goto Routine_Error;
                }
            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// First loads custom units through GetCustomUnits, which also receives the password and
        /// TimeStamp. It then runs the caller-supplied sSQL on the configuration database and
        /// returns the result in rs.
        /// </summary>
        public static string GetAllUnits(string sPw, bool HasOrder,  
            string sSQL, 
            out DataTable rs, out DataTable rsUnits,
            ref double TimeStamp)
        {
            string sRet = string.Empty;
            rsUnits = null;
            rs = null;
            try
            {
                // Any error from GetCustomUnits ends the method before the configuration database
                // is queried.
                sRet = GetCustomUnits(sPw, out rsUnits, ref TimeStamp);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                //if not requested by sorting to avoid calling AOLUtils.DictionaryUtils
                if (rsUnits == null & HasOrder)
                {
                    // With HasOrder true and no custom units returned, the method succeeds with rs
                    // left null. Both operands are bool, so & gives the same result as && here.
                    goto Routine_Error;
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    // sSQL is executed exactly as passed, so the caller controls the whole
                    // statement.
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }


                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }


            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Same flow as GetAllUnits: GetCustomUnits first, the same HasOrder early exit, then the
        /// caller's sSQL on the configuration database under the shared lock.
        /// </summary>
        public static string GetUnitsByType(string sPw, bool HasOrder,
            string sSQL, 
            out DataTable rs, 
            out DataTable rsUnits, ref double TimeStamp)
        {
            string sRet = string.Empty;
            rs = null;
            rsUnits = null;

            try
            {
                sRet = GetCustomUnits(sPw, out rsUnits, ref TimeStamp);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                //if not requested by sorting to avoid calling AOLUtils.DictionaryUtils
                if (rsUnits == null & HasOrder)
                {
                    goto Routine_Error;
                }

                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }


                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }
            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        //This routine is too special for A+ Tags View
        public static string GetRSForATagsView(string sPw, int iFirstUOMIndex, bool HasOrder,
                List<string> lstFieldName, 
                ref double[] arrTimeStamp, short iOrder, out string txtTags,
                ref double dUnitsTimeStamp, out DataTable rsUnits,
                string sClientFolder)
        {
            // arrTimeStamp holds one client timestamp per column: index 0 for added tags, 1 for
            // deleted tags and 2 + i for lstFieldName[i]. Its length must therefore be at least
            // lstFieldName.Count + 2. The table itself is returned as text in txtTags rather than
            // as a DataTable.
            string sRet = string.Empty;
            bool[] arrPartialSendFlags;
            // Starts true and is set false as soon as any column is found stale, so true means
            // nothing needs resending.
            bool bPartialSend = true;
            bool bUOMLoaded = false;
            rsUnits = null;
            txtTags = string.Empty;

            string sSelFld;
            string sFromOrderBy;
            bool bSortingOrderFound;
            List<string> lstQuotedFldName;

            AOLTableInfo infoTableTags;

            try
            {
                // Field metadata for Tags is used below to decide which fields also carry a
                // UserEntered column.
                infoTableTags = AOLSystemHelper.dicAOLTableInfo["TAGS"];

                int iRSColumnNoPlus1 = arrTimeStamp.Length;

                // All flags start false; a true flag marks a column whose client copy is older
                // than the server's change time.
                arrPartialSendFlags = new bool[iRSColumnNoPlus1];

                if (iFirstUOMIndex >= 0 && rsUnits != null)
                {
                    rsUnits.Clear();
                    rsUnits.Dispose();
                    rsUnits = null;
                }

                // Units are loaded only when the field list contains a unit-of-measure group,
                // whose first field sits at iFirstUOMIndex.
                if (iFirstUOMIndex >= 0)
                {
                    sRet = GetCustomUnits(sPw, out rsUnits, ref dUnitsTimeStamp);
                    if (sRet.Length > 0)
                    {
                        goto Routine_Error;
                    }

                    if (rsUnits == null)
                    {
                        bUOMLoaded = false;
                    }
                    else
                    {
                        bUOMLoaded = true;
                    }

                }

                // The client's timestamp is older than the server's last tag addition, so tags
                // have been added since the client's last copy.
                if (arrTimeStamp[0] <
                    AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    arrPartialSendFlags[0] = true;
                }

                if (arrTimeStamp[1] <
                    AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    arrPartialSendFlags[1] = true;
                }

                // When tags were added, every field column is resent, because the new rows need
                // all their values.
                if (arrPartialSendFlags[0])
                {
                    for (int i = 2; i < iRSColumnNoPlus1; i++)
                    {
                        arrPartialSendFlags[i] = true;
                    }
                }
                else
                {
                    for (int i = 0; i < lstFieldName.Count; i++)
                    {

                        // Each field is compared with its own server timestamp, looked up under
                        // the key "Tags_" plus the field name.
                        if (arrTimeStamp[2 + i] <
                                AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_" + lstFieldName[i])))
                        {
                            arrPartialSendFlags[2 + i] = true;
                        }
                    }

                    // A stale first UOM field also flags the next three columns. With
                    // iFirstUOMIndex 3, a stale flag at index 5 also sets indexes 6, 7 and 8, so
                    // arrTimeStamp must reach index 2 + iFirstUOMIndex + 3.
                    if (iFirstUOMIndex >= 0 && arrPartialSendFlags[2 + iFirstUOMIndex])
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            arrPartialSendFlags[2 + iFirstUOMIndex + 1 + k] = true;
                        }
                    }
                }

                // One stale column is enough to mark the call as needing data.
                for (int i = 0; i < iRSColumnNoPlus1; i++)
                {
                    if (arrPartialSendFlags[i])
                    {
                        bPartialSend = false;
                        break;
                    }
                }


                // With a UOM group, data is sent unless the order is set, nothing is stale, and
                // the sort is not a units column with units loaded. For example, HasOrder true,
                // nothing stale, units loaded and a SourceUnits sort goes to Full_Download, but
                // only TID is selected because no flag is set.
                if (iFirstUOMIndex >= 0)
                {
                    //UOM are downloaded and no partial send is allowed
                    if (!(HasOrder & bPartialSend) ||
                        (bUOMLoaded == true && (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UnitType") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Tags", "DisplayUnits"))))
                    {
                        goto Full_Download;
                    }

                    goto Routine_Error;
                }

                // Without a UOM group, an ordered request with nothing stale returns success,
                // leaving txtTags empty and timestamps unchanged.
                if (HasOrder & bPartialSend)
                {
                    goto Routine_Error;
                }

            // Builds the SELECT list and the matching quoted header names in step, so the exported
            // file's header lines up with its columns.
            Full_Download:

                sSelFld = "SELECT [TID]";
                int iFldCount = 0;

                lstQuotedFldName = new List<string>();
                // TID is always the first column and first header.
                lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight("TID"));
                iFldCount = iFldCount + 1;

                for (int i = 0; i < lstFieldName.Count; i++)
                {
                    if (arrPartialSendFlags[2 + i])
                    {
                        // The upper-cased field name must be a key in dicAOLFieldInfo; a missing
                        // key throws and becomes the returned error. Fields with a user-entered
                        // flag also send a companion column named with "UserEntered" added.
                        if (infoTableTags.dicAOLFieldInfo[lstFieldName[i].ToUpper()].HasUserEnteredFlag)
                        {
                            if (lstFieldName[i] == "TagType" && iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagType"))
                            {
                                sSelFld = sSelFld + ", [TagType], [TagTypeUserEntered]";
                                lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight("TagType"));
                                lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight("TagTypeUserEntered"));
                            }
                            else
                            {
                                sSelFld = sSelFld + ", [" + lstFieldName[i] + "], [" + lstFieldName[i] + "UserEntered]";
                                lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i]));
                                lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i] + "UserEntered"));
                            }

                            iFldCount = iFldCount + 2;
                        }
                        else
                        {
                            // Fields without a user-entered flag add one unbracketed column and
                            // one header.
                            sSelFld = sSelFld + ", " + lstFieldName[i];
                            lstQuotedFldName.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i]));
                            iFldCount = iFldCount + 1;
                        }
                    }
                }

                sFromOrderBy = string.Empty;
                bSortingOrderFound = false;

                // Picks the FROM and ORDER BY text from iOrder. The loop stops at the first field
                // whose order index equals iOrder.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
                {
                    sFromOrderBy = " FROM [BBBBB].[dbo].Tags ORDER BY TID";
                    bSortingOrderFound = true;
                }
                else
                {
                    for (int i = 0; i < lstFieldName.Count; i++)
                    {
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", lstFieldName[i]))
                        {
                            // Sorting by UnitType orders by PhysicalTypeDisplayName.
                            if (lstFieldName[i] == "UnitType")
                            {
                                sFromOrderBy = " FROM [BBBBB].[dbo].Tags ORDER BY PhysicalTypeDisplayName";
                                bSortingOrderFound = true;
                                break;
                            }

                            if (lstFieldName[i] == "SourceUnits")
                            {
                                // Because these are inner joins, only tags whose source unit and
                                // unit type are found in Units and UnitsTypes are returned, sorted
                                // by unit name.
                                sFromOrderBy = " FROM [BBBBB].[dbo].Tags INNER JOIN ([BBBBB].[dbo].Units INNER JOIN [BBBBB].[dbo].UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.SourceUnits = Units.UID  AND Tags.UnitType = Units.TypeID ORDER BY Units.Name";
                                bSortingOrderFound = true;
                                break;
                            }

                            if (lstFieldName[i] == "DisplayUnits")
                            {
                                sFromOrderBy = " FROM [BBBBB].[dbo].Tags INNER JOIN ([BBBBB].[dbo].Units INNER JOIN [BBBBB].[dbo].UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.DisplayUnits = Units.UID  AND Tags.UnitType = Units.TypeID ORDER BY Units.Name";
                                bSortingOrderFound = true;
                                break;
                            }

                            if (lstFieldName[i] == "TagType")
                            {
                                // TagType ids are joined to ListTagType so the sort follows the
                                // tag type text rather than the id.
                                sFromOrderBy = " FROM [BBBBB].[dbo].Tags INNER JOIN [BBBBB].[dbo].ListTagType ON Tags.TagType = ListTagType.ID ORDER BY ListTagType.TagType";
                                bSortingOrderFound = true;
                                break;
                            }

                            if (lstFieldName[i] == "ZZZ")
                            {
                                bSortingOrderFound = true;
                                break;
                            }

                            if (lstFieldName[i] == "ZZZ")
                            {
                                bSortingOrderFound = true;
                                break;
                            }

                            // Any other matching field sorts directly by its own column.
                            sFromOrderBy = " FROM [BBBBB].[dbo].Tags ORDER BY " + lstFieldName[i];
                            bSortingOrderFound = true;
                            break;
                        }
                    }
                }

                // An iOrder that matches neither TID nor any listed field ends with
                // UnknownSortingOrder, before anything is exported.
                if (!bSortingOrderFound)
                {
                    sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto Routine_Error;
                }

                string sSelFldSortOrder;
                sSelFldSortOrder = sSelFld + sFromOrderBy;

                // The send time is taken before the export; it is the value written into
                // arrTimeStamp for each flagged column below.
                double dRsTimeStamp1 = DateTime.Now.ToOADate();

                //To use sorted txt file, the TID must be the 1st field returned
                //o.w., the 1st TID field will be truncated from the txt file

                string sSelFldNames = string.Join(AOLConstants.StringSemicolon, lstQuotedFldName);
                // The sorted query and its headers go to Table2TxtFileForConfigDB for the "Tags"
                // table in sClientFolder. Its output is read back from Tags.txt below.
                sRet = Table2TxtFileForConfigDB(true, sPw, "Tags", "", sSelFldSortOrder, sClientFolder, AppContentBase.ProjectTopDir,
                    sSelFldNames);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                // Only columns that were sent get the new time; the others keep their old
                // timestamps and are compared again on the next call.
                for (int i = 0; i < iRSColumnNoPlus1; i++)
                {
                    if (arrPartialSendFlags[i])
                    {
                        arrTimeStamp[i] = dRsTimeStamp1;
                    }
                }

                string sTagFile = Path.Combine(AOLUtils.ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolder, "Tags.txt");
                // The file text becomes txtTags, and the read's error string becomes the method's
                // result.
                sRet = FileFolderUtils.GetFileContent(out txtTags, sTagFile);
                _ = sRet.Length;
            }
            catch (System.Exception e)
            {
                // Exceptions, such as an arrTimeStamp too short for the field list, are turned
                // into the returned error text.
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (sRet.Length > 0)
            {
                // On failure the units table is disposed so the caller never gets it together with
                // an error; on success the caller owns rsUnits.
                if (rsUnits != null)
                {
                    rsUnits.Clear();
                    rsUnits.Dispose();
                    rsUnits = null;
                }

            }

            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Same staleness scheme as GetRSForATagsView, but with a fixed set of 12 columns. The
        /// result is returned as a DataTable queried under the configuration lock, so arrTimeStamp
        /// must have at least 12 entries.
        /// </summary>
        public static string GetTagDef(string sPw, bool HasOrder,
            ref double[] arrTimeStamp, short iOrder, out DataTable rsTags,
            ref double UnitsTimeStamp, out DataTable rsUnits)
        {
            string sRet = string.Empty;
            // Flag order: 0 added, 1 deleted, then TagName, Description, UnitType, SourceUnits,
            // DisplayUnits, PhysicalTypeDisplayName, TagType, OutputToIMD, ValueDataType and
            // DcsImsUnits at indexes 2 to 11.
            bool[] bPartialSendFlag = new bool[12];
            bool bPartialSend = true;

            rsUnits = null;

            rsTags = null;

            try
            {

                if (rsUnits != null)
                {
                    rsUnits.Clear();
                    rsUnits.Dispose();
                    rsUnits = null;
                }

                if (rsTags != null)
                {
                    rsTags.Clear();
                    rsTags.Dispose();
                    rsTags = null;
                }

                sRet = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                bool bCustomUnits;
                // Custom units being present later allows a resend of unit-sorted data even when
                // nothing is stale.
                if (rsUnits == null)
                {
                    bCustomUnits = false;
                }
                else
                {
                    bCustomUnits = true;
                }

                if (arrTimeStamp[0] <
                    AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    bPartialSendFlag[0] = true;
                }

                if (arrTimeStamp[1] <
                    AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    bPartialSendFlag[1] = true;
                }

                // New tags force every field column to be resent.
                if (bPartialSendFlag[0])
                {
                    for (int i = 2; i < 12; i++)
                    {
                        bPartialSendFlag[i] = true;
                    }
                }
                else
                {
                    if (arrTimeStamp[2] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
                    {
                        bPartialSendFlag[2] = true;
                    }

                    if (arrTimeStamp[3] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description")))
                    {
                        bPartialSendFlag[3] = true;
                    }

                    if (arrTimeStamp[4] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_UnitType")))
                    {
                        // A changed UnitType also resends source units, display units and the
                        // physical type display name, because they depend on the unit type.
                        bPartialSendFlag[4] = true;
                        bPartialSendFlag[5] = true;
                        bPartialSendFlag[6] = true;
                        bPartialSendFlag[7] = true;
                    }

                    if (arrTimeStamp[5] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SourceUnits")))
                    {
                        bPartialSendFlag[5] = true;
                    }

                    if (arrTimeStamp[6] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_DisplayUnits")))
                    {
                        bPartialSendFlag[6] = true;
                    }

                    if (arrTimeStamp[7] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_PhysicalTypeDisplayName")))
                    {
                        bPartialSendFlag[7] = true;
                    }

                    if (arrTimeStamp[8] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
                    {
                        bPartialSendFlag[8] = true;
                    }

                    if (arrTimeStamp[9] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutputToIMD")))
                    {
                        bPartialSendFlag[9] = true;
                    }

                    if (arrTimeStamp[10] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_ValueDataType")))
                    {
                        bPartialSendFlag[10] = true;
                    }

                    if (arrTimeStamp[11] <
                            AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_DcsImsUnits")))
                    {
                        bPartialSendFlag[11] = true;
                    }

                }

                // bPartialSend becomes false when any of the 12 flags is set.
                for (int i = 0; i < 12; i++)
                {
                    if (bPartialSendFlag[i])
                    {
                        bPartialSend = false;
                        break;
                    }
                }

                // The early exit happens only when the order is set and nothing is stale. It is
                // skipped when custom units exist and the sort is UnitType, SourceUnits or
                // DisplayUnits. Example: no stale columns with a TagName sort returns success with
                // rsTags null.
                if (HasOrder & bPartialSend)
                {
                    if (!(bCustomUnits) ||
                        (iOrder != AOLSystemHelper.GetOrderIndex("Tags", "UnitType") &&
                        iOrder != AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits") &&
                        iOrder != AOLSystemHelper.GetOrderIndex("Tags", "DisplayUnits")))
                    {
                        goto Routine_Error;
                    }
                }

                //TID must be 1st field for Sparks.exe to initialize wefTags
                //before calling wfDictTags.OpenRecordset
                string sSelFld = "SELECT TID";
                // Each flagged field adds its columns; most also add the matching UserEntered
                // column.
                if (bPartialSendFlag[2])
                {
                    sSelFld += ", TagName, TagNameUserEntered";
                }

                if (bPartialSendFlag[3])
                {
                    sSelFld += ", Description, DescriptionUserEntered";
                }

                if (bPartialSendFlag[4])
                {
                    sSelFld += ", UnitType, UnitTypeUserEntered";
                }

                if (bPartialSendFlag[5])
                {
                    sSelFld += ", SourceUnits, SourceUnitsUserEntered";
                }

                if (bPartialSendFlag[6])
                {
                    sSelFld += ", DisplayUnits";
                }

                if (bPartialSendFlag[7])
                {
                    sSelFld += ", PhysicalTypeDisplayName";
                }

                if (bPartialSendFlag[8])
                {
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagType"))
                    {
                        // The TagType sort joins ListTagType, which also has a TagType column, so
                        // the Tags column must be qualified to stay unambiguous.
                        sSelFld += ", Tags.TagType, TagTypeUserEntered";
                    }
                    else
                    {
                        sSelFld += ", TagType, TagTypeUserEntered";
                    }
                }

                if (bPartialSendFlag[9])
                {
                    sSelFld += ", OutputToIMD, OutPutToIMDUserEntered";
                }

                if (bPartialSendFlag[10])
                {
                    sSelFld += ", ValueDataType, ValueDataTypeUserEntered";
                }

                if (bPartialSendFlag[11])
                {
                    sSelFld += ", DcsImsUnits, DcsImsUnitsUserEntered";
                }

                string sFromOrderBy;
                sFromOrderBy = string.Empty;
                // Maps the sort index to FROM and ORDER BY text. The unit sorts use inner joins,
                // so tags without matching Units and UnitsTypes rows are left out.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY TID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY TagName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UnitType"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY PhysicalTypeDisplayName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits"))
                {
                    sFromOrderBy = " FROM Tags INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.SourceUnits = Units.UID  AND Tags.UnitType = Units.TypeID ORDER BY Units.Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "DisplayUnits"))
                {
                    sFromOrderBy = " FROM Tags INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.DisplayUnits = Units.UID  AND Tags.UnitType = Units.TypeID ORDER BY Units.Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagType"))
                {
                    sFromOrderBy = " FROM Tags INNER JOIN ListTagType ON Tags.TagType = ListTagType.ID ORDER BY ListTagType.TagType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "OutPutToIMD"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY OutputToIMD";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "ValueDataType"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY ValueDataType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "DcsImsUnits"))
                {
                    sFromOrderBy = " FROM Tags ORDER BY DcsImsUnits";
                }
                else
                {
                    // An unrecognised sort index returns UnknownSortingOrder before any query
                    // runs.
                    sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto Routine_Error;
                }

                sSelFld += sFromOrderBy;

                // Captured before the query, and written below into arrTimeStamp for each flagged
                // column.
                double dRsTimeStamp1 = DateTime.Now.ToOADate();

                lock (m_cnCfgDBSQLLockObject)
                {
                    // The lock serialises use of the shared configuration connection with the
                    // other methods here.
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSelFld, out rsTags);
                }
                if (sRet.Length > 0)
                {
                    goto Routine_Error;
                }

                //previous values in arrTimeStamp may be updated
                for (int i = 0; i < 12; i++)
                {
                    // Columns that were not sent keep their earlier client timestamps.
                    if (bPartialSendFlag[i])
                    {
                        arrTimeStamp[i] = dRsTimeStamp1;
                    }
                }

            }
            catch (System.Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        Routine_Error:
            if (sRet.Length > 0)
            {
                // On failure both tables are disposed and set to null; on success the caller owns
                // rsTags and rsUnits.
                if (rsUnits != null)
                {
                    rsUnits.Clear();
                    rsUnits.Dispose();
                    rsUnits = null;
                }

                if (rsTags != null)
                {
                    rsTags.Clear();
                    rsTags.Dispose();
                    rsTags = null;
                }
            }

            if (sRet.Length > 0)
            {
                sRet += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b. A null value is returned as null.
        /// </summary>
        private static string EscapeSqlLiteral(string sValue)
        {
            if (sValue == null)
            {
                return sValue;
            }
            return sValue.Replace("'", "''");
        }

    }
}
