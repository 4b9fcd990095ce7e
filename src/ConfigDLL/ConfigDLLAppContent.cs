/*
 * Static entry points of the configuration application: a one-time startup routine, password-gated
 * operations on the configuration database used around project import and publish, a launcher for
 * an external update command, and builders that turn an ASC block collection into a tree of EO
 * nodes. Most methods share one shape. The caller's password is compared with m_PwOnServer, the
 * database work runs under a lock on m_cnCfgDBSQLLockObject with the connection from GetCfgDBCn(),
 * and any exception becomes its message plus stack trace. A non-empty result also gets a
 * "Routine=" suffix. Errors are returned as strings, never thrown, so "" means success. Several
 * methods stamp configuration timestamps through SetCfgTimeStampByIndex only after a successful
 * database change, and BuildEOTree recurses through nested blocks while every node it adds goes
 * through AddANodeEO with ConfigUtils.m_APEO_XID passed by ref as shared state.
 */
using System;
using System.Collections.Generic;
using AspenTech.CxSharp;
using AOLUtils;
using ConfigDLL;
using System.Data;
using AOLLocalization.Properties;
using System.Reflection;
using System.IO;
using Microsoft.VisualBasic;
using System.Diagnostics;
using AOLServiceDLL;
using System.Data.SqlClient;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Returns "" at once when Initialized is already true. Otherwise it runs the startup steps
        /// in this order and returns at the first one that reports an error, so the later steps
        /// never run after a failure.
        /// </summary>
        public static string OneTimeInitialization()
        {
            string sErrMsg = "";
            string sTmp = "";
            try
            {
                if (Initialized)
                {
                    return sErrMsg;
                }
                // Signal setup in the database comes first, so an error here stops the run before
                // the CXS attributes, schema or timestamps are set up.
                sErrMsg = AOLUtils.AOLSystemHelper.InitializeAOLSignalInDB();
                if (sErrMsg != "")
                {
                    return sErrMsg;
                }
                AOLUtils.CxsUtils.InitializeCxsAttributes();
                AOLApplicationType = AOLAppTypeEnum.AOLConfigApp;
                AOLUtils.AOLConstants.InitTTVTMTLinkFldName();
                AOLUtils.AOLSystemHelper.InitializeSchema();
                AOLUtils.AOLSystemHelper.InitializeCfgTimeStamp();
                // Loading the built-in units is the last step that can stop the sequence early.
                // Later steps report problems only by throwing, which the catch below turns into
                // the returned message.
                sErrMsg = m_TheStaticProjInfo.LoadBuildInUnits();
                if (sErrMsg.Length > 0)
                {
                    return sErrMsg;
                }
                // The client timestamp and m_ChangeLogSize are both reset to -1, and AOLSysWorkDir
                // is cleared before GetAOLSysWorkDir runs.
                AOLSystemHelper.ResetCfgClientTimeStamp(-1);
                m_ChangeLogSize = -1;
                AOLSysWorkDir = "";
                GetAOLSysWorkDir(out sTmp);
                sTmp = AOLXeqDir;
                AOLConstants.InitTTVTMTLinkFldName();
                // The current process id is kept in m_PID for later use by this class.
                m_PID = (int)Process.GetCurrentProcess().Id;
                EncryptUtils.FormulaProtectionInit();
                InitCfgTimeStampSpecial();
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg.Length > 0)
            {
                // Builds the suffix from the class name and the method signature from
                // MethodBase.ToString(). For this method it reads
                // "Routine=ConfigDLLAppContent.System.String OneTimeInitialization()".
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// A password that differs from m_PwOnServer (ordinal string equality) returns
        /// Resources.InvalidPassword and touches no data. Otherwise the call is passed to
        /// SQLDBUtils and its message is returned.
        /// </summary>
        public static string SetSaveModelAfterSuccRunFlagAfterProjectImport(string sPw)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    // All database calls in this class take the same lock object around
                    // GetCfgDBCn(), so only one of them uses the configuration connection at a
                    // time.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.SetSaveModelAfterSuccRunFlagAfterProjectImport(GetCfgDBCn());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// The version and build number pass through unchanged; any decision based on them is made
        /// in SQLDBUtils.
        /// </summary>
        public static string FixScheduleForRTOProjectPostImport(float fVer, int iBuildNumebr, string sPw)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.FixScheduleForRTOProjectPostImport(fVer, iBuildNumebr, GetCfgDBCn());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        public static string AddSigTIDMIDsRecordsPostImport(float fVer, int iBuildNumebr, string sPw)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.AddSigTIDMIDsRecordsPostImport(fVer, iBuildNumebr, GetCfgDBCn());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// The flag bNeedToAddMIDToCRJX is passed straight to SQLDBUtils; this wrapper adds only
        /// the password check, locking and error formatting.
        /// </summary>
        public static string AddMissingCRJXRecordsPostImport(float fVer, bool bNeedToAddMIDToCRJX, string sPw)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.AddMissingCRJXRecordsPostImport(fVer, bNeedToAddMIDToCRJX, GetCfgDBCn());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// After a successful insert for the model, the CaseScripts, ReadSupScripts, Journals and
        /// XFiles timestamps are set to the current time.
        /// </summary>
        public static string AddCRJXRecordsForAModel(string sPw, string sModelName)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.AddCRJXRecordsForAModel(GetCfgDBCn(), sModelName);
                    }
                    // The timestamps are set outside the lock and only when the database call
                    // returned "". A failed call leaves all four unchanged, so clients see no
                    // change.
                    if (sErrMsg == "")
                    {
                        // ToOADate gives the time as a double counting days, with the time of day
                        // as the fraction; noon adds 0.5. DateTime.Now is read separately for each
                        // stamp, so the four values may differ slightly.
                        AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("CaseScripts"), DateTime.Now.ToOADate());
                        AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("ReadSupScripts"), DateTime.Now.ToOADate());
                        AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Journals"), DateTime.Now.ToOADate());
                        AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("XFiles"), DateTime.Now.ToOADate());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// On success this stamps SigTIDMIDs and then every index held in
        /// m_arrTagsCfgTimeStampIndex, all with the current time.
        /// </summary>
        public static string AddSigTIDMIDsRecordsForAModel(string sPw, string sModelName)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.AddSigTIDMIDsRecordsForAModel(GetCfgDBCn(), sModelName);
                    }
                    if (sErrMsg == "")
                    {
                        AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("SigTIDMIDs"), DateTime.Now.ToOADate());
                        foreach (short iTmp in AOLUtils.AOLSystemHelper.m_arrTagsCfgTimeStampIndex)
                            AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(iTmp, DateTime.Now.ToOADate());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }
        /// <summary>
        /// The RTO model name and the list of tuples go to SQLDBUtils unchanged; this method does
        /// not look inside the tuples.
        /// </summary>
        public static string UpdateModelsForFieldsMigratedFromSetup(string sPw, string sRTOModelName, List<Tuple<string, string>> lstFieldNameValueFromSetupToModels)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.UpdateModelsForFieldsMigratedFromSetup(GetCfgDBCn(), sRTOModelName, lstFieldNameValueFromSetupToModels);
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// Unlike its neighbours, this one delegates to CurVerMigrationUtils instead of SQLDBUtils.
        /// </summary>
        public static string UpdateBuildNumber(string sPw)
        {
            string sErrMsg = "";
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = CurVerMigrationUtils.UpdateBuildNumber(GetCfgDBCn());
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// The out values are set to empty or false before the try block. On a password failure the
        /// caller gets an empty list, false flags and an empty dictionary, never unassigned values.
        /// </summary>
        public static string CheckConflictsBeforePublish(string sPw, string sMappedModelName, HashSet<int> hsTIDReferenedByMappedModel, Dictionary<string, Tuple<string, short, string, string>> dicAOLTagNameUTagTypeDeviceDS, Dictionary<string, Tuple<string, bool>> dicAOLPWSigNameTagNameU, Dictionary<string, Dictionary<string, Tuple<string, bool>>> dicAOLMWModelNameUSigNameTagNameU, HashSet<string> hsSigTagnameUInAOLNotInUse, out List<string> lstMessage, out bool bPWSigTagRenamed, out bool bMWSigTagRenamed, out Dictionary<string, int> dicPDReferredTagnameUTID)
        {
            string sErrMsg = "";
            lstMessage = new List<string>();
            bPWSigTagRenamed = false;
            bMWSigTagRenamed = false;
            dicPDReferredTagnameUTID = new Dictionary<string, int>();
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // The out arguments are written directly by PublishUtils. If it throws
                        // part way, they keep whatever it had stored up to that point.
                        sErrMsg = PublishUtils.CheckConflictsBeforePublish(GetCfgDBCn(), sMappedModelName, hsTIDReferenedByMappedModel, dicAOLTagNameUTagTypeDeviceDS, dicAOLPWSigNameTagNameU, dicAOLMWModelNameUSigNameTagNameU, hsSigTagnameUInAOLNotInUse, out lstMessage, out bPWSigTagRenamed, out bMWSigTagRenamed, out dicPDReferredTagnameUTID);
                    }
                    if (sErrMsg == "")
                    {
                        // Which timestamps are set depends on the flags. A PW rename stamps
                        // SIGTIDS, an MW rename stamps SIGTIDMIDS, and either one also stamps
                        // TAGS_TAGNAME. For example, only an MW rename stamps SIGTIDMIDS and
                        // TAGS_TAGNAME but leaves SIGTIDS unchanged.
                        if (bPWSigTagRenamed || bMWSigTagRenamed)
                        {
                            // One time value is read once and used for every stamp set here, so
                            // they all match.
                            double sNow = DateTime.Now.ToOADate();
                            if (bPWSigTagRenamed)
                            {
                                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("SIGTIDS"), sNow);
                            }
                            if (bMWSigTagRenamed)
                            {
                                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("SIGTIDMIDS"), sNow);
                            }
                            AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("TAGS_TAGNAME"), sNow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// Both tables stay null when the password check fails or the lookup throws before
        /// assigning them.
        /// </summary>
        public static string GetCustomUOMRSs(string sPw, out DataTable rsUnitsTypes, out DataTable rsUnits)
        {
            string sErrMsg = "";
            rsUnitsTypes = null;
            rsUnits = null;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = AOLUtils.PublishUtils.GetCustomUOMRSs(GetCfgDBCn(), out rsUnitsTypes, out rsUnits);
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// The model id iMID is passed through. The setup and model tables come back as out values
        /// and stay null on a password failure.
        /// </summary>
        public static string GetSetupModelsRSs(string sPw, int iMID, out DataTable rsSetup, out DataTable rsModels)
        {
            string sErrMsg = "";
            rsSetup = null;
            rsModels = null;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = AOLUtils.PublishUtils.GetSetupModelsRSs(GetCfgDBCn(), iMID, out rsSetup, out rsModels);
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// The five tables come back together from one call. All of them stay null when the
        /// password is wrong.
        /// </summary>
        public static string GetCRJXandSigTIDMIDsRSs(string sPw, int iMID, out DataTable rsSigTIDMIDs, out DataTable rsCaseScripts, out DataTable rsReadSupScripts, out DataTable rsJournals, out DataTable rsXFiles)
        {
            string sErrMsg = "";
            rsSigTIDMIDs = null;
            rsCaseScripts = null;
            rsReadSupScripts = null;
            rsJournals = null;
            rsXFiles = null;
            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErrMsg = Resources.InvalidPassword;
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = AOLUtils.PublishUtils.GetCRJXandSigTIDMIDsRSs(GetCfgDBCn(), iMID, out rsSigTIDMIDs, out rsCaseScripts, out rsReadSupScripts, out rsJournals, out rsXFiles);
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }
        /// <summary>
        /// This method has no password check. It only sets the "DBChange" timestamp through
        /// RunInfoDBUtils and formats any error.
        /// </summary>
        public static string SetConfigDBChangeTimeStamp()
        {
            string sErrMsg = "";
            try
            {
                sErrMsg = RunInfoDBUtils.SetTimeStamp("DBChange");
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg != "")
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// Runs sOffDir combined with sUpdateOnlCmd as a child process with the working folder
        /// switched to sOffDir. It waits for the process to end, reports progress through xObj, and
        /// then restores the previous folder.
        /// </summary>
        public static string UpdateOnLineCMD(string sUpdateOnlCmd, string sOffDir, ref ICallBackAgent xObj)
        {
            string sErrMsg = "";
            string sUpdateOnlinePath = "";
            bool bChangedCurFolder = false;
            string sSavedCurDrive = "";
            string sSavedCurFolder = "";
            try
            {
                sUpdateOnlinePath = System.IO.Path.Combine(sOffDir, sUpdateOnlCmd);
                // A missing command file is reported through the callback only. The method still
                // returns "", so the caller does not treat it as an error.
                if (!System.IO.File.Exists(sUpdateOnlinePath))
                {
                    CallBackAgent.SendMessageBack(xObj, string.Format(Resources.UpdateCommandDoesNotExist, sUpdateOnlinePath));
                }
                else
                {
                    // The current folder and its drive root are saved first. bChangedCurFolder is
                    // set before any change, so the restore below also runs when ChDrive or ChDir
                    // throws.
                    sSavedCurFolder = Microsoft.VisualBasic.FileSystem.CurDir();
                    sSavedCurDrive = System.IO.Path.GetPathRoot(sSavedCurFolder);
                    bChangedCurFolder = true;
                    // The drive switch is done only on Windows, because drive roots only mean
                    // something there; ChDir alone handles other platforms.
                    if (OperatingSystem.IsWindows()) Microsoft.VisualBasic.FileSystem.ChDrive(Path.GetPathRoot(sOffDir));
                    Microsoft.VisualBasic.FileSystem.ChDir(sOffDir);
                    CallBackAgent.SendMessageBack(xObj, string.Format(Resources.InvokingUpdateCommand, sUpdateOnlCmd));
                    Process pocUpdateOnlScript = new Process();
                    pocUpdateOnlScript.StartInfo.FileName = sUpdateOnlinePath;
                    pocUpdateOnlScript.StartInfo.Arguments = "";
                    // With UseShellExecute false the file is started directly as an executable,
                    // and CreateNoWindow takes effect only in that mode.
                    pocUpdateOnlScript.StartInfo.UseShellExecute = false;
                    pocUpdateOnlScript.StartInfo.CreateNoWindow = true;
                    pocUpdateOnlScript.Start();
                    // WaitForExit has no timeout, so this call blocks until the command ends. The
                    // exit code is not read, so the success message follows any exit.
                    pocUpdateOnlScript.WaitForExit();
                    pocUpdateOnlScript.Dispose();
                    CallBackAgent.SendMessageBack(xObj, string.Format(Resources.UpdateCommandExecutedSuccessfully, sUpdateOnlCmd));
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            // The restore has its own try with an empty catch, so a failure to restore the folder
            // cannot replace or hide the message from the main block.
            try
            {
                if (bChangedCurFolder)
                {
                    AOLConfigDLL.ConfigDLLAppContent.RestoreCurFolder(sSavedCurDrive, sSavedCurFolder);
                    bChangedCurFolder = false;
                }
            }
            catch { };

            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
                // Errors are both sent to the callback and returned, so the caller gets the same
                // text twice.
                CallBackAgent.SendMessageBack(xObj, sErrMsg);
            }
            return sErrMsg;
        }

        #region for Name editor

        /// <summary>
        /// Adds the variables of block whose 1-based index is above nVars. They go under a single
        /// "STR" data node, which is created under iPID when the first new variable is reached. On
        /// success nVars becomes block.Variables.Count, so a later call adds only variables that
        /// appeared since. For example, nVars 3 and Count 5 create STR, add variables 4 and 5, and
        /// set nVars to 5. If nVars already equals Count, nothing is added.
        /// </summary>
        public static string BuildEOStrVars(
                UnitsGroup xUnitsGroup,
                ASCClassLib380.ASCBlock block,
                string Parent,
                int iPID,
                string sSQL,
                ref int nVars)
        {
            string sErrMsg = "";
            int sBlkNodeHash = 0;
            ASCClassLib380.ASCVariable xvar;
            string sName;
            string sTmp;

            bool bFirst = true;

            int nBlkNodeID = 0;
            int nTmpLength = 0;
            string sShortName;
            int nVarsNow;
            int nAttr = 0;

            try
            {
                bFirst = true;

                nVarsNow = block.Variables.Count;
                if (nVarsNow != nVars)
                {
                    // Variables are indexed from 1, so starting at nVars + 1 skips exactly the
                    // nVars entries already handled.
                    for (int i = nVars + 1; i <= nVarsNow; i++)
                    {
                        xvar = (ASCClassLib380.ASCVariable)block.Variables[i];

                        sName = xvar.Name;

                        if (bFirst)
                        {
                            sTmp = "STR";

                            // The STR node is created only once per call and gets the same fixed
                            // bound values used for the other block-level nodes in this file. A
                            // failure here breaks out of the loop before any variable is added.
                            sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, iPID, (short)AOLUtils.ConfigUtils.ETreeNodeType.NODE_TYPE_DATA, sTmp, "", "", 0, 1,
                                        -1, -1, 1e+30, -1e+30, 3.6e+38, ref sBlkNodeHash, ref AOLUtils.ConfigUtils.m_APEO_XID, Parent + sTmp);
                            if (sErrMsg != "")
                            {
                                break;
                            }

                            bFirst = false;
                            nBlkNodeID = sBlkNodeHash;
                            // Stores the length of Parent + "STR.". Each variable's short name is
                            // its full name with that many leading characters removed. For
                            // example, with Parent "P_" the prefix "P_STR." is 6 characters, so
                            // "P_STR.X1" becomes "X1".
                            nTmpLength = (Parent + "STR" + ".").Length;
                        }

                        // A name shorter than the prefix makes Substring throw, and the catch then
                        // returns that as the error.
                        sShortName = sName.Substring(nTmpLength);
                        int iPhyTypeID;
                        // Only the out value iPhyTypeID is used; the method's return value is
                        // discarded.
                        GetUTypeIDFromPhysicalTypeNameInModelForAPEODuringOffToOn(xvar.PhysicalType, out iPhyTypeID);
                        sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, nBlkNodeID, (short)AOLUtils.ConfigUtils.ETreeNodeType.VAR_TYPE_DATA, sShortName,
                                        xvar.Value.ToString(), xvar.UOM, iPhyTypeID, 1, (short)xvar.BoundType, (short)xvar.Spec, xvar.UpperBound, xvar.LowerBound, xvar.Step, 
                                        ref nAttr, ref AOLUtils.ConfigUtils.m_APEO_XID, sName);
                        if (sErrMsg != "")
                        {
                            break;
                        }
                    }
                }
                // nVars moves forward only when every node was added. After an error it keeps the
                // caller's value, even though some nodes may already exist.
                if (sErrMsg == "")
                {
                    nVars = nVarsNow;
                }

            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }

        /// <summary>
        /// Walks each block in blist and takes one of three paths. A block with sub-blocks gets a
        /// data node (the value 6 is passed), recursion over its sub-blocks, and then
        /// BuildEOStrVars for its own remaining variables. A leaf block with variables gets a data
        /// node (2) and one variable node per variable. A leaf with no variables gets a placeholder
        /// node. The first error stops the whole walk, and nodes already added stay in place.
        /// </summary>
        public static string BuildEOTree(
                UnitsGroup xUnitsGroup,
                ASCClassLib380.ASCBlockCollection blist,
                string Parent,
                int iPID,
                ref int nVars)
        {
            string sErrMsg = "";
            
            ASCClassLib380.ASCBlockCollection sbTmp;
            ASCClassLib380.ASCVariableCollection xVarColl;

            string sVarName;
            string sName;
            string sFullEOName;
            string sNamePerAPProcVar = "";
            string sApcVarPrefix;
            int sBlkNodeHash = 0;
            int sVarNodeHashNotUsed = 0;
            int nTmpLength = 0;
            int nVarsPerBlk;
            string[] sParaEO = new string[10];
            object[,] sVarInfo;
            string sVarProjVal;
            short sVarMtBnd;
            double sVarMtUpper;
            double sVarMtLower;
            double sVarMtStep;
            string sVarMtUOM;
            short sVarMtBloc;
            int iPhyTypeID;
            try
            {
                foreach (ASCClassLib380.ASCBlock xblock in blist)
                {
                    // At the top level Parent is "", so the full name is just the block name.
                    // Deeper levels prepend the parent's prefix, which already ends with
                    // m_EODelimiter.
                    if (Parent == "")
                    {
                        sFullEOName = xblock.Name;
                    }
                    else
                    {
                        sFullEOName = Parent + xblock.Name;
                    }
                    // This prefix (full name plus delimiter) is passed as Parent to the children,
                    // so names build up one level at a time down the tree.
                    sApcVarPrefix = sFullEOName + AOLUtils.ConfigUtils.m_EODelimiter;

                    sbTmp = xblock.Blocks;
                    if (sbTmp.Count > 0)
                    {
                        sName = xblock.Name;
                        
                        sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, iPID, (short)AOLUtils.ConfigUtils.ETreeNodeType.NODE_TYPE_DATA, sName, "", "", 0, 6,
                                    -1, -1, 1e+30, -1e+30, 3.6e+38, ref sBlkNodeHash, ref AOLUtils.ConfigUtils.m_APEO_XID, sFullEOName);
                        if (sErrMsg != "")
                        {
                            break;
                        }

                        nVarsPerBlk = 0;
                        // nVarsPerBlk starts at 0, and the recursion adds the variable count of
                        // all sub-blocks. BuildEOStrVars then uses that count as the index to
                        // start after. For example, sub-blocks totalling 4 and a block with 6
                        // variables put variables 5 and 6 under STR. On success nVarsPerBlk ends
                        // at 6, which is added to nVars.
                        sErrMsg = BuildEOTree(xUnitsGroup, sbTmp, sApcVarPrefix, sBlkNodeHash, ref nVarsPerBlk);
                        if (sErrMsg != "")
                        {
                            break;
                        }

                        sErrMsg = BuildEOStrVars(xUnitsGroup, xblock, sApcVarPrefix, sBlkNodeHash, sNamePerAPProcVar, ref nVarsPerBlk);
                        if (sErrMsg != "")
                        {
                            break;
                        }

                        nVars = nVars + nVarsPerBlk;
                    }
                    else
                    {
                        xVarColl = xblock.Variables;
                        if (xVarColl.Count > 0)
                        {
                            sName = xblock.Name;
                            sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, iPID, (short)AOLUtils.ConfigUtils.ETreeNodeType.NODE_TYPE_DATA, sName, "", "", 0, 2,
                                        -1, -1, 1e+30, -1e+30, 3.6e+38, ref sBlkNodeHash, ref AOLUtils.ConfigUtils.m_APEO_XID, sFullEOName);
                            if (sErrMsg != "")
                            {
                                break;
                            }

                            // Index 0 of sParaEO stays unused. In the returned 2-D array, rows are
                            // variables 1 to Count, and the value for sParaEO[k] is read from
                            // column k + 1. For example, NAME at index 1 is read from column 2,
                            // and PHYSICAL_TYPE at index 9 from column 10.
                            sParaEO[1] = "NAME";
                            sParaEO[2] = "VALUE%s";
                            sParaEO[3] = "SPEC";
                            sParaEO[4] = "UPPER";
                            sParaEO[5] = "LOWER";
                            sParaEO[6] = "STEP";
                            sParaEO[7] = "UOM";
                            sParaEO[8] = "BOUND";
                            sParaEO[9] = "PHYSICAL_TYPE";
                            // All nine attributes for every variable in the collection come back
                            // in one GetAttributes call, instead of one lookup per variable.
                            sVarInfo = (object[,])xVarColl.GetAttributes(sParaEO, 1, xVarColl.Count);
    
                            nTmpLength = xblock.Name.Length;
                            for (int i = 1; i <= xVarColl.Count; i++)
                            {
                                sVarName = sVarInfo[i, 2].ToString();
                                sVarProjVal = sVarInfo[i, 3].ToString();
                                // SPEC and BOUND come back boxed as int. They must be unboxed to
                                // int before narrowing, because unboxing a boxed int straight to
                                // short throws InvalidCastException.
                                sVarMtBloc = (short)(int)sVarInfo[i, 4];
                                sVarMtUpper = (double)sVarInfo[i, 5];
                                sVarMtLower = (double)sVarInfo[i, 6];
                                sVarMtStep = (double)sVarInfo[i, 7];
                                sVarMtUOM = sVarInfo[i, 8].ToString();
                                sVarMtBnd = (short)(int)sVarInfo[i, 9];
                                GetUTypeIDFromPhysicalTypeNameInModelForAPEODuringOffToOn(sVarInfo[i, 10].ToString(), out iPhyTypeID);

                                // Drops the block name and the single character after it. For
                                // example, for block "B1" the variable "B1.FLOW" becomes "FLOW",
                                // and the full name passed on is the block prefix plus that short
                                // name.
                                sName = sVarName.Substring(nTmpLength + 1);
                                sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, sBlkNodeHash, (short)AOLUtils.ConfigUtils.ETreeNodeType.VAR_TYPE_DATA, sName, sVarProjVal, sVarMtUOM, iPhyTypeID, 2, sVarMtBnd, sVarMtBloc, sVarMtUpper, sVarMtLower, sVarMtStep,
                                    ref sVarNodeHashNotUsed, ref AOLUtils.ConfigUtils.m_APEO_XID, sApcVarPrefix + sName);
                                if (sErrMsg != "")
                                {
                                    // This break leaves only the variable loop. The check just
                                    // after it repeats the break to leave the block loop too.
                                    break;
                                }
                            }
                            if (sErrMsg != "")
                            {
                                break;
                            }
                            // The block's whole variable count is added to nVars, but only after
                            // every variable node was added without error.
                            nVars = nVars + xVarColl.Count;
                        }
                        else
                        {
                            sName = xblock.Name;
                            // A block with neither sub-blocks nor variables still gets a node, as
                            // a placeholder type, so it shows up in the tree.
                            sErrMsg = ConfigUtils.AddANodeEO(xUnitsGroup, iPID, (short)AOLUtils.ConfigUtils.ETreeNodeType.NODE_TYPE_PLACEHOLDER, sName, "", "", 0, 2,
                                        -1, -1, 1e+30, -1e+30, 3.6e+38, ref sBlkNodeHash, ref AOLUtils.ConfigUtils.m_APEO_XID, sApcVarPrefix + sName);
                            if (sErrMsg != "")
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }
        
        /// <summary>
        /// Calls FreeUpAPEO first and then kills the process recorded in m_APProcessID, if one is
        /// recorded. Resetting the id to 0 makes a second call skip the kill; whether the kill
        /// worked, reported in bKilled, is ignored.
        /// </summary>
        public static string TerminateAPEO(string sAPInternalVersion)
        {
            string sErrMsg = "";

            try
            {
                FreeUpAPEO(sAPInternalVersion);

                if (m_APProcessID != 0)
                {
                    AOLUtils.AppUtils.KillProcess(m_APProcessID, AOLUtils.FileNames.APCONSVR, true, out bool bKilled);
                    m_APProcessID = 0;
                }
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }
        #endregion
    }

}
