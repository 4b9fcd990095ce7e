/*
 * Reloads the project-info record groups through the configuration service, clears section switch
 * tags that point at missing tags, appends text to files and reads one model variable's data. The
 * Complete...Update wrappers and GetWholeTable delegate to the Load of a group held in the shared
 * TheProjInfo, so their result is that load's error text. GetAXVarData reads model attributes from
 * the configuration database under a lock, then queries the model's variable list database, and
 * closes that connection on every path.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AOLUtils;

namespace AOLConfigDLL
{
    // The members of ConfigDLLAppContent that keep the project info (TheProjInfo) up to date through the configuration
    // service, and the few bare helpers the partial files call.
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        public static string CompleteTagUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theTagGroup.Load(xConfigObj, sPw);
        public static string CompleteSetupUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theSetupGroup.Load(xConfigObj, sPw);
        public static string CompleteVariableUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theVarGroup.Load(xConfigObj, sPw);
        public static string CompleteDCRunUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theDCRunsGroup.Load(xConfigObj, sPw);
        public static string CompleteRunSequenceUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theRunSequencesGroup.Load(xConfigObj, sPw);
        public static string CompleteResultSetUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theResultSetsGroup.Load(xConfigObj, sPw);
        public static string CompletePatternMatchUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.thePatternMatchsGroup.Load(xConfigObj, sPw);
        public static string CompleteBadDataSliceUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theBadDataSlicesGroup.Load(xConfigObj, sPw);
        public static string CompleteBadDataSliceTagUpdate(IAOLConfig xConfigObj, string sPw) => TheProjInfo.theBadDataSliceTagsGroup.Load(xConfigObj, sPw);

        // reload the project-info group of table sTableName
        public string GetWholeTable(IAOLConfig xConfigObj, string sTableName)
        {
            AOLRecordGroup xGroup = TheProjInfo.GetGroup(sTableName);
            // A table name with no group gives a NotFound text plus the routine line instead of a
            // load.
            return xGroup == null ? string.Format(AOLLocalization.Properties.Resources.NotFound, sTableName) + "\r\nRoutine=ConfigDLLAppContent.GetWholeTable"
                : xGroup.Load(xConfigObj, Pw);
        }

        // a section whose switch tag is no longer a tag gets none
        public string CleanDanglingTagReferenceInSections(IAOLConfig xConfigObj, TagGroup theTagGroup, SectionsGroup theSectionsGroup, out bool bSectionChanged)
        {
            // Tag keys are TID strings, so a section with ID 5 and SwitchTag 42 and no "42" key
            // yields UPDATE Sections SET SwitchTag = 0 WHERE ID = 5; zero or negative switch tags
            // are left alone.
            string[] arrCommands = theSectionsGroup.dicSections.Values
                .Where(x => x.SwitchTag.GetIntValue() > 0 && !theTagGroup.dicTag.ContainsKey(x.SwitchTag.GetIntValue().ToString()))
                .Select(x => "UPDATE Sections SET SwitchTag = 0 WHERE ID = " + x.ID).ToArray();
            // Only the database changes here; dicSections keeps the old switch tags, and
            // bSectionChanged tells the caller that they differ.
            bSectionChanged = arrCommands.Length > 0;
            string sRet = bSectionChanged ? xConfigObj.ExecuteCommands(Pw, arrCommands) : "";
            if (sRet != "") sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod();
            return sRet;
        }

        // the system work directory, made if missing
        public static string GetAOLSysWorkDir(out string sAOLSysWorkDir)
        {
            sAOLSysWorkDir = AOLSysWorkDir;
            return AppUtils.CheckWorkDir(sAOLSysWorkDir);
        }

        // adds sContent at the end of the file: the report routines write their lines one by one
        public static string PutFileContent(string sFilePathName, string sContent)
        {
            try
            {
                // AppendAllText creates a missing file and adds no line break, so callers include
                // their own.
                File.AppendAllText(sFilePathName, sContent);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod();
            }
        }

        // The data of one variable (lVID = its XID in the model's variable list) as GetXVarData gives a row:
        // XID, LongName, Units, Spec, BoundType, Value, UpperBound, LowerBound, StepBound, tab-separated, from the variable
        // list or from the first required X table.
        public static string GetAXVarData(string sPw, int lMID, int lVID, string sFoldersIn, ref bool[] arrXFileRequired, ref bool[] arrXFileExists, ref string sMisc, ref string sRes)
        {
            string sRetMsg = "", sVersions = "";
            // arrMisc holds six fields for sMisc: two from GetXFileInfo, then iStepIndex,
            // iFeedIndex, iClnType and the matched row count.
            string[] arrMisc = new string[6];
            SqlConnection CliCn = null;
            bool bCreatedCli = false;
            try
            {
                sMisc = "";
                sRes = "";
                string sModelDir, sModelFile, sExeDir, sOffSizeDir, sModelVersion;
                short iJobType, iStepType, iStepIndex, iFeedIndex, iClnType;
                bool bICstitch;
                // The configuration database connection from GetCfgDBCn is shared, so its use is
                // serialized on m_cnCfgDBSQLLockObject.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRetMsg = SQLDBUtils.GetModelAttrsByMIDExEx(GetCfgDBCn(), lMID, sFoldersIn, out sModelDir, out sModelFile, out sExeDir, out sOffSizeDir, out iJobType,
                        out bICstitch, out iStepType, out sModelVersion, out iStepIndex, out iFeedIndex, out iClnType, out sVersions);
                }
                if (sRetMsg != "") goto LReturn;
                // GetXFileInfo fills the first two misc fields and can update arrXFileExists
                // through the ref.
                sRetMsg = GetXFileInfo(sModelDir, sExeDir, sOffSizeDir, iJobType, bICstitch, "", iStepType, iStepIndex, iFeedIndex, iClnType, sVersions,
                    out arrMisc[0], out arrMisc[1], ref arrXFileExists);
                if (sRetMsg != "") goto LReturn;
                arrMisc[2] = Convert.ToString(iStepIndex);
                arrMisc[3] = Convert.ToString(iFeedIndex);
                arrMisc[4] = Convert.ToString(iClnType);
                // Without the variable list database there is nothing to query, so the call ends
                // with a localized message.
                if (!arrXFileExists[0])
                {
                    sRetMsg = AOLLocalization.Properties.Resources.ModelVariableDatabaseDoesNotExistPerformingOfflineToOnlineWillCreateIt;
                    goto LReturn;
                }
                sRetMsg = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sVersions, out bCreatedCli, out CliCn);
                if (sRetMsg != "") goto LReturn;

                // The first true entry of arrXFileRequired picks the table: none, or only the
                // first entry, gives VarList itself, while {false, false, true} gives iJob 3 and
                // the table from XTableName(3), joined to VarList for LongName and Units.
                int iJob = Array.IndexOf(arrXFileRequired, true) + 1;
                string sT = iJob <= 1 ? "VarList" : FileFolderUtils.XTableName(iJob);
                string sSQL = "SELECT VarList.XID, LongName, Units, " + sT + ".Spec, " + sT + ".BoundType, " + sT + ".Value, " + sT + ".UpperBound, " + sT + ".LowerBound, "
                    + sT + ".StepBound FROM " + (iJob <= 1 ? "VarList" : sT + " INNER JOIN VarList ON " + sT + ".XID = VarList.XID") + " WHERE VarList.XID = " + lVID;
                sRetMsg = SQLDBUtils.GetCliRS(CliCn, sSQL, out DataTable rs);
                if (sRetMsg != "") goto LReturn;
                // No matching XID is not an error: arrMisc[5] becomes "0" and sRes stays empty.
                arrMisc[5] = rs.Rows.Count.ToString();
                if (rs.Rows.Count == 0) goto LReturn;
                DataRow rr = rs.Rows[0];
                // Numbers are read with the invariant culture and printed in
                // StringUtils.DigitalFormat, and a database null becomes an empty field.
                string F(string sCol) => Convert.IsDBNull(rr[sCol]) ? "" : Convert.ToDouble(rr[sCol], CultureInfo.InvariantCulture).ToString(StringUtils.DigitalFormat);
                // Spec and BoundType codes become text through SpecTypeString and BoundTypeString,
                // with a null again giving an empty field.
                sRes = string.Join("\t", rr["XID"].ToString(), rr["LongName"].ToString(), Convert.ToString(rr["Units"]),
                    Convert.IsDBNull(rr["Spec"]) ? "" : SpecTypeString(Convert.ToInt16(rr["Spec"])),
                    Convert.IsDBNull(rr["BoundType"]) ? "" : BoundTypeString(Convert.ToInt16(rr["BoundType"])),
                    F("Value"), F("UpperBound"), F("LowerBound"), F("StepBound"));
            }
            catch (Exception ex)
            {
                sRetMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
        LReturn:
            sMisc = string.Join(AOLConstants.StringVerticalBar, arrMisc);
            // The connection is closed even when it was never opened; the database is unlocked
            // only when this call created the connection and a version string is known.
            SQLDBUtils.CloseDBConnection(ref CliCn, true);
            if (bCreatedCli && !string.IsNullOrEmpty(sVersions))
                VarListDBUtils.UnlockVarListDB(sVersions);
            if (sRetMsg != "") sRetMsg += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod();
            return sRetMsg;
        }
    }
}
