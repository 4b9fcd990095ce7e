/*
 * Static queries for a client configuration service read the shared configuration database
 * (models, setup, tags, units) and per-model variable-list databases. They return results as
 * DataTables, out strings or delimited text. Every method except GetMessageLevel and GetSetupVal
 * returns an empty string on success and an error message otherwise, with "Routine=" plus the
 * class and method name appended; early exits jump to a Done label so cleanup still runs.
 * Configuration database calls go through GetCfgDBCn under m_cnCfgDBSQLLockObject, while
 * variable-list calls open their own connection, close it in Done, and unlock the database when
 * the connect reported it in use by another thread. Timestamp arguments let callers skip
 * refetching tag and unit data whose stored timestamp is not newer than theirs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using AOLUtils;
using AOLLocalization.Properties;
namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region General APIs
        /// <summary>
        /// Renames model run inputs and snapshots to the current ModelName, but only when the
        /// Models table holds exactly one row and that row's MID equals iMID. For example, with two
        /// models configured the row-count check exits at once and nothing is renamed.
        /// </summary>
        public static string UpdateModelNameForModelRunInputsAndSnapshotsIfOnlyOneModel(string sPw, int iMID)
        {
            // Empty means success; a failure holds a message that Done extends with the routine
            // name.
            string functionReturnValue = "";
            System.Data.DataTable rs = null;
            try
            {
                // Ordinal, case-sensitive comparison with the server password; a mismatch returns
                // the localized invalid-password text and skips all database access.
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    functionReturnValue = Resources.InvalidPassword;
                    goto Done;
                }
                string kSQLStmt = "SELECT ModelName, MID FROM Models";
                // The configuration connection from GetCfgDBCn is shared, so the read is
                // serialized with every other locked use of it in this class.
                lock (m_cnCfgDBSQLLockObject)
                {
                    functionReturnValue = SQLDBUtils.GetCliRS(GetCfgDBCn(), kSQLStmt, out rs);
                }
                if (functionReturnValue != "")
                    goto Done;
                // Zero models or several models both fall through to Done with an empty string,
                // the same result as a successful rename.
                if (rs.Rows.Count != 1)
                    goto Done;
                System.Data.DataRow r = rs.Rows[0];
                // The unboxing cast needs MID stored as a 32-bit integer; any other type throws
                // InvalidCastException, which the catch reports as error text.
                if (iMID != ((int)r["MID"]))
                    goto Done;
                string sNewModelName = r["ModelName"].ToString();
                functionReturnValue = FileFolderUtils.UpdateModelNameForModelRunInputsAndSnapshots(iMID, "", sNewModelName, true);
                if (functionReturnValue != "")
                    goto Done;
            }
            catch (Exception ex)
            {
                // Exceptions become message plus stack trace, so they reach the caller as ordinary
                // error text instead of propagating.
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            if (functionReturnValue != "")
            {
                // Appending the reflected class and method name tells the caller which routine
                // produced the failure.
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Lists '.x' files for a model in its work directory, choosing how by model status and
        /// type. Online .NET, non-.NET and custom models list every file ending in ".x"; models
        /// that aren't online and are HYSYS or custom HYSYS look only for "_&lt;subflowsheet&gt;"
        /// plus the x extension. Every other combination returns success with sXFiles empty.
        /// </summary>
        public static string GetXFilesInOnDir(int iMID, out string sXFiles)
        {
            string functionReturnValue = "";
            sXFiles = "";
            try
            {
                string sWorkDir, sModelPath, sModelName, sODPNameFilter, sObjectList;
                short iModelStatus;
                bool bIsModelEditable;
                // Only status, path, work directory and object list from the model attributes are
                // used below.
                functionReturnValue = GetModelAttrsByMID(iMID, out iModelStatus, out bIsModelEditable, out sModelPath, out sModelName, out sWorkDir, out sODPNameFilter, out sObjectList);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // The model type is derived from the model path rather than read from a stored
                // field.
                ModelTypeEnum kModelType = (ModelTypeEnum)TypeUtils.GetModelType(sModelPath);
                if (iModelStatus == (short)ModelStatusEnum.MST_ONLINE)
                {
                    if (kModelType == ModelTypeEnum.MT_DOTNET
                            || kModelType == ModelTypeEnum.MT_NONDOTNET
                        || kModelType == ModelTypeEnum.MT_CUSTOM
                            )
                    {// If the worker thread is in "Run" state, it will nullify the '.x' file names after
                        // completion of an iteration. After the "Start_Iteration_Calc" statement in the
                        // worker thread, '.x' file names are added back (or put back) for another iteration.
                        functionReturnValue = FileFolderUtils.GetFileList(sWorkDir, ".x", out sXFiles);
                        if (functionReturnValue.Length > 0)
                            goto Done;
                    }
                }
                else
                {// handle "_hierarchy.x" for HYSYS models (Mid-Tier only)
                    if (kModelType == ModelTypeEnum.MT_HYSYS
                        || kModelType == ModelTypeEnum.MT_CUSTOMHYSYS
                        )
                    {
                        List<string> subflowList = new List<string>();
                        // The stored object list keeps semicolons in an encoded form; replacing
                        // SemicolonReplacement restores them before the top-level subflowsheet
                        // names are parsed.
                        functionReturnValue = HYSYSModelUtils.ObjectListToTopHEOSubflowsheetList(sObjectList.Replace(AOLConstants.SemicolonReplacement, AOLConstants.StringSemicolon), ref subflowList);
                        if (functionReturnValue != "")
                            goto Done;
                        // No subflowsheets means nothing to look for, so the method returns
                        // success with sXFiles still empty.
                        if (subflowList.Count == 0)
                            goto Done;
                        List<string> kHYSYSMdlSuffixList = new List<string>();
                        // For example, subflowsheets "A" and "B" produce suffixes "_A" and "_B",
                        // each followed by AOLConstants.xFileExtension.
                        foreach (string s in subflowList)
                        {
                            kHYSYSMdlSuffixList.Add("_" + s + AOLConstants.xFileExtension);
                        }
                        functionReturnValue = FileFolderUtils.GetFileListFromSuffixList(sWorkDir, kHYSYSMdlSuffixList, out sXFiles);
                        if (functionReturnValue.Length > 0)
                            goto Done;
                    }
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Reads Units, Value and XID for one VarList row, selected by ID, from the variable-list
        /// database of model iMID. A DBNull Units or Value leaves that out string empty; on failure
        /// iXID stays -1.
        /// </summary>
        public static string GetVarPropsFromVarList(int iMID, int iID, out string sUnits, out string sValue, out int iXID)
        {
            string functionReturnValue = "";
            System.Data.SqlClient.SqlConnection cn = null;
            System.Data.DataTable rs = null;
            bool isUsedByAnotherThread = false;
            string varDBNameWithExtension = "";
            sUnits = "";
            sValue = "";
            iXID = -1;
            try
            {
                // Resolves which variable-list database belongs to the model before any connection
                // is opened.
                functionReturnValue = GetVarListDBNameByMID(iMID, out varDBNameWithExtension);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // isUsedByAnotherThread is kept so Done can call UnlockVarListDB with the same
                // database name.
                functionReturnValue = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, varDBNameWithExtension, out isUsedByAnotherThread, out cn);
                if (functionReturnValue != "")
                    goto Done;
                // iID is an int, so concatenating it yields a plain numeric literal in the
                // statement.
                string kSQLStmt = "SELECT * FROM VarList WHERE ID = " + iID.ToString();
                functionReturnValue = SQLDBUtils.GetCliRS(cn, kSQLStmt, out rs);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // If no row has this ID, Rows[0] throws and the catch turns that into the returned
                // error text.
                System.Data.DataRow r = rs.Rows[0];
                if (r["Units"] != System.DBNull.Value)
                {
                    sUnits = r["Units"].ToString();
                }
                if (r["Value"] != System.DBNull.Value)
                {
                    sValue = r["Value"].ToString();
                }
                // XID is cast directly; a DBNull there makes the cast throw and the catch reports
                // it.
                iXID = (int)r["XID"];
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            // The connection is closed on every exit path, and only afterwards is the database
            // unlocked.
            SQLDBUtils.CloseDBConnection(ref cn, true);
            if (isUsedByAnotherThread && string.IsNullOrEmpty(varDBNameWithExtension) == false)
            {
                VarListDBUtils.UnlockVarListDB(varDBNameWithExtension);
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Returns the MessageLevel column of the Setup table, defaulting to mlTerse when it is
        /// DBNull. Unlike the string-returning routines, any failure is thrown as an Exception
        /// whose message carries the routine name and the last errItem checkpoint.
        /// </summary>
        public static short GetMessageLevel()
        {
            string functionReturnValue = "";
            short iMessageLevel = (short)MessageLevelEnum.mlTerse;
            string kSQLStmt;
            object vTemp = System.DBNull.Value;
            // errItem is a progress marker set before each step; its last value is added as "EI="
            // to the thrown message to show how far execution got.
            int errItem = 0;
            try
            {
                errItem = 10;
                kSQLStmt = "SELECT MessageLevel FROM Setup";
                errItem = 20;
                lock (m_cnCfgDBSQLLockObject)
                {
                    errItem = 20;
                    functionReturnValue = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), kSQLStmt, out vTemp);
                    errItem = 30;
                }
                if (functionReturnValue.Length > 0)
                    goto Done;
                errItem = 40;
                if (vTemp != System.DBNull.Value)
                {
                    errItem = 50;
                    // Unboxing to short needs the value to come back as a 16-bit integer; any
                    // other boxed type throws and is reported with errItem 50.
                    iMessageLevel = (short)vTemp;
                    errItem = 60;
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString()
                    + "  EI=" + errItem.ToString();
                // Because of this throw, callers of GetMessageLevel need their own try block
                // rather than checking a returned string.
                throw new Exception(functionReturnValue);
            }
            return iMessageLevel;
        }


        /// <summary>
        /// Builds the full path of the model's variable-list database file by combining the work
        /// directory from the model attributes with the file name that
        /// FileFolderUtils.GetVarListDBName derives from model type, status and path.
        /// </summary>
        public static string GetVarDBPathNameByMID(int iMID, out string sVarDBDataFilePathName)
        {
            string functionReturnValue = "";
            short iModelStatus;
            string sModelPathOrID;
            string sWorkDir;
            sVarDBDataFilePathName = "";
            try
            {
                string varDBFileName, sDBWorkDir, sModelName;
                bool bIsModelEditable;
                string sMsgTemp, sObjectListTemp;
                functionReturnValue = GetModelAttrsByMID(iMID, out iModelStatus, out bIsModelEditable, out sModelPathOrID, out sModelName, out sWorkDir, out sMsgTemp, out sObjectListTemp);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // An empty model path is reported as the model-not-found message instead of
                // deriving a file name from it.
                if (sModelPathOrID.Length == 0)
                {
                    functionReturnValue = Resources.ModelNotFoundForGivenModelID;
                    goto Done;
                }
                // The work directory and model name this call returns through its out parameters
                // are not used further.
                functionReturnValue = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(sModelPathOrID), iModelStatus, sModelPathOrID, out sDBWorkDir, out varDBFileName, out sModelName);
                sVarDBDataFilePathName = Path.Combine(sWorkDir, varDBFileName);
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }
        /// <summary>
        /// Reads the Setup column named by sFieldName and returns its value, or DBNull.Value when
        /// the result is null or DBNull. The field name is placed into the statement as given, so
        /// it must be a valid column name.
        /// </summary>
        public static object GetSetupVal(string sFieldName)
        {
            string functionReturnValue = "";
            object vTemp = System.DBNull.Value;
            try
            {
                string kSQLStmt = "SELECT " + sFieldName + " FROM Setup";
                lock (m_cnCfgDBSQLLockObject)
                {
                    functionReturnValue = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), kSQLStmt, out vTemp);
                }
                // Turning null into DBNull.Value gives callers a single value to test for "no
                // data".
                if (vTemp == System.DBNull.Value || vTemp == null)
                {
                    vTemp = System.DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            // Only the value is returned; no error text reaches the caller.
            return vTemp;
        }
        #endregion

        #region File/Folder UI
        /// <summary>
        /// Lists the contents of a model's offline folder, taking the folder path from the Models
        /// row for iMID and returning names and types as the strings
        /// FileFolderUtils.GetFolderContents produces.
        /// </summary>
        public static string GetOfflineContent(int iMID, out string sNames, out string sTypes)
        {
            string functionReturnValue = "";
            object vTemp = System.DBNull.Value;
            bool bFetchSubContents = false;
            sNames = "";
            sTypes = "";
            try
            {
                lock (m_cnCfgDBSQLLockObject)
                {
                    functionReturnValue = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), "SELECT ModelPath, ModelPathUserEntered FROM Models WHERE MID = " + iMID.ToString(), out vTemp);
                }
                if (functionReturnValue.Length > 0)
                    goto Done;
                // A null or DBNull path returns the localized message that no offline path is
                // specified for the model.
                if (vTemp == System.DBNull.Value || vTemp == null)
                {
                    functionReturnValue = Resources.OfflinePathIsNotSpecifiedForTheModel;
                    goto Done;
                }
                functionReturnValue = FileFolderUtils.GetFolderContents(vTemp.ToString(), out sNames, out sTypes, bFetchSubContents);
                if (functionReturnValue.Length > 0)
                    goto Done;
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }
        #endregion

        #region General APIs (tag/model attributes)
        /// <summary>
        /// Refetches Tags only when a stored change timestamp is newer than the caller's copy in
        /// arrTimeStamp. Five slots are compared: tag added, tag deleted, tag name, description and
        /// tag type. The columns selected depend on which are stale, and the stale slots are set to
        /// the time the query started.
        /// </summary>
        public static string GetTagList(string sPw, out DataTable rsTags, ref double[] arrTimeStamp)
        {
            string functionReturnValue = "";
            rsTags = null;
            try
            {
                string kSQLStmt;
                // bTemps follows the arrTimeStamp index order: 0 added, 1 deleted, 2 name, 3
                // description, 4 type, so arrTimeStamp must hold at least five entries.
                bool[] bTemps = new bool[5];
                if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added"))) bTemps[0] = true;
                if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"))) bTemps[1] = true;
                // A newly added tag needs every column, so name, description and type are all
                // marked stale without checking their own timestamps.
                if (bTemps[0])
                {
                    bTemps[2] = true;
                    bTemps[3] = true;
                    bTemps[4] = true;
                }
                else
                {
                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"))) bTemps[2] = true;
                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description"))) bTemps[3] = true;
                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))) bTemps[4] = true;
                }
                // bProceed stays true only when nothing is stale; the method then returns success
                // with rsTags null, and the caller keeps its cached data.
                bool bProceed = true;
                for(int i = 0; i < bTemps.Length; i++)
                {
                    if(bTemps[i] == true)
                    {
                        bProceed = false;
                        break;
                    }
                }
                if (bProceed)
                    goto Done;
                // TID is always selected, so a stale deletion timestamp alone yields just the TID
                // column.
                kSQLStmt = "SELECT TID";
                if (bTemps[2] == true) kSQLStmt += ", TagName, TagNameUserEntered";
                if (bTemps[3] == true) kSQLStmt += ", Description, DescriptionUserEntered";
                if (bTemps[4] == true) kSQLStmt += ", TagType, TagTypeUserEntered";
                // Example: only the description slot stale gives "SELECT TID, Description,
                // DescriptionUserEntered FROM Tags ORDER BY TagName".
                kSQLStmt += " FROM Tags ORDER BY TagName";
                // The time is taken before the query runs, so a change stamped after this moment
                // still compares as newer on the next call.
                double dTempTime = DateTime.Now.ToOADate();
                lock (m_cnCfgDBSQLLockObject)
                {
                    functionReturnValue = SQLDBUtils.GetCliRS(GetCfgDBCn(), kSQLStmt, out rsTags);
                }
                if (functionReturnValue.Length > 0)
                    goto Done;
                // Only stale slots receive the new time; the others keep their previous values.
                for (int i = 0; i < bTemps.Length; i++)
                {
                    if (bTemps[i] == true)
                        arrTimeStamp[i] = dTempTime;
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Reloads the project's custom units when the client-side units timestamp is older than
        /// the stored one, then records the new time on the client side. When GetCustomUnits
        /// returns no table, nothing changes.
        /// </summary>
        public static string RefreshUnitsInProjInfo() 
        {
            string functionReturnValue = "";
            DataTable rsUnits = null;
            try
            {
                short index = AOLSystemHelper.GetCfgTimeStampIndex("Units");
                double dTime = AOLSystemHelper.GetCfgClientTimeStampByIndex(index);
                // dTime is passed by reference; GetCustomUnits replaces it with the fetch time
                // only when it actually ran the query.
                functionReturnValue = GetCustomUnits(m_PwOnServer, out rsUnits, ref dTime);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // A null table means the cached units are current, so the client timestamp is left
                // as it was.
                if (rsUnits == null)
                    goto Done;
                functionReturnValue = AppContentBase.m_TheStaticProjInfo.theUnitsGroup.SetCustomUnits(rsUnits);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // The client timestamp moves forward only after SetCustomUnits succeeded, so a
                // failed load is attempted again on the next call.
                AOLSystemHelper.SetCfgClientTimeStampByIndex(index, dTime);
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Returns the Units rows with Removable = 1 joined to their UnitsTypes, sorted by type
        /// then name, but only when dTime is older than the stored units timestamp; otherwise
        /// rsUnits stays null and dTime is unchanged.
        /// </summary>
        public static string GetCustomUnits(string sPw, out DataTable rsUnits, ref double dTime)
        {
            string functionReturnValue = "";
            rsUnits = null;
            try
            {
                short index = AOLSystemHelper.GetCfgTimeStampIndex("Units");
                if (dTime < AOLSystemHelper.GetCfgTimeStampByIndex(index))
                {
                    string kSQLStmt = "SELECT Units.*, UnitsTypes.* FROM Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID WHERE Units.Removable = 1 ORDER BY UnitsTypes.UnitsType, Units.Name";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = SQLDBUtils.GetCliRS(GetCfgDBCn(), kSQLStmt, out rsUnits);
                    }
                    if (functionReturnValue.Length > 0)
                        goto Done;
                    // After a fetch, both the caller's dTime and the stored units timestamp at
                    // this index are set to the current time.
                    dTime = DateTime.Now.ToOADate();
                    AOLSystemHelper.SetCfgTimeStampByIndex(index, dTime);
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }
        #endregion

        #region Model Variable Information
        /// <summary>
        /// Gathers what a client needs to start browsing one model's variables: hierarchy rows,
        /// distinct spec values, distinct units-type and unit-row pairs for leaf nodes, and the
        /// branch object list as delimited text. All reads share one variable-list connection that
        /// Done closes and, when needed, unlocks.
        /// </summary>
        public static string GetModelVariableInitialInfo(string sProjectName, string sPw, int iMID, ModelTypeEnum iModelType, APlusRunType iAplusRunType, 
            string sClientFolderName,
            out System.Data.DataTable rsSpecTypes, out System.Data.DataTable rsPhysicalTypes, out System.Data.DataTable rsHierarchyBlocks, 
            out string sFileContentObjectNodes)
        {
            string functionReturnValue = "";
            System.Data.SqlClient.SqlConnection cn = null;
            string kSQLStmt;
            bool isUsedByAnotherThread = false;
            string varDBNameWithExtension = "";
            rsSpecTypes = null;
            rsPhysicalTypes = null;
            rsHierarchyBlocks = null;
            sFileContentObjectNodes = "";
            try
            {
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    functionReturnValue = Resources.InvalidPassword;
                    goto Done;
                }
                // The full path from GetVarDBPathNameByMID is what ConnectToVarListDB receives as
                // the database name.
                functionReturnValue = GetVarDBPathNameByMID(iMID, out varDBNameWithExtension);
                if (functionReturnValue != "")
                    goto Done;
                functionReturnValue = VarListDBUtils.ConnectToVarListDB(sProjectName, varDBNameWithExtension, out isUsedByAnotherThread, out cn);
                if (functionReturnValue != "")
                    goto Done;
                // ObjectType 0 is included alongside scalar and array variables; the ORDER BY
                // clause is chosen below by model type.
                kSQLStmt = "SELECT ID, ParentID, NodeText, ObjectType, LongName FROM VarList WHERE ObjectType=0 OR ObjectType=" + ((int)AOLObjectTypeEnum.OT_SCALARVARIABLE).ToString() + " OR ObjectType=" + ((int)AOLObjectTypeEnum.OT_ARRAYVARIABLE).ToString();
              
                // Example: MT_HYSYS with RT_AUTOMATION orders by ID, while the same model with
                // RT_SIMULATOR orders by LongName; types not listed always use ID order.
                switch (iModelType)
                {
                    case ModelTypeEnum.MT_EMSO:
                    case ModelTypeEnum.MT_CUSTOM:
                    case ModelTypeEnum.MT_FOUNDATION1:
                    case ModelTypeEnum.MT_FOUNDATION2:
                    case ModelTypeEnum.MT_CUDLL1:
                    case ModelTypeEnum.MT_CUDLL2:
                        kSQLStmt += " ORDER BY LongName";
                        break;
                    case ModelTypeEnum.MT_ASPENPLUS:
                    case ModelTypeEnum.MT_HYSYS:
                    case ModelTypeEnum.MT_CUSTOMHYSYS:
                        if (iAplusRunType == APlusRunType.RT_SIMULATOR)
                            kSQLStmt += " ORDER BY LongName";
                        else
                            kSQLStmt += " ORDER BY ID";
                        break;
                    default:
                        kSQLStmt += " ORDER BY ID";
                        break;
                }
                functionReturnValue = SQLDBUtils.GetCliRS(cn, kSQLStmt, out rsHierarchyBlocks);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // Negative Spec values are left out of the distinct list.
                kSQLStmt = "SELECT DISTINCT Spec FROM VarList WHERE Spec>=0 ORDER BY Spec";
                functionReturnValue = SQLDBUtils.GetCliRS(cn, kSQLStmt, out rsSpecTypes);
                if (functionReturnValue.Length > 0)
                    goto Done;
                kSQLStmt = "SELECT DISTINCT UnitsType, UnitRow FROM VarList WHERE NodeType = " + ((int)AOLNodeTypeEnum.NT_NODE).ToString() + " ORDER BY UnitsType";
                functionReturnValue = SQLDBUtils.GetCliRS(cn, kSQLStmt, out rsPhysicalTypes);
                if (functionReturnValue.Length > 0)
                    goto Done;
                // Calls the connection-based overload with no prefix, all object types and the "*"
                // filter, so the only limits on the exported branch rows are those the overload
                // applies by model type.
                functionReturnValue = GetObjectListFromModelVariableDB(cn, iModelType, iAplusRunType, sClientFolderName, "", AOLObjectTypeEnum.OT_ALL, "*", out sFileContentObjectNodes);
                if (functionReturnValue.Length > 0)
                    goto Done;
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            SQLDBUtils.CloseDBConnection(ref cn, true);
            if (isUsedByAnotherThread && string.IsNullOrEmpty(varDBNameWithExtension) == false)
            {
                VarListDBUtils.UnlockVarListDB(varDBNameWithExtension);
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }
        /// <summary>
        /// Checks the password, resolves and connects to the model's variable-list database,
        /// delegates to the connection-based overload with the same filters, and releases the
        /// connection in Done.
        /// </summary>
        public static string GetObjectListFromModelVariableDB(string sProjectName, string sPw, int iMID, ModelTypeEnum iModelType, APlusRunType iAplusRunType, 
            string sClientFolderName,
            string sPreFix, AOLObjectTypeEnum iObjectType, string sObjectNameFilter, 
            out string sFileContentObjectNodes)
        {
            string functionReturnValue = "";
            System.Data.SqlClient.SqlConnection cn = null;
            bool isUsedByAnotherThread = false;
            string varDBNameWithExtension = "";
            sFileContentObjectNodes = "";
            try
            {
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    functionReturnValue = Resources.InvalidPassword;
                    goto Done;
                }
                functionReturnValue = GetVarDBPathNameByMID(iMID, out varDBNameWithExtension);
                if (functionReturnValue != "")
                    goto Done;
                functionReturnValue = VarListDBUtils.ConnectToVarListDB(sProjectName, varDBNameWithExtension, out isUsedByAnotherThread, out cn);
                if (functionReturnValue != "")
                    goto Done;
                functionReturnValue = GetObjectListFromModelVariableDB(cn, iModelType, iAplusRunType, sClientFolderName,
                    sPreFix, iObjectType, sObjectNameFilter, out sFileContentObjectNodes);
                if (functionReturnValue.Length > 0)
                    goto Done;
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            SQLDBUtils.CloseDBConnection(ref cn, true);
            if (isUsedByAnotherThread && string.IsNullOrEmpty(varDBNameWithExtension) == false)
            {
                VarListDBUtils.UnlockVarListDB(varDBNameWithExtension);
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Exports VarList branch rows (ID, parent, node text, object type, long name) whose
        /// ParentID is above 0 to a semicolon-delimited text file in the client's work folder and
        /// returns the file's text. A schema file named by kSchemaIni is written beside it first.
        /// The caller owns cn and closes it.
        /// </summary>
        private static string GetObjectListFromModelVariableDB(System.Data.SqlClient.SqlConnection cn, ModelTypeEnum iModelType, APlusRunType iAplusRunType,
            string sClientFolderName,
            string sPreFix, AOLObjectTypeEnum iObjectType, string sObjectNameFilter, 
            out string sFileContentObjectNodes)
        {
            string functionReturnValue = "";
            sFileContentObjectNodes = "";
            try
            {
                string sWorkDir, sFullOutPutFile;
                string kSQLStmt, sAOLDBFilter, afterQuotePreFix;
                string[] s = null;
                // sTaskName is the DB-ready form of the name filter and is used only when the
                // filter isn't "*".
                string sTaskName = StringUtils.ToDBReadyString(sObjectNameFilter);
                sWorkDir = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);
                // Double quotes in the prefix are replaced with
                // AOLConstants.DoubleQuoteReplacement before the prefix goes into the LIKE clause.
                afterQuotePreFix = sPreFix.Replace("\"", AOLConstants.DoubleQuoteReplacement);
                // CheckWorkDir must succeed before any file is written into the client folder.
                functionReturnValue = AppUtils.CheckWorkDir(sWorkDir);
                if (functionReturnValue.Length > 0)
                    goto Done;
                sFullOutPutFile = Path.Combine(sWorkDir, AOLConstants.kVariableINFO);
                // An old output file is removed first, so the later Exists check shows this export
                // produced the file.
                if (System.IO.File.Exists(sFullOutPutFile))
                {
                    System.IO.File.Delete(sFullOutPutFile);
                }
                // The schema lines declare a header row, semicolon delimiter, Unicode text and
                // five typed columns in the same order as the SELECT below.
                s = new string[9];
                s[0] = "[" + AOLConstants.kVariableINFO + "]";
                s[1] = "ColNameHeader = True";
                s[2] = "Format = Delimited(" + AOLConstants.StringSemicolon + ")";
                s[3] = "CharacterSet = Unicode";
                s[4] = "Col1 = " + AOLConstants.CN_ID + " Long";
                s[5] = "Col2 = " + AOLConstants.CN_ParentID + " Long";
                s[6] = "Col3 = " + AOLConstants.CN_NodeText + " Text";
                s[7] = "Col4 = " + AOLConstants.CN_ObjectType + " Long";
                s[8] = "Col5 = " + AOLConstants.CN_LongName + " Text";
                string content = string.Join("\r\n", s);
                functionReturnValue = FileFolderUtils.PutFileContent(Path.Combine(sWorkDir, AOLConstants.kSchemaIni), content);
                // The table is addressed in three-part form using the connection's own database
                // name.
                kSQLStmt = "SELECT [" + AOLConstants.CN_ID + "], [" + AOLConstants.CN_ParentID + "], [" + AOLConstants.CN_NodeText + "], [" + AOLConstants.CN_ObjectType + "], [" + AOLConstants.CN_LongName + "] FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database, AOLConstants.TN_VARLIST);
                kSQLStmt += "WHERE " + AOLConstants.CN_NodeType + " = " + ((int)AOLNodeTypeEnum.NT_BRANCH).ToString() + " AND " + AOLConstants.CN_ParentID + " > 0";
                // For Aspen Plus and HYSYS-type models in automation run type, table objects are
                // kept; every other combination excludes OT_TABLE rows.
                if ((iModelType == ModelTypeEnum.MT_ASPENPLUS
                    || iModelType == ModelTypeEnum.MT_HYSYS
                    || iModelType == ModelTypeEnum.MT_CUSTOMHYSYS
                    ) && iAplusRunType == APlusRunType.RT_AUTOMATION)
                {
                    // do Nothing
                }
                else
                {
                    kSQLStmt += " AND " + AOLConstants.CN_ObjectType + " <> " + ((int)AOLObjectTypeEnum.OT_TABLE).ToString();
                }
                if (afterQuotePreFix.Length > 0)
                {
                    // Single quotes in the prefix become four quotes and the literal is delimited
                    // by two quotes, whereas the count query in GetModelVariableList uses single
                    // escaping.
                    kSQLStmt += " AND [LongName] LIKE ''" + afterQuotePreFix.Replace("'", "''''") + "%''";
                }
                if (iObjectType != AOLObjectTypeEnum.OT_ALL)
                {
                    kSQLStmt += " AND " + AOLConstants.CN_ObjectType + " = " + ((int)iObjectType).ToString();
                }
                // "*", compared case-insensitively, means no name filter; any other value is
                // converted to a DB filter phrase on NodeText.
                if (sObjectNameFilter.Equals("*", StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    sAOLDBFilter = StringUtils.GetFormattedFilter(sTaskName);
                    sAOLDBFilter = StringUtils.FormatedGenericFilterToDBFilter(sAOLDBFilter);
                    kSQLStmt += " AND " + StringUtils.DBStringFilterPhrase("[" + AOLConstants.CN_NodeText + "]", sAOLDBFilter);
                }
                kSQLStmt += " ORDER BY [" + AOLConstants.CN_NodeText + "]";
                functionReturnValue = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, kSQLStmt, sFullOutPutFile, AOLConstants.StringSemicolon, "");
                if (functionReturnValue.Length > 0)
                    goto Done;
                if (System.IO.File.Exists(sFullOutPutFile) == false)
                {
                    functionReturnValue = Resources.FailedToDumpVariableInfoToTextFile;
                    goto Done;
                }
                // When the file can't be read back, the out text is reset to empty and an error
                // naming the file is returned; this routine leaves the output file in place.
                if (FileFolderUtils.GetFileContent(sFullOutPutFile, out sFileContentObjectNodes) == false)
                {
                    functionReturnValue = string.Format(Resources.FailedToRetrieveContentFromFile, sFullOutPutFile);
                    sFileContentObjectNodes = "";
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Exports leaf VarList nodes of a model that match a long-name filter, prefix, spec and
        /// unit row, and returns them as delimited text in sFileContent. Matching rows are counted
        /// first and more than 20000 ends with an error before any file is written; the output file
        /// is deleted again in Done.
        /// </summary>
        public static string GetModelVariableList(string sProjectName, string sPw, int iMID, string sPrefix, 
            string sVNameFilter, AOLSpecEnum iSpecType, int iUnitRow, 
            string sClientFolderName,
            out string sFileContent)
        {
            string functionReturnValue = "";
            System.Data.SqlClient.SqlConnection cn = null;
            bool isUsedByAnotherThread = false;
            string varDBNameWithExtension = "";
            string sWorkDir, sFullOutPutFile = "";
            string kSQLStmt;
            string[] s = null;
            bool bFilterUsed;
            int iRecordCount;
            string afterQuoteVarList, sAOLDBFilter;
            sFileContent = "";
            try
            {
                if (sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture) == false)
                {
                    functionReturnValue = Resources.InvalidPassword;
                    goto Done;
                }
                // Double quotes in the prefix are replaced before it reaches any LIKE clause.
                afterQuoteVarList = sPrefix.Replace("\"", AOLConstants.DoubleQuoteReplacement);
                functionReturnValue = GetVarDBPathNameByMID(iMID, out varDBNameWithExtension);
                if (functionReturnValue != "")
                    goto Done;
                functionReturnValue = VarListDBUtils.ConnectToVarListDB(sProjectName, varDBNameWithExtension, out isUsedByAnotherThread, out cn);
                if (functionReturnValue != "")
                    goto Done;
                sVNameFilter = sVNameFilter.Replace("\"", AOLConstants.DoubleQuoteReplacement);
                // An empty filter or "*" means the export query gets no LongName filter clause.
                bFilterUsed = (sVNameFilter.Length > 0 && sVNameFilter.Equals("*", StringComparison.InvariantCultureIgnoreCase) == false);
                sAOLDBFilter = StringUtils.FormatedGenericFilterToDBFilter(sVNameFilter);
                kSQLStmt = "";
                // The count query restricts to leaf nodes with the converted name filter, then
                // adds the prefix, spec and unit-row clauses below.
                kSQLStmt = "SELECT COUNT(*) As MyCount FROM VarList WHERE NodeType = " + ((int)AOLNodeTypeEnum.NT_NODE).ToString() + " AND LongName LIKE '" + sAOLDBFilter + "'";
                if (afterQuoteVarList.Length > 0)
                {
                    kSQLStmt += " AND [LongName] LIKE '" + afterQuoteVarList.Replace("'", "''") + "%'";
                }
                if (iSpecType != AOLSpecEnum.AOL_SPEC_ALL)
                {
                    kSQLStmt += " AND Spec = " + ((int)iSpecType).ToString();
                }
                // 9999 means any unit row and adds no UnitRow clause; the same value is tested
                // again for the export query.
                if (iUnitRow != 9999)
                {
                    kSQLStmt += " AND UnitRow = " + iUnitRow.ToString();
                }
                functionReturnValue = SQLDBUtils.CountRs(cn, kSQLStmt, out iRecordCount);
                if (functionReturnValue.Length > 0)
                {
                    functionReturnValue = Resources.FailedToCountTheNumberOfReturningRecords + "\r\n" + functionReturnValue;
                    goto Done;
                }
                // Example: 25000 matching nodes returns the formatted limit message containing
                // "25000" and skips the export; exactly 20000 still proceeds.
                if (iRecordCount > 20000)
                {
                    functionReturnValue = string.Format(Resources.NumberOfVariablesExceedsTheLimitOf20000PleaseUseFiltersToReduceIt, iRecordCount.ToString());
                    goto Done;
                }
                sWorkDir = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);
                functionReturnValue = AppUtils.CheckWorkDir(sWorkDir);
                if (functionReturnValue.Length > 0)
                    goto Done;
                sFullOutPutFile = System.IO.Path.Combine(sWorkDir, AOLConstants.kVariableINFO);
                if (System.IO.File.Exists(sFullOutPutFile))
                {
                    System.IO.File.Delete(sFullOutPutFile);
                }
                // Eleven typed columns follow the header, delimiter and Unicode lines, matched
                // one-to-one with the SELECT list below.
                s = new string[15];
                s[0] = "[" + AOLConstants.kVariableINFO + "]";
                s[1] = "ColNameHeader = True";
                s[2] = "Format = Delimited(" + AOLConstants.StringSemicolon + ")";
                s[3] = "CharacterSet = Unicode";
                s[4] = "Col1 = " + AOLConstants.CN_ID + " Long";
                s[5] = "Col2 = " + AOLConstants.CN_ParentID + " Long";
                s[6] = "Col3 = " + AOLConstants.CN_NodeText + " Text";
                s[7] = "Col4 = " + AOLConstants.CN_Units + " Text";
                s[8] = "Col5 = " + AOLConstants.CN_UnitsType + " Text";
                s[9] = "Col6 = " + AOLConstants.CN_UnitRow + " Long";
                s[10] = "Col7 = " + AOLConstants.CN_UnitCol + " Long";
                s[11] = "Col8 = " + AOLConstants.CN_XID + " Long";
                s[12] = "Col9 = " + AOLConstants.CN_Spec + " Integer";
                s[13] = "Col10 = " + AOLConstants.CN_LongName + " Text";
                s[14] = "Col11 = " + AOLConstants.CN_Description + " Text";
                string content = string.Join("\r\n", s);
                // A failure writing the schema file stops the export here.
                functionReturnValue = FileFolderUtils.PutFileContent(Path.Combine(sWorkDir, AOLConstants.kSchemaIni), content);
                if (functionReturnValue.Length > 0)
                    goto Done;
                kSQLStmt = "SELECT [" + AOLConstants.CN_ID + "], [" + AOLConstants.CN_ParentID + "], [" + AOLConstants.CN_NodeText + "], [" + AOLConstants.CN_Units + "], [" + AOLConstants.CN_UnitsType + "], [" + AOLConstants.CN_UnitRow + "], [" + AOLConstants.CN_UnitCol + "], [" + AOLConstants.CN_XID + "], [" + AOLConstants.CN_Spec + "], [" + AOLConstants.CN_LongName + "], [" + AOLConstants.CN_Description + "] FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database, AOLConstants.TN_VARLIST);
                kSQLStmt += " WHERE [" + AOLConstants.CN_NodeType + "] = " + ((int)AOLNodeTypeEnum.NT_NODE).ToString();
                if (bFilterUsed)
                {
                    kSQLStmt += " AND " + StringUtils.DBStringFilterPhrase("[" + AOLConstants.CN_LongName + "]", sAOLDBFilter);
                }
                if (afterQuoteVarList.Length > 0)
                {
                    // The prefix uses the four-quote escaping with a two-quote delimiter, while
                    // the count query above used single escaping.
                    kSQLStmt += " AND [" + AOLConstants.CN_LongName + "] LIKE ''" + afterQuoteVarList.Replace("'", "''''") + "%''";
                }
                if (iSpecType != AOLSpecEnum.AOL_SPEC_ALL)
                {
                    kSQLStmt += " AND " + AOLConstants.CN_Spec + " = " + ((int)iSpecType).ToString();
                }
                if (iUnitRow != 9999)
                {
                    kSQLStmt += " AND " + AOLConstants.CN_UnitRow + " = " + iUnitRow.ToString();
                }
                kSQLStmt += " ORDER BY [" + AOLConstants.CN_LongName + "]";
                functionReturnValue = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, kSQLStmt, sFullOutPutFile, AOLConstants.StringSemicolon, "");
                if (functionReturnValue.Length > 0)
                    goto Done;
                if (System.IO.File.Exists(sFullOutPutFile) == false)
                {
                    functionReturnValue = Resources.FailedToDumpVariableInfoToTextFile;
                    goto Done;
                }
                if (FileFolderUtils.GetFileContent(sFullOutPutFile, out sFileContent) == false)
                {
                    functionReturnValue = string.Format(Resources.FailedToRetrieveContentFromFile, sFullOutPutFile);
                    sFileContent = "";
                }
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            SQLDBUtils.CloseDBConnection(ref cn, true);
            if (isUsedByAnotherThread && string.IsNullOrEmpty(varDBNameWithExtension) == false)
            {
                VarListDBUtils.UnlockVarListDB(varDBNameWithExtension);
            }
            // The output file is removed on every exit, success included, since its text has
            // already been copied to sFileContent; the schema file stays.
            if (sFullOutPutFile.Length > 0 && File.Exists(sFullOutPutFile))
            {
                File.Delete(sFullOutPutFile);
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }
        #endregion
    }
}
