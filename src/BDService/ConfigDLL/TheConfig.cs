/*
 * Acts as the remotable entry point of a configuration service. Clients and sibling services call
 * TheConfig, and almost every member hands the work to static helpers on ConfigDLLAppContent,
 * SQLDBUtils, FileFolderUtils, CfgCycle or TimestampOnplotClass. State is shared through static
 * fields rather than the instance, so the constructor, the ProjectPath, ProjectName and
 * ProjectPassword setters and StartCfgCycle prepare what later calls read: project paths, the
 * config database connection, the server password m_PwOnServer and a background thread that tends
 * the client list every 15 seconds. Password-checked members compare sPw with m_PwOnServer, and
 * all direct database work in this class holds m_cnCfgDBSQLLockObject. Results come back as
 * strings that are empty on success and otherwise usually carry the message, stack trace and a
 * Routine= suffix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Reflection;
using System.Data.Odbc;
using System.Globalization;
using AOLUtils;
using APSERVERDLLLib;
using APConnect;
using SimulatorUtils;
using AOLServiceDLL;
using AOLBDUtils;
using System.Text;


namespace AOLConfigDLL
{
    /// <summary>
    /// Deriving from MarshalByRefObject means remote clients hold a proxy and their calls run
    /// against this object inside the service. The only per-instance data is
    /// m_CorrespondingAOLDBPathName; everything else these members touch is static and shared by
    /// all instances and all calling threads.
    /// </summary>
    public class TheConfig : MarshalByRefObject, IAOLConfig
    {
        /// <summary>
        /// Building an instance resets process-wide configuration state. A fresh
        /// ConfigDLLAppContent replaces the static m_ConfigDLLAppContent, client numbering restarts
        /// at 1, the AP and ACM in-use flags are cleared and the timer loop flag is switched on.
        /// Exceptions are caught, so construction completes even when this setup throws part way.
        /// </summary>
        public TheConfig()
        {
            try
            {
                m_CorrespondingAOLDBPathName = "";
                m_ConfigDLLAppContent = new ConfigDLLAppContent();
                string sErrMsg = ConfigDLLAppContent.OneTimeInitialization();
                ConfigDLLAppContent.m_NextClientID = 1;
                ConfigDLLAppContent.m_APInUse = false;
                ConfigUtils.m_ACMInUse = false;
                // This flag must be true before StartCfgCycle runs, because CfgTimerTick keeps
                // looping only while it stays set. Clearing it later ends the loop once its
                // current 15-second pass finishes.
                ConfigDLLAppContent.m_CfgTimerEnabled = true;
                // An empty error string is the success signal throughout this code, so Initialized
                // becomes true only when OneTimeInitialization reports nothing. Any text marks
                // setup as failed, and an exception thrown earlier in this block leaves
                // Initialized untouched.
                ConfigDLLAppContent.Initialized = sErrMsg == "";
            }
            catch (Exception ex)
            {
                string strError = ex.Message + "\r\n" + ex.StackTrace;
            }
        }

        #region IAOLConfig interface methods
        
        /// <summary>
        /// Launches CfgTimerTick on a new thread and returns at once, while the loop keeps running
        /// until m_CfgTimerEnabled is cleared. Each call starts another thread and overwrites the
        /// m_CfgCycleThread reference, and any thread started earlier keeps running on its own.
        /// </summary>
        public String StartCfgCycle()
        {
            String sRet = "";
            try
            {
                ConfigDLLAppContent.m_CfgCycleThread = new System.Threading.Thread(CfgTimerTick);
                ConfigDLLAppContent.m_CfgCycleThread.Start();
                // Sleep(0) gives up the rest of the current time slice, so the new thread has a
                // chance to be scheduled before the reply goes back to the caller.
                System.Threading.Thread.Sleep(0);
            }
            catch (Exception ex)
            {
                // A failure is reported as the exception message plus stack trace in the returned
                // string, so the exception is not thrown back across the remoting boundary.
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
            // Appends the routine name for diagnostics. ReflectedType.Name is "TheConfig" and
            // MethodBase.ToString() gives the signature, so a failure here ends with
            // "Routine=TheConfig.System.String StartCfgCycle()". The same suffix pattern recurs in
            // most members below.
            if (sRet != "") sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }

        /// <summary>
        /// Resolves the variable list database path for model iMID through GetVarListDBNameByMID
        /// and reports whether that file exists on disk. bVarMDBExists stays false when the lookup
        /// fails, when the file is absent and when an exception occurs. Callers therefore need the
        /// returned string to tell a missing file from a check that could not run.
        /// </summary>
        public String VarMDBExists(int iMID, out bool bVarMDBExists)
        {
            String sRet = "";
            string sVMDBName = "";
            bVarMDBExists = false;
            try
            {
                sRet = ConfigDLLAppContent.GetVarListDBNameByMID(iMID, out sVMDBName);
                if (sRet != "")
                {
                    // Jumps past File.Exists when the name lookup failed, because sVMDBName holds
                    // no usable path then. The lookup's own message is returned with the routine
                    // suffix.
                    goto A;
                }
                // File.Exists returns false rather than throwing for an empty or malformed path,
                // so a blank name from a successful lookup simply reads as absent.
                bVarMDBExists = File.Exists(sVMDBName);
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        A:
            if (sRet != "") sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (sRet);
        }

        /// <summary>
        /// Loop body for the thread that StartCfgCycle launches. Every 15 seconds it calls
        /// CfgCycle.CleanDanglingClient, except while AOLDebug reports debugging, and then
        /// CfgCycle.NumberOfClients(true). Being a do-while, the body runs at least once even if
        /// m_CfgTimerEnabled is already false. The catch sits outside the loop, so an exception
        /// from either CfgCycle call ends the loop for good.
        /// </summary>
        public static void CfgTimerTick()
        {
            String strError = "";
            try
            {
                do
                {
                    System.Threading.Thread.Sleep(1000 * 15);// relative to change from switch online to offline to online, 15 seconds is sufficient, so we don't need to have the thread sleep longer
                    if (AOLDebug.IsAOLDebug() == false)//in order to debug client and service app, we need to stop this cleanup while debugging
                        CfgCycle.CleanDanglingClient();
                    // Runs on every pass, debugging or not, and passes true, whereas the
                    // NumberOfClients property below calls the same routine with false.
                    CfgCycle.NumberOfClients(true);
                } while (ConfigDLLAppContent.m_CfgTimerEnabled);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
        }

        /// <summary>
        /// Writes sRTInfoContent to a new .dmp file in AppContentBase.ProjectPath whose name
        /// carries the current time stamp. Once the name is built it is returned through
        /// sRTInfoFName even if the write then fails, so the caller learns which file was
        /// attempted.
        /// </summary>
        public String SaveRTInfo(string sRTInfoContent, out string sRTInfoFName)
        {
            string sErr = "";
            sRTInfoFName = "";
            try
            {
                string sNow = AOLTime.AOLTimeStampEnUS();
                // Colons are not allowed in Windows file names, so a time part such as 14:05:09 in
                // the stamp becomes 14_05_09 before it is used in the name.
                sNow = sNow.Replace(":", "_");
                sRTInfoFName = Path.Combine(AppContentBase.ProjectPath, "RTInfo" + sNow + ".dmp");
                // A file with the same name is removed first, so PutFileContent never meets an
                // older dump with the same stamp.
                if (File.Exists(sRTInfoFName)) File.Delete(sRTInfoFName);
                // PutFileContent reports its own failure as text, which goes back through sErr and
                // gets the routine suffix like an exception would.
                sErr = FileFolderUtils.PutFileContent(sRTInfoFName, sRTInfoContent);
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErr.Length > 0) sErr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (sErr);
        }
        /// <summary>
        /// Classifies sModelName with TypeUtils.GetModelType and accepts only the model types that
        /// have their own case in the switch. Any other value returns the localized
        /// UnexpectedModelTypeEncountered text formatted with the numeric type, so a code of 99
        /// gives that message containing "99".
        /// </summary>
        public String SetDynamicFlagForModel(String sModelName, out bool bIsDynamic)
        {
            String sErr = "";
            bIsDynamic = false;
            try
            {
                // The integer from GetModelType is cast to ModelTypeEnum without a range check, so
                // codes that are not enum members still reach the switch and land in the default
                // branch.
                ModelTypeEnum xType = (ModelTypeEnum)TypeUtils.GetModelType(sModelName);
                switch (xType)
                {
                    case ModelTypeEnum.PIPESIMModel:
                        break;
                    case ModelTypeEnum.HEONormalModel:
                        break;
                    case ModelTypeEnum.OTSModel:
                        break;
                    case ModelTypeEnum.SimCentModel:
                        break;
                    case ModelTypeEnum.EricssonFDNModel:
                        break;
                    case ModelTypeEnum.HYSYSNormalModel:
                        break;
                    case ModelTypeEnum.VisualBasicModel:
                        break;
                    case ModelTypeEnum.ASCNormalModel:
                        break;
                    case ModelTypeEnum.NGLNormalModel:
                        break;
                    case ModelTypeEnum.HEODynamicModel:
                        break;
                    case ModelTypeEnum.HYSYSDynamicModel:
                        break;
                    default:
                        // Casting to Int16 before formatting puts the numeric code into the
                        // message even for enum members that have no case above, instead of their
                        // enum name.
                        sErr = String.Format(AOLLocalization.Properties.Resources.UnexpectedModelTypeEncountered, ((Int16)xType).ToString());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErr != "") sErr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (sErr);
        }
        /// <summary>
        /// Enumerates CIMIO devices on the machine running this service, not on the remote caller's
        /// machine. dTime and DeviceInfo travel by ref so the helper can both read and replace
        /// them.
        /// </summary>
        public String GetAllCIMIODevice(ref double dTime, ref string[,] DeviceInfo)
        {
            return AppUtils.GetAllCIMIODeviceFromLocalMachine(ref dTime, ref DeviceInfo);
        }
        /// <summary>
        /// Lists ADSA data sources on the service machine. sADSAIfo goes in and out by ref, and the
        /// source names come back in arrDataSources.
        /// </summary>
        public String GetAllADSADataSources(ref string sADSAIfo, out string[] arrDataSources)
        {
            return AppUtils.GetAllADSADataSourcesFromLocalMachine(ref sADSAIfo, out arrDataSources);
        }

        /// <summary>
        /// Validates one tag against sDataSource through ConfigDLLAppContent. Description, unit,
        /// ADSA info and the validation status flow back through the ref arguments.
        /// </summary>
        public String ValidateATagFromDataSource(string sTagName, string sDataSource, ref string sDescription, ref string sUnit, ref string sADSAInfo, ref int iValidationStatus)
        {
            return ConfigDLLAppContent.ValidateATagFromDataSource(sTagName, sDataSource, ref sDescription, ref sUnit, ref sADSAInfo, ref iValidationStatus);
        }
        /// <summary>
        /// The ref parameters are handed on as out arguments, so whatever the caller passes in is
        /// ignored and replaced by the units, value text and XID looked up for variable ID in model
        /// lMID.
        /// </summary>
        public String GetVarPropsFromVarList(int lMID, int ID, ref string sUnits, ref string sValue, ref int XID)
        {
            return ConfigDLLAppContent.GetVarPropsFromVarList(lMID, ID, out sUnits, out sValue, out XID);
        }

        /// <summary>
        /// Passes this object and a constant true flag, along with all caller options, to
        /// ConfigDLLAppContent.OffToOn. The callback agent travels by ref, and the AI block paths
        /// and configuration XML lists are produced by the callee and returned through the out
        /// lists.
        /// </summary>
        public String OffToOn(string ClientFolderName, bool bDoCopy, bool CheckDanglingVar, string sNames, string sTypes, bool bGenBoth, int iMID, bool bGenVarList, int iMaxNumberOfNodesPerBatch, int iWaitTime, bool bHasHEOSubflowsheetFromUserInput, ref ICallBackAgent xObj, out List<String> lstPathToAIBlock, out List<String> lstAIBlockCfgXML)
        {
            return ConfigDLLAppContent.OffToOn(this, ClientFolderName, bDoCopy, CheckDanglingVar, sNames, sTypes, bGenBoth, iMID, bGenVarList, iMaxNumberOfNodesPerBatch, iWaitTime, bHasHEOSubflowsheetFromUserInput, ref xObj, true, out lstPathToAIBlock, out lstAIBlockCfgXML);
        }
        
        /// <summary>
        /// Runs the dangling variable reference check on the config database connection and returns
        /// the report text in sRpt. The whole check runs while the lock below is held.
        /// </summary>
        public String ChkDanglingVarRef(string sClientFolderName, bool DoCopy, out string sRpt)
        {
            String strError = "";
            sRpt = "";
            try
            {
                // m_cnCfgDBSQLLockObject guards the connection returned by GetCfgDBCn. Every
                // direct use of that connection in this class happens inside this lock, so
                // commands from concurrent remote calls handled here do not interleave; new
                // database calls should follow the same pattern.
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    strError = SQLDBUtils.ChkDanglingVarRef(ConfigDLLAppContent.GetCfgDBCn(), 
                        sClientFolderName, false, out sRpt);
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (strError);
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent.UpdateModelsTableDuringOff2On. The top-level HEO
        /// subflowsheet count and the lists of subflowsheet names, variable prefixes and previous
        /// XIDs are passed by ref, so the callee can both read and replace them.
        /// </summary>
        public String UpdateModelsTableDuringOff2On(string sModelName, ModelTypeEnum iModelType,
                                                    string sObjectList, bool bIsDynamicCase, bool bHasRefSYSReactorForCalibration, ref int iNumberOfTopHEOSubflowsheets, ref List<string> lstTopHEOSubflowsheet, ref List<string> lstHEOVarPrefix, ref List<int> lstPreviousXID)
        {
            return ConfigDLLAppContent.UpdateModelsTableDuringOff2On(sModelName, iModelType, sObjectList, bIsDynamicCase, bHasRefSYSReactorForCalibration, ref iNumberOfTopHEOSubflowsheets, ref lstTopHEOSubflowsheet, ref lstHEOVarPrefix, ref lstPreviousXID);
        }

        /// <summary>
        /// Forwards the AI block configuration XML paths for sModelName and its type to
        /// ConfigDLLAppContent. The returned string is the callee's result unchanged.
        /// </summary>
        public String UpdatePathToAIBlockCfgXMLInModelsTable(string sModelName, ModelTypeEnum iModelType,
                                             List<String> lstPathToAIBlockCfgXML)
        {
            return ConfigDLLAppContent.UpdatePathToAIBlockCfgXMLInModelsTable(sModelName, iModelType,
                                             lstPathToAIBlockCfgXML);
        }


        /// <summary>
        /// Validates one tag through ConfigDLLAppContent.SvrValidate with validation option 0, the
        /// default mode. The Int16 result is passed through unchanged. Description, units, numeric
        /// value, text value and quality come back through the ref arguments.
        /// </summary>
        public Int16 SvrValidate(string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, 
            ref string Description, ref string Units, ref float Value, ref string CValue, ref Int16 Qual)
        {
            String sMisc = "";
            
            //iValidationStatus == 0 default
            return ConfigDLLAppContent.SvrValidate(0, TagName, DataType, CIMIODevice, CIMIOSource, CIMIOUnit, CIMIOFormat, ref Description,
                ref Units, ref Value, ref CValue, ref Qual, ref sMisc);      
        }

        /// <summary>
        /// EVP will call this short SvrValidateEx, (Extended) which has more parameters than SvrValidate.
        /// </summary>
        /// <param name="iValidationOption">0-default. EVP can call with the option of 1-new validation mode~</param>
        public Int16 SvrValidateEx(string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, short iValidationOption,
                                   ref string Description, ref string Units, ref float Value, ref string CValue, ref Int16 Qual, ref string sMisc)
        {
            string errHelper = "";
            // Makes the same call as SvrValidate except that the caller's iValidationOption
            // replaces the constant 0.
            return ConfigDLLAppContent.SvrValidate(iValidationOption, TagName, DataType, CIMIODevice, CIMIOSource, CIMIOUnit, CIMIOFormat, ref Description,
                ref Units, ref Value, ref CValue, ref Qual, ref errHelper);     
        }

        /// <summary>
        /// Reads the current value of one tag through ConfigDLLAppContent.GetDCSValue. sDataSource,
        /// bUseDSForOnline and fPDBackupUsedForReading are passed on unchanged. The value, text
        /// value, quality, the Int16 return code and the misc text come back by ref.
        /// </summary>
        public String GetDCSValue(string TagName, Int16 DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat,
                                  string sDataSource, bool bUseDSForOnline, float fPDBackupUsedForReading, ref float Value, ref string CValue, ref short Qual, ref short iRet, ref string sMisc)
        {
            return ConfigDLLAppContent.GetDCSValue(TagName, DataType, CIMIODevice, CIMIOSource, CIMIOUnit, CIMIOFormat,
                                  sDataSource, bUseDSForOnline, fPDBackupUsedForReading, ref Value, ref CValue, ref Qual, ref iRet, ref sMisc);
        }

        /// <summary>
        /// Builds one database report chosen by iRptType and returns its file name and content by
        /// ref. Codes 0, 1, 2, 3, 7, 8, 9, 10, 11 and 12 each select a report routine. Any other
        /// code runs no routine, leaves sFileContent as sent and returns an empty string after the
        /// folder trimming below.
        /// </summary>
        public String GenDBRpt(Int16 iRptType, string sDeviceOrSuf, ref string sFName, ref string sFileContent)
        {
            Int32 lFileSize = 0;

            String sErr = "";
            try
            {
                switch (iRptType)
                {
                    case 0:
                        sErr = ConfigDLLAppContent.RpTagLnk(ref sFName, ref sFileContent, ref lFileSize);
                        if (sErr != "")
                        {
                            // On a failed report this jump skips the folder trimming, so sFName
                            // keeps whatever path the routine left in it, and only the error text
                            // gets the routine suffix.
                            goto A;
                        }
                        break;
                    case 1:
                        sErr = ConfigDLLAppContent.RPXPair(ref sFName, ref sFileContent, ref lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                    case 2:
                        // Codes 2 and 3 share RpXVarLk and differ only in its first argument, 0
                        // for code 2 and 1 for code 3.
                        sErr = ConfigDLLAppContent.RpXVarLk(0, ref sFName, ref sFileContent, ref lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                    case 3:
                        ConfigDLLAppContent.RpXVarLk(1, ref sFName, ref sFileContent, ref lFileSize); // sFileContent is modified to include line HasUseEXPC=1 from v2.6
                        break;
                    case 7:
                        sErr = ConfigDLLAppContent.RpImpCfg(ref sFName, ref sFileContent, out lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                    case 8:
                        // Codes 8, 10 and 12 pass sDeviceOrSuf on to their routine; the other
                        // codes do not use it.
                        ConfigDLLAppContent.RpOutTag(ref sFName, ref sFileContent, sDeviceOrSuf, out lFileSize);
                        break;
                    case 9:
                        sErr = ConfigDLLAppContent.RpUlkTag(ref sFName, ref sFileContent, ref lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                    case 10:
                        ConfigDLLAppContent.RpUlkMes(ref sFName, ref sFileContent, sDeviceOrSuf, ref lFileSize);
                        break;
                    case 11:
                        // RpAllXLk fills sFileContent as an out argument, so for code 11 the
                        // caller's incoming content is always replaced.
                        sErr = ConfigDLLAppContent.RpAllXLk(ref sFName, out sFileContent, out lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                    case 12:
                        sErr = ConfigDLLAppContent.RpTagPrm(ref sFName, ref sFileContent, sDeviceOrSuf, ref lFileSize);
                        if (sErr != "")
                        {
                            goto A;
                        }
                        break;
                }

                // Only the bare file name goes back to the client. For
                // "D:\Proj\Reports\TagLnk.txt" the last separator is found and "TagLnk.txt"
                // remains; a name with no separator gives -1 and stays unchanged. A null sFName
                // makes LastIndexOf throw, which the catch turns into an error string.
                int iPos = sFName.LastIndexOf(Path.DirectorySeparatorChar);
                if (iPos >= 0)
                {
                    sFName = sFName.Substring(iPos + 1);
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
        A:
            if (sErr != "")
            {
                sErr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErr;
        }
        #endregion


        #region additional public methods not in interface IAOLConfig
        /// <summary>
        /// This field is static, so it is shared by every TheConfig and replaced each time the
        /// constructor runs. Calls made through it (data conditioning runs, run sequences, model
        /// run inputs) and the Pw set by ProjectPassword belong to whichever instance was created
        /// last.
        /// </summary>
        public static ConfigDLLAppContent m_ConfigDLLAppContent;

        public string ProjectName
        {
            get
            {
                return AppContentBase.ProjectName;
            }

            // Selecting a project rebuilds project-dependent state in a set order. The name is
            // stored first. Then the config work folder and the config log, data and log file
            // paths are derived from AppContentBase values and the work folder is checked. Next
            // the database connection is requested. Finally the message level and
            // TreatSuspectedAsGood are read. Unlike most members, this setter has no try/catch, so
            // any exception travels back to the caller.
            set
            {
                // Stored before the paths below, so every AppContentBase value they read is taken
                // after the new name is in place.
                AppContentBase.ProjectName = value;
                ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig = //copy of two codes in ConfigDLLAppContent.cs
                    Path.Combine(AppContentBase.AOLSysWorkDir, AppContentBase.ProjectNameModified, "Config");
                // Copies AppContentBase.ProjectPath as it is at this moment, so ProjectPath has to
                // be set before ProjectName for the log location to match; setting it afterwards
                // leaves this copy unchanged.
                ConfigDLLAppContent.m_fnConfigLog = AppContentBase.ProjectPath;
                ConfigDLLAppContent.m_ConfigDataFilePathName = Path.Combine(AppContentBase.ProjectTopDir, FileNames.ConfigDataFileName);
                ConfigDLLAppContent.m_ConfigLogFilePathName = Path.Combine(AppContentBase.ProjectTopDir, FileNames.ConfigLogFileName);

                // Checks the Config folder built just above, under the system work directory and
                // the modified project name, before any later step uses it.
                AppUtils.CheckWorkDir(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig);

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The connection returned here is not kept. The call is made under the lock,
                    // before GetMessageLevel and GetSetupVal run.
                    ConfigDLLAppContent.GetCfgDBCn();
                }
                
                // Message level is reloaded each time the project name is set, so it reflects the
                // project just selected.
                AppContentBase.m_MessageLevel = ConfigDLLAppContent.GetMessageLevel();
                object oVal = ConfigDLLAppContent.GetSetupVal("TreatSuspectedAsGood");
                // Maps the setup value to 0 or 1: a database null gives 0, true gives 1 and false
                // gives 0. A non-null value that is not a bool makes the cast throw
                // InvalidCastException, which this setter does not catch.
                if (oVal == DBNull.Value) AppContentBase.m_TreatSuspectedAsGood = 0;
                else if ((bool)oVal == true) AppContentBase.m_TreatSuspectedAsGood = 1;
                else AppContentBase.m_TreatSuspectedAsGood = 0;
            }
        }
        //The interface IAOLConfig has this property
        public string ProjectPath 
        { 
            // Write-only here. The value lives in AppContentBase, where SaveRTInfo and the
            // ProjectName setter read it.
            set { AppContentBase.ProjectPath = value; }
        } 
        public string ProjectNameModified
        {
            get { return AppContentBase.ProjectNameModified; }
        }

        public int NumberOfClients
        {
            // Passes false, while CfgTimerTick calls the same CfgCycle routine with true on each
            // pass.
            get { return CfgCycle.NumberOfClients(false); }
        }

        public string CurrentOwner
        {
            get { return ConfigDLLAppContent.m_CurrentOwner; }
            // StartConfig also overwrites this value when a client registers with bCheckout set.
            set { ConfigDLLAppContent.m_CurrentOwner = value; }
        }

        /// <summary>
        /// Write-only. The value goes both to the Pw of the shared m_ConfigDLLAppContent and to
        /// m_PwOnServer, which the sPw checks throughout this class compare against. Until it is
        /// set, those checks compare with whatever m_PwOnServer already holds.
        /// </summary>
        public string ProjectPassword
        {
            set
            {
                m_ConfigDLLAppContent.Pw = value;
                ConfigDLLAppContent.m_PwOnServer = value;
            }
        }

        /// <summary>
        /// Name of the machine running this service; SendCfgObjToSvc builds its remoting URL from
        /// this value.
        /// </summary>
        public string HostName
        {
            get
            {
                return AppContentBase.CurrentMachineName;
            }
        }

        /// <summary>
        /// Read-only view of AppContentBase.ProjectTopDir, the folder that the ...ProjFolder and
        /// ...ProjectTopDir members below combine relative names onto.
        /// </summary>
        public string ProjectTopDir
        {
            get { return AppContentBase.ProjectTopDir; }
        } 

        /// <summary>
        /// Called from clients connecting to the BDService or CfgService in order to register themselves.
        /// They provide client-specific information about where they are running from, the owner, etc.
        /// It sets up the client for the first time
        /// </summary>
        public String StartConfig(
            string sDomainName, string sUserID, string sPCName, 
            out string sClientID, AOLClientForConfig oRemoteClientObj, bool bCheckout)
        {
            String strError = "";
            sClientID = "";
            try
            {
               // IDs are sequential decimal strings taken from m_NextClientID, which the
               // constructor resets to 1. The first registration after construction gets "1" and
               // leaves the counter at 2, the next gets "2", and so on.
               sClientID = ConfigDLLAppContent.m_NextClientID.ToString();
                ConfigDLLAppContent.m_NextClientID++;
                TheClient oClient = new TheClient();
                oClient.ClientID = sClientID;
                oClient.UserDomain = sDomainName;
                oClient.UserID = sUserID;
                oClient.PCName = sPCName;
                // The process ID is read from the remote client object, so a null oRemoteClientObj
                // throws here and is caught; the client is then not added to CfgCycle.
                oClient.PID = oRemoteClientObj.PID;
                oClient.RemoteClientObj = oRemoteClientObj;
                
                if (bCheckout) ConfigDLLAppContent.m_CurrentOwner = oClient.OwnerName; // the BDService which does not need to checkout license
                // Registration with CfgCycle is the last step, so a client whose setup threw
                // earlier is never added to the list that CfgTimerTick walks.
                CfgCycle.AddAClient(oClient, sClientID);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }
        
        /// <summary>
        /// Called from clients connecting to the BDService or CfgService in order to deregister themselves.
        /// It terminates the instance of the client passed in. 
        /// </summary>
        public void EndConfig(
            string sClientID)
        {            
            // Any exception from CfgCycle.EndConfigForAClient is discarded and nothing is
            // returned, so the caller gets no signal whether sClientID was known.
            try
            {
                CfgCycle.EndConfigForAClient(sClientID);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Has an empty body; a remote call to it that completes tells the client only that the
        /// service object can still be reached.
        /// </summary>
        public void StillALife()
        {
        }

        /// <summary>
        /// Looks up model lMID and returns, as text, the last write time of the model file in its
        /// offline folder, or the FileNotFound resource text when that file is absent. When the
        /// lookup itself fails, its error text becomes the return value. A time, a not-found
        /// message and an error therefore all share the one returned string.
        /// </summary>
        public String GetOffLineModelTime(int lMID)
        {
            String sErr = "";
            String sRet = "";
            Int16 iAPRunType;
            bool bRunModelInRTOMode;
            string sModelName, sOffDir, sOnDir, sObjectToRun, sObjectList;

            // GetModelAttrsByMID fills every out value, including the run type and the offline and
            // online folders that the members below combine with the model name.
            sErr = ConfigDLLAppContent.GetModelAttrsByMID(lMID, out iAPRunType, out bRunModelInRTOMode, out sModelName,
                out sOffDir, out sOnDir, out sObjectToRun, out sObjectList);
            if (sErr != "")
            {
                sRet = sErr;
                sErr = "";
            }
            else if (sModelName == "")
            {
                sErr = AOLLocalization.Properties.Resources.RetrievedModelNameIsEmpty;
            }
            else
            {
                TypeUtils.GetModelType(sModelName);
                string sModelPathName = Path.Combine(sOffDir, sModelName);
                if (File.Exists(sModelPathName))
                    sRet = File.GetLastWriteTime(sModelPathName).ToString();
                else
                    sRet = AOLLocalization.Properties.Resources.FileNotFound;
            }
            return sRet;
        }

        /// <summary>
        /// Follows the same pattern as GetOffLineModelTime but for the variable list database. Its
        /// file name comes from FileFolderUtils.GetVarListDBName for the model's type, AP run type
        /// and name. It is looked for in the online folder sOnDir, not the offline one.
        /// </summary>
        public String GetVarTreeTime(int iMID)
        {
            String sErr = "";
            String sRet = "";
            Int16 iAPRunType;
            bool bRunModelInRTOMode;
            string sModelName, sOffDir, sOnDir, sObjectToRun, sObjectList;
            string sVarListDBPathName, sVarListDBName, sVarListDBType;

            sErr = ConfigDLLAppContent.GetModelAttrsByMID(iMID, out iAPRunType, out bRunModelInRTOMode, out sModelName,
                out sOffDir, out sOnDir, out sObjectToRun, out sObjectList);
            if (sErr != "")
            {
                sRet = sErr;
                sErr = "";
            }
            else if (sModelName == "")
            {
                sErr = AOLLocalization.Properties.Resources.RetrievedModelNameIsEmpty;
            }
            else
            {
                // GetVarListDBName returns the name, path and type separately; only the bare name
                // is used and is joined to sOnDir below.
                sErr = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(sModelName), iAPRunType, sModelName,
                    out sVarListDBPathName, out sVarListDBName, out sVarListDBType);
                if (sErr == "")
                {
                    string sVarDBPathName = Path.Combine(sOnDir, sVarListDBName);
                    if (File.Exists(sVarDBPathName))
                        sRet = File.GetLastWriteTime(sVarDBPathName).ToString();
                    else
                        sRet = AOLLocalization.Properties.Resources.FileNotFound;
                }
            }
            return sRet;
        }

        /// <summary>
        /// Clears the shared m_APInUse flag unconditionally, the same reset the constructor
        /// performs, with no check on who set it.
        /// </summary>
        public void UnlockAP()
        {
            ConfigDLLAppContent.m_APInUse = false;
        }

        /// <summary>
        /// Counts rows for sSQL on the config database. Unlike most members, the count is the
        /// return value and any error goes out through sErr, which is reset to empty first. A
        /// password mismatch returns 0 with the InvalidPassword text, and errors here carry no
        /// Routine suffix.
        /// </summary>
        public int GetRSCount(string sPw, string sSQL, ref string sErr)
        {
            int nCount = 0;
            sErr = "";
            try
            {
                // The password check is an exact, case-sensitive string comparison against
                // m_PwOnServer, the value ProjectPassword stores; on a mismatch the database is
                // not touched.
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    sErr = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        sErr = SQLDBUtils.GetRSCount(ConfigDLLAppContent.GetCfgDBCn(), sSQL, out nCount);
                    }
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
            // nCount starts at 0, so a rejected password returns 0 along with the message in sErr.
            return nCount;
        }

        /// <summary>
        /// sPw is passed through without a check in this method, together with the query text; the
        /// rows and the units table come back as out DataTables, and the timestamp travels by ref.
        /// </summary>
        public String GetAllUnits(string sPw, bool HasOrder, string sSQL, out DataTable rs, out DataTable rsUnits, ref double TimeStamp)
        {
            return ConfigDLLAppContent.GetAllUnits(sPw, HasOrder, sSQL, out rs, out rsUnits, ref TimeStamp);
        }

        /// <summary>
        /// Forwards the field list, first UOM index, order settings and client folder to
        /// ConfigDLLAppContent. The tag view comes back as text in txtTags and the units as a
        /// DataTable, with both timestamps by ref.
        /// </summary>
        public String GetRSForATagsView(string sPw, int iFirstUOMIndex, bool HasOrder, List<String> lstFieldName, ref double[] TimeStamp, Int16 iOrder,
            out string txtTags, ref double UnitsTimeStamp, out DataTable rsUnits, string sClientFolder)
        {
            return ConfigDLLAppContent.GetRSForATagsView(sPw, iFirstUOMIndex, HasOrder, lstFieldName, ref TimeStamp, iOrder,
                out txtTags, ref UnitsTimeStamp, out rsUnits, sClientFolder);
        }

        /// <summary>
        /// Reads tag definitions and the units table together. The tag timestamp array and the
        /// single units timestamp both travel by ref, so the callee can read and update them.
        /// </summary>
        public String GetTagDef(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags, ref double UnitsTimeStamp, out DataTable rsUnits)
        {
            return ConfigDLLAppContent.GetTagDef(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags, ref UnitsTimeStamp, out rsUnits);
        }

        /// <summary>
        /// Same shape as GetTagDef but returns only the tag rows for the average period and frozen
        /// check settings.
        /// </summary>
        public String GetTagAveragePeriodCheckFrozen(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetTagAveragePeriodCheckFrozen(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        /// <summary>
        /// Forwards the order flag, order index and timestamp array unchanged and returns the tag
        /// rows in rs.
        /// </summary>
        public String GetAllTagsSM(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetAllTagsSM(sPw, HasOrder, ref TimeStamp, iOrder, out rs);
        }

        /// <summary>
        /// Runs sSQL as a query on the config database and returns the rows in rs. rs is null when
        /// the password does not match and stays null unless the helper assigns it.
        /// </summary>
        public String GetCliRS(string sPw, string sSQL, out DataTable rs)
        {
            String strError = "";
            rs = null;
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.GetCliRS(ConfigDLLAppContent.GetCfgDBCn(), sSQL, out rs);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Resolves a units name to its row, column and offset through SQLDBUtils. All three outs
        /// start at 0, so a rejected or failed call still returns defined values.
        /// </summary>
        public String GetUnitsInfoByName(string sPw, string sUnitsName, out int lUnitRow, out int lUnitCol, out double Offset)
        {
            String strError = "";
            lUnitRow = 0;
            lUnitCol = 0;
            Offset = 0;
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.GetUnitsInfoByName(ConfigDLLAppContent.GetCfgDBCn(), sUnitsName, out lUnitRow, out lUnitCol, out Offset);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Writes rs back to the database through SQLDBUtils.CommitCliRS, using sSQL. rs is passed
        /// by ref, so the helper may replace the table the caller ends up holding.
        /// </summary>
        public String CommitCliRS(string sPw, string sSQL, ref DataTable rs)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.CommitCliRS(ConfigDLLAppContent.GetCfgDBCn(), sSQL, ref rs);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Like the group of Get... members that follows, this checks no password itself; sPw, the
        /// order settings and the timestamp array go straight to ConfigDLLAppContent, and the rows
        /// come back as a DataTable.
        /// </summary>
        public String GetCimIO(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetCimIO(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        /// <summary>
        /// Forwards unchanged; the timestamp array is passed by ref so the callee can update it.
        /// </summary>
        public String GetFormula(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetFormula(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        public String GetSSD(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetSSD(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        public String GetInit(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetInit(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        public String GetAverage(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetAverage(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        /// <summary>
        /// Returns both the tag rows and the units table, with the units timestamp passed by ref
        /// next to the tag timestamp array.
        /// </summary>
        public String GetValid(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags, ref double UnitsTimeStamp, out DataTable rsUnits)
        {
            return ConfigDLLAppContent.GetValid(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags, ref UnitsTimeStamp, out rsUnits);
        }

        /// <summary>
        /// Forwards unchanged and returns the rows in rsTags.
        /// </summary>
        public String GetTTLinks(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
        {
            return ConfigDLLAppContent.GetTTLinks(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
        }

        /// <summary>
        /// Same parameter shape as GetValid: tag rows plus the units table, each with its own
        /// timestamp.
        /// </summary>
        public String GetManual(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsTags, ref double UnitsTimeStamp, out DataTable rsUnits)
        {
            return ConfigDLLAppContent.GetManual(sPw, HasOrder, ref TimeStamp, iOrder, out rsTags, ref UnitsTimeStamp, out rsUnits);
        }

        /// <summary>
        /// Removes model lMID's variable list database file from its online folder when it exists;
        /// a file that is already gone is not an error. If the lookup gives an empty model name,
        /// the FailedToRetrieveModelName text is returned and nothing is deleted.
        /// </summary>
        public String DeleteModelVarDB(int lMID)
        {
            Int16 iAPRunType;
            bool bRunModelInRTOMode;
            string sModelName = "";
            string sOffDir, sOnDir, sObjectToRun, sObjectList;
            string sVarListDBPathName, sVarListDBName, sVarListDBType;
            String sErr = "";
            try
            {
                sErr = ConfigDLLAppContent.GetModelAttrsByMID(lMID, out iAPRunType, out bRunModelInRTOMode, out sModelName,
                    out sOffDir, out sOnDir, out sObjectToRun, out sObjectList);
                // The model name decides the next step here, before the lookup's own error text is
                // considered.
                if (sModelName == "")
                {
                    sErr = AOLLocalization.Properties.Resources.FailedToRetrieveModelName;
                }
                else
                {
                    sErr = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(sModelName), iAPRunType, sModelName,
                        out sVarListDBPathName, out sVarListDBName, out sVarListDBType);
                    if (sErr == "")
                    {
                        // The file name comes from GetVarListDBName for the model's type and run
                        // type and sits in sOnDir, the same place GetVarTreeTime reads its time
                        // from.
                        string sVarDBPathName = Path.Combine(sOnDir, sVarListDBName);
                        if (File.Exists(sVarDBPathName)) File.Delete(sVarDBPathName);
                    }
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sErr.Length > 0) sErr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sErr;
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent.ClearHistRoot for model lMID and returns its result
        /// unchanged.
        /// </summary>
        public String ClearHist(int lMID)
        {
            return ConfigDLLAppContent.ClearHistRoot(lMID);
        }

        /// <summary>
        /// Returns the file list for model lMID's online folder as one string from
        /// ConfigDLLAppContent.
        /// </summary>
        public String GetXFilesInOnDir(int lMID, out string sXFiles)
        {
            return ConfigDLLAppContent.GetXFilesInOnDir(lMID, out sXFiles);
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent.RpXDiff. The spec and value difference texts come back
        /// by ref, and MaxValDiff and bGenFile are passed through unchanged.
        /// </summary>
        public String GetXDiff(string inXFName, string outXFName, bool bGenFile, string dffFName, int lMID, int MaxValDiff, ref string SpecDiffs, ref string ValDiffs)
        {
            return ConfigDLLAppContent.RpXDiff(inXFName, outXFName, bGenFile, dffFName, lMID, MaxValDiff, ref SpecDiffs, ref ValDiffs);
        }

        /// <summary>
        /// Returns the custom units table; dTime travels by ref with it.
        /// </summary>
        public String GetCustomUnits(string sPw, out DataTable rsUnits, ref double dTime)
        {
            return ConfigDLLAppContent.GetCustomUnits(sPw, out rsUnits, ref dTime);
        }

        /// <summary>
        /// Returns the tag list together with its timestamp array by ref.
        /// </summary>
        public String GetTagList(string sPw, out DataTable rsTags, ref double[] TimeStamp)
        {
            return ConfigDLLAppContent.GetTagList(sPw, out rsTags, ref TimeStamp);
        }

        /// <summary>
        /// Same shape as GetAllUnits, forwarding the query text and returning the rows and the
        /// units table.
        /// </summary>
        public String GetUnitsByType(string sPw, bool HasOrder, string sSQL, out DataTable rs, out DataTable rsUnits, ref double TimeStamp)
        {
            return ConfigDLLAppContent.GetUnitsByType(sPw, HasOrder, sSQL, out rs, out rsUnits, ref TimeStamp);
        }

        /// <summary>
        /// Executes one non-query command. Only after it succeeds does it record the current time
        /// against index iIndex through AOLSystemHelper.SetCfgTimeStampByIndex and return that time
        /// in TimeStamp.
        /// </summary>
        public String CommitChange(string sPw, Int16 iIndex, string sCommand, ref double TimeStamp)
        {
            String strError = "";
            try
            {
                // Reset first, so a rejected or failed call reports 0 instead of the caller's old
                // stamp.
                TimeStamp = 0;
                strError = "";
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), sCommand);
                    }
                    if (strError == "")
                    {
                        // ToOADate gives days as the whole part and the time of day as the
                        // fraction, so a change made at 6 pm yields a value ending in .75.
                        TimeStamp = DateTime.Now.ToOADate();
                        // Stamping happens after the lock is released and only when
                        // ExecuteNonQuery returned an empty string.
                        AOLSystemHelper.SetCfgTimeStampByIndex(iIndex, TimeStamp);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Runs one SQL statement and, on success, gives every index in arrIndex the same
        /// timestamp, so tables changed together share one stamp. An empty array stamps nothing,
        /// and a null array throws inside the try after the SQL has already run.
        /// </summary>
        public String CommitChanges(string sPw, string sSQL, Int16[] arrIndex)
        {
            String strError = "";
            try
            {
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), sSQL);
                    }
                    if (strError == "")
                    {
                        // One time value is taken before the loop so all indexes receive exactly
                        // the same stamp, not ones that drift by microseconds.
                        double dNow = DateTime.Now.ToOADate();
                        // Indexes are stamped in array order; duplicates simply set the same index
                        // twice with the same value.
                        for (int i = 0; i < arrIndex.Length; i++)
                        {
                            AOLSystemHelper.SetCfgTimeStampByIndex(arrIndex[i], dNow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Returns the model list and its timestamp array from ConfigDLLAppContent; the password
        /// goes through unchecked here.
        /// </summary>
        public String GetModelList(string sPw, out DataTable rs, ref double[] TimeStamp)
        {
            return ConfigDLLAppContent.GetModelList(sPw, out rs, ref TimeStamp);
        }

        /// <summary>
        /// Forwards order settings and the timestamp array, and returns the model selector rows.
        /// </summary>
        public String GetModelSelector(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetModelSelector(sPw, HasOrder, ref TimeStamp, iOrder, out rs);
        }

        /// <summary>
        /// Returns the variable list rows with their timestamp array by ref.
        /// </summary>
        public String GetVarList(string sPw, out DataTable rs, ref double[] TimeStamp)
        {
            return ConfigDLLAppContent.GetVarList(sPw, out rs, ref TimeStamp);
        }

        /// <summary>
        /// Builds the variables view from the field list, starting at iFirstUOMIndex. The variable
        /// text comes back as a string, and the units, tag and model tables each come back with
        /// their own timestamp.
        /// </summary>
        public String GetRSForAVariablesView(string sPw, int iFirstUOMIndex, bool HasTagReference, bool HasOrder, Int16 iOrder, List<String> lstFieldName,
            ref double[] TimeStamp, out string sVariableTexts, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels, string sClientFolder)
        {
            return ConfigDLLAppContent.GetRSForAVariablesView(sPw, iFirstUOMIndex, HasTagReference, HasOrder, iOrder, lstFieldName,
                ref TimeStamp, out sVariableTexts, ref UnitsTimeStamp, out rsUnits, ref TagTS, out rsTags, ref ModelTS, out rsModels, sClientFolder);
        }

        /// <summary>
        /// This and the following GetVarG... members share one shape: the variable rows plus units,
        /// tags and models tables, each paired with a timestamp that travels by ref.
        /// </summary>
        public String GetVarGSpec(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGSpec(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetVarGBackUp(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGBackUp(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref ModelTS, out rsModels);
        }

        public String GetVarGBounds(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGBounds(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetVarGOptIn(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGOptIn(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetVarGOptOut(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGOptOut(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetVarGDMCPSPEC(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGDMCPSPEC(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetVarGMisc(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVarGMisc(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        public String GetInSimulatorVarDef(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetInSimulatorVarDef(sPw, HasOrder, iOrder, ref TimeStamp, out rs, ref UnitsTimeStamp, out rsUnits,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        /// <summary>
        /// Passes false for the two flags that sit just before the tag and model timestamp arrays
        /// in ConfigDLLAppContent.GetVTLinks.
        /// </summary>
        public String GetVTLinks(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetVTLinks(sPw, HasOrder, iOrder, ref TimeStamp, out rs,
                false, ref TagTS, out rsTags, false, ref ModelTS, out rsModels);
        }

        /// <summary>
        /// Same shape as GetVTLinks without the two flags.
        /// </summary>
        public String GetTVMapSum(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs,
            ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            return ConfigDLLAppContent.GetTVMapSum(sPw, HasOrder, iOrder, ref TimeStamp, out rs,
                ref TagTS, out rsTags, ref ModelTS, out rsModels);
        }

        /// <summary>
        /// Returns the setup rows; Changed and TimeStamp arrays travel by ref so the callee can
        /// mark which parts changed.
        /// </summary>
        public String GetSetup(string sPw, ref bool[] Changed, ref double[] TimeStamp, out DataTable rs)
        {
            return ConfigDLLAppContent.GetSetup(sPw, ref Changed, ref TimeStamp, out rs);
        }

        /// <summary>
        /// Reads only the named setup fields, with arrIndex pairing each field to its timestamp
        /// slot and arrChanged reporting changes.
        /// </summary>
        public String GetSetupForPlantData(string sPw, string[] arrFieldName, Int16[] arrIndex, ref bool[] arrChanged, ref double[] arrTimeStamp, out DataTable rs)
        {
            return ConfigDLLAppContent.GetSetupForPlantData(sPw, arrFieldName, arrIndex, ref arrChanged, ref arrTimeStamp, out rs);
        }

        /// <summary>
        /// Reads one table chosen by Table_ID; rs is by ref, so the callee may replace the caller's
        /// table.
        /// </summary>
        public String GetTable(string sPw, int Table_ID, ref bool[] Changed, ref double[] TimeStamp, ref DataTable rs)
        {
            return ConfigDLLAppContent.GetTable(sPw, Table_ID, ref Changed, ref TimeStamp, ref rs);
        }

        /// <summary>
        /// Reads several whole tables at once, with a parallel array of per-table error texts in
        /// sErr.
        /// </summary>
        public String GetWholeTables(string sPw, ref DataTable[] rs, ref double[] TimeStamp, ref string[] sErr)
        {
            return ConfigDLLAppContent.GetWholeTables(sPw, ref rs, ref TimeStamp, ref sErr);
        }

        /// <summary>
        /// Reads one named table sorted by sOrderFld, with iIndex selecting its timestamp slot.
        /// </summary>
        public String GetWholeTable(string sPw, string TableName, Int16 iIndex, string sOrderFld, out DataTable rs, ref double TimeStamp)
        {
            return ConfigDLLAppContent.GetWholeTable(sPw, TableName, iIndex, sOrderFld, out rs, ref TimeStamp);
        }

        /// <summary>
        /// Loads new tag rows from the NewTags text through
        /// SQLDBUtils.AddNewRsFromContentStringViaCN. It hands over ProjectTopDir, the
        /// AOLConstants.StringSemicolon separator, SchemaIni, the text table name "Tags.txt", the
        /// content, the target "Tags (TagName)" and the column list "SELECT TagName".
        /// </summary>
        public String AddNewTags(string sPw, string SchemaIni, string NewTags)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        // The whole load runs under one lock hold, so no other database call in
                        // this class can run while the rows are inserted.
                        strError = SQLDBUtils.AddNewRsFromContentStringViaCN(ConfigDLLAppContent.GetCfgDBCn(), AppContentBase.ProjectTopDir,
                            AOLConstants.StringSemicolon, SchemaIni, "Tags.txt", NewTags, "Tags (TagName)", "SELECT TagName");
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Runs the whole array of commands on the config database within one lock hold, so no
        /// other database call in this class runs between them.
        /// </summary>
        public String ExecuteCommands(string sPw, string[] arrCommand)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ExecuteCommands(ConfigDLLAppContent.GetCfgDBCn(), arrCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Like ExecuteCommands, but iStart and iStop are handed to SQLDBUtils.ExecuteCommandsEx to
        /// bound which part of arrCommand it runs.
        /// </summary>
        public String ExecuteCommandsEx(string sPw, string[] arrCommand, int iStart, int iStop)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ExecuteCommandsEx(ConfigDLLAppContent.GetCfgDBCn(), arrCommand, iStart, iStop);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Counts rows for sSQL and returns the count through nRsCount, with the error as the
        /// return value, the reverse arrangement of GetRSCount.
        /// </summary>
        public String CountRs(string sPw, string sSQL, out int nRsCount)
        {
            String strError = "";
            // Starting at -1 means a rejected password leaves -1, which cannot be a real row
            // count.
            nRsCount = -1;
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.CountRs(ConfigDLLAppContent.GetCfgDBCn(), sSQL, out nRsCount);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Executes sSQL and updates no table timestamps, unlike CommitChange and CommitChanges.
        /// </summary>
        public String ExecuteNonQuery(string sPw, string sSQL)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), sSQL);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Checks the password here, then passes sCommand, bSetTS and the index and timestamp
        /// arrays to ConfigDLLAppContent.ExecuteCommand.
        /// </summary>
        public String ExecuteCommand(string sPw, string sCommand, bool bSetTS, ref Int16[] arrIndex, ref double[] arrTimestamp)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    // No lock is taken in this method; locking is left to the ConfigDLLAppContent
                    // call.
                    strError = ConfigDLLAppContent.ExecuteCommand(sCommand, bSetTS, ref arrIndex, ref arrTimestamp);
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Forwards the password and both arrays by ref to ConfigDLLAppContent without checking the
        /// password here.
        /// </summary>
        public String ExecuteCmdsWithTS(string sPw, ref string[] arrCmd, ref Int16[] iIndex)
        {
            return ConfigDLLAppContent.ExecuteCmdsWithTS(sPw, ref arrCmd, ref iIndex);
        }

        /// <summary>
        /// Supplies ProjectTopDir in addition to the caller's table file, schema and client folder.
        /// </summary>
        public String RenameTags(string sPw, ref string[] arrCommand, string TableFName, string sTableContent, string SchemaIni, string ClientFolderName, int nItem)
        {
            return ConfigDLLAppContent.RenameTags(sPw, ref arrCommand, AppContentBase.ProjectTopDir, TableFName, sTableContent, SchemaIni, ClientFolderName, nItem);
        }

        public String GetTagRefs(string sPw, string[] arrCommand, string TableFName, string sTableContent, string SchemaIni, string ClientFolderName, out DataTable rs, int nTags)
        {
            return ConfigDLLAppContent.GetTagRefs(sPw, arrCommand, TableFName, sTableContent, SchemaIni, ClientFolderName, out rs, nTags);
        }

        /// <summary>
        /// Supplies ProjectTopDir and passes the total and deleted tag counts unchanged.
        /// </summary>
        public String DeleteTags(string sPw, string TableFName, string sTableContent, string SchemaIni, string ClientFolderName, int nTags, int nTagsDel)
        {
            return ConfigDLLAppContent.DeleteTags(sPw, AppContentBase.ProjectTopDir, TableFName, sTableContent, SchemaIni, ClientFolderName, nTags, nTagsDel);
        }

        /// <summary>
        /// Passes a constant true as the first argument and ProjectTopDir as the base folder, with
        /// all caller values unchanged.
        /// </summary>
        public String Table2TxtFile(string sPw, string sTableName, string sSchemaIni, string sCommand, string sClientFolderName, string sFileContentHeader)
        {
            return ConfigDLLAppContent.Table2TxtFileForConfigDB(true, sPw, sTableName, sSchemaIni, sCommand, sClientFolderName, AppContentBase.ProjectTopDir, sFileContentHeader);
        }

        /// <summary>
        /// Exports the listed tables into one text string using sDelimiter, with ProjectTopDir
        /// supplied as the base folder.
        /// </summary>
        public String GetWholeDump(string sPw, string ClientFolderName, ref string[] arrTable, string sDelimiter, out string textDB)
        {
            return ConfigDLLAppContent.GetWholeDump(sPw, ClientFolderName, ref arrTable, sDelimiter, AppContentBase.ProjectTopDir, out textDB);
        }

        public String GetDump(string sPw, string ClientFolderName, string TableName, string sDelimiter, out string textTable)
        {
            return ConfigDLLAppContent.GetDump(sPw, ClientFolderName, TableName, sDelimiter, out textTable);
        }

        /// <summary>
        /// Restores a whole-project dump into the config database using ProjectTopDir. The outs
        /// report fields, record counts, the RTO model name, setup fields to move into models,
        /// several migration flags and the dump's build number; later members such as
        /// AddMissingCRJXRecordsPostImport and UpdateModelsForFieldsMigratedFromSetup take some of
        /// them as input.
        /// </summary>
        public String PutWholeDump(string sPw, string ClientFolderName, ref string[] arrTable, string textDB, string sDelimiter, string sVer, string sCultureOfDataSource,
            out string[] arrFlds, ref int[] arrRSCount, out string sRTOModelName, out List<Tuple<string, string>> lstFieldNameValueFromSetupToModels,
            out bool bCurVerMigrationOn, out bool bNeedToAddMIDToCRJX, out bool bNeedToSplitSigTIDs, out int iBuildNumberInDump)
        {
            return ConfigDLLAppContent.PutWholeDump(sPw, ClientFolderName, arrTable, textDB, AppContentBase.ProjectTopDir, sDelimiter, sVer, sCultureOfDataSource,
                out arrFlds, ref arrRSCount, out sRTOModelName, out lstFieldNameValueFromSetupToModels,
                out bCurVerMigrationOn, out bNeedToAddMIDToCRJX, out bNeedToSplitSigTIDs, out iBuildNumberInDump);
        }

        /// <summary>
        /// Loads one table from FileContent; the field arrays travel by ref so the callee can
        /// report which fields and data types it loaded.
        /// </summary>
        public String PutDump(string sPw, string sWorkDirTop, string ClientFolderName, string TableName, string sDelimiter, string FileContent, string sVer,
            ref string[] arrFld, ref string[] arrFldToLoad, ref string[] arrDTypeToLoad)
        {
            return ConfigDLLAppContent.PutDump(sPw, sWorkDirTop, ClientFolderName, TableName, sDelimiter, FileContent, sVer,
                ref arrFld, ref arrFldToLoad, ref arrDTypeToLoad);
        }

        /// <summary>
        /// Forwards the password and the name to use for dimensionless units to
        /// ConfigDLLAppContent.
        /// </summary>
        public String FixPhysicalDisplayNameForTags(string sPw, string sNameForDimensionless)
        {
            return ConfigDLLAppContent.FixPhysicalDisplayNameForTags(sPw, sNameForDimensionless);
        }

        public String SetOutToIMSToYes(string sPw, List<String> lstTagName)
        {
            return ConfigDLLAppContent.SetOutToIMSToYes(sPw, lstTagName);
        }

        public String SetOutToIMSToNo(string sPw, List<String> lstTagName)
        {
            return ConfigDLLAppContent.SetOutToIMSToNo(sPw, lstTagName);
        }

        public String SetADSAValidatedToValid(string sPw, List<String> lstTagName)
        {
            return ConfigDLLAppContent.SetADSAValidatedToValid(sPw, lstTagName);
        }

        /// <summary>
        /// dicTableFieldsToLoad defaults to null, and the choice of fields is then left to
        /// ConfigDLLAppContent.Files2TextTables.
        /// </summary>
        public String Files2TextTables(string sVer, string sDelimiter, string sPw, ref string[] arrTable, ref string[] arrSchemaIni, ref string[] arrCommand,
            ref int[] arrRSCount, string ClientFolderName, bool bIsTextTable, Dictionary<string, List<string>> dicTableFieldsToLoad = null)
        {
            return ConfigDLLAppContent.Files2TextTables(sVer, sDelimiter, sPw, ref arrTable, ref arrSchemaIni, ref arrCommand,
                ref arrRSCount, ClientFolderName, bIsTextTable, dicTableFieldsToLoad);
        }

        /// <summary>
        /// Has no try/catch, so exceptions from SQLDBUtils.ConfirmRSCountsByCN reach the caller.
        /// The password is passed on to the helper rather than checked here.
        /// </summary>
        public String ConfirmRSCount(string sVer, string sPw, string[] arrTable, int[] arrRSCount, bool bIsTextTable)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.ConfirmRSCountsByCN(ConfigDLLAppContent.GetCfgDBCn(), sVer, sPw, arrTable, arrRSCount, bIsTextTable);
            }
        }

        /// <summary>
        /// Returns the offline folder listing of model lMID as parallel name and type strings.
        /// </summary>
        public String GetOfflineContent(int lMID, out string sNames, out string sTypes)
        {
            return ConfigDLLAppContent.GetOfflineContent(lMID, out sNames, out sTypes);
        }

        /// <summary>
        /// Lists sDir as given, not relative to ProjectTopDir; bIgnoreSubFolder is passed through
        /// unchanged.
        /// </summary>
        public String GetFolderContents(string sDir, out string sNames, out string sTypes, bool bIgnoreSubFolder)
        {
            return FileFolderUtils.GetFolderContents(sDir, out sNames, out sTypes, bIgnoreSubFolder);
        }

        /// <summary>
        /// Queries model lMID's variable database rather than the config database, so no config
        /// lock is taken here.
        /// </summary>
        public String GetCliRsFromVarDB(int lMID, string sSQL, out DataTable rs)
        {
            return ConfigDLLAppContent.GetCliRsFromVarDB(lMID, sSQL, out rs);
        }

        /// <summary>
        /// Reports the variable database's time, whether it exists and its block and variable
        /// counts; the counts travel by ref.
        /// </summary>
        public String GetVDBInfo(int lMID, ref DateTime VarDBTime, out bool bVarDBExist, ref int numBlock, ref int numVar)
        {
            return ConfigDLLAppContent.GetVDBInfo(lMID, ref VarDBTime, out bVarDBExist, ref numBlock, ref numVar);
        }

        /// <summary>
        /// Runs under the database lock and supplies the project name and the server password
        /// itself, so the caller sends no password. CID is passed through, and the result count
        /// comes back in nFound with the report in sRpt.
        /// </summary>
        public String CC(string ClientFolderName, Int16 CID, bool bDoFix, out int nFound, out string sRpt)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.CC(AppContentBase.ProjectName, ConfigDLLAppContent.GetCfgDBCn(), ConfigDLLAppContent.m_PwOnServer,
                    ClientFolderName, CID, bDoFix, out nFound, out sRpt);
            }
        }

        /// <summary>
        /// Looks up an ID by name in TableName; sName is an object and sOpr and bRotate are passed
        /// through unchanged.
        /// </summary>
        public String GetIDByNameEx(string TableName, string IDField, string NameField, object sName, string sOpr, bool bRotate, ref int lID)
        {
            return ConfigDLLAppContent.GetIDByNameEx(TableName, IDField, NameField, sName, sOpr, bRotate, ref lID);
        }

        /// <summary>
        /// Supplies ProjectTopDir as the folder for the text table.
        /// </summary>
        public String TagValFromTextTable(string sPw, bool HasValue, bool HasValQual)
        {
            return ConfigDLLAppContent.TagValFromTextTable(sPw, HasValue, HasValQual, AppContentBase.ProjectTopDir);
        }

        /// <summary>
        /// Returns config and client process information as two strings from CfgCycle.
        /// </summary>
        public String GetProcInfo(out string sConfig, out string sClients)
        {
            return CfgCycle.GetProcInfo(out sConfig, out sClients);
        }

        /// <summary>
        /// Returns the bool from the FileFolderUtils overload that takes the path first;
        /// GetAppSettings uses a different overload, with the encoding first, that returns an error
        /// string.
        /// </summary>
        public bool GetFileContentWithEncoding(string sPathName, Encoding xEncoding, out string sFileContent)
        {
            return FileFolderUtils.GetFileContentWithEncoding(sPathName, xEncoding, out sFileContent);
        }

        /// <summary>
        /// Reads a file named relative to ProjectTopDir; for example, sName "Reports\a.txt" reads
        /// "&lt;ProjectTopDir&gt;\Reports\a.txt".
        /// </summary>
        public String GetFileContentFromProjectTopDir(string sName, out string sFileContent)
        {
            string sPathName;
            String strError = "";
            sFileContent = "";
            try
            {
                // Path.Combine adds a separator only when needed, so sName should not start with
                // one.
                sPathName = Path.Combine(AppContentBase.ProjectTopDir, sName);
                // A false result becomes the FailedToGetFileContentPossiblyDoesNotExist text with
                // the full path filled in, so the message names the exact file tried.
                if (!FileFolderUtils.GetFileContent(sPathName, out sFileContent))
                    strError = String.Format(AOLLocalization.Properties.Resources.FailedToGetFileContentPossiblyDoesNotExist, sPathName);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Writes FileContent to a ProjectTopDir-relative path. Unlike PutContentToProjFolder, it
        /// wraps the call with exception handling and the routine suffix.
        /// </summary>
        public String PutFileContentToProjectTopDir(string sName, string FileContent)
        {
            String strError = "";
            try
            {
                strError = FileFolderUtils.PutFileContent(Path.Combine(AppContentBase.ProjectTopDir, sName), FileContent);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// An empty sDir lists ProjectTopDir itself; otherwise sDir is combined onto it. The five
        /// outs are filled by FileFolderUtils.GetFolderContentsEx.
        /// </summary>
        public String GetFileInfoInProjFolder(string sDir, out string sNames, out string sSizes, out string sTypes, out string sDates, out string sFolderFlags)
        {
            string sFolder;
            // A null sDir fails this comparison and reaches Path.Combine, which throws
            // ArgumentNullException; there is no catch here.
            if (sDir == "")
                sFolder = AppContentBase.ProjectTopDir;
            else
                sFolder = Path.Combine(AppContentBase.ProjectTopDir, sDir);
            return FileFolderUtils.GetFolderContentsEx(sFolder, out sNames, out sSizes, out sTypes, out sDates, out sFolderFlags);
        }

        /// <summary>
        /// No exception handling here, so errors from Path.Combine or PutFileContent reach the
        /// caller.
        /// </summary>
        public String PutContentToProjFolder(string sPathName, string FileContent)
        {
            return FileFolderUtils.PutFileContent(Path.Combine(AppContentBase.ProjectTopDir, sPathName), FileContent);
        }

        /// <summary>
        /// Uses sDataFilePathName as given, not relative to ProjectTopDir.
        /// </summary>
        public String DeleteSQLDBFiles(string sDataFilePathName)
        {
            return FileFolderUtils.DeleteSQLDBFiles(sDataFilePathName);
        }

        /// <summary>
        /// Also takes an absolute path as given, unlike the ...InProjFolder members below that
        /// prefix ProjectTopDir.
        /// </summary>
        public String DeleteFileIfExists(string sPathName)
        {
            return FileFolderUtils.DeleteFileIfExists(sPathName);
        }

        /// <summary>
        /// This and the next three members combine sPathName onto ProjectTopDir before acting on a
        /// file or folder there.
        /// </summary>
        public String DeleteAFileInProjFolder(string sPathName)
        {
            return FileFolderUtils.DeleteAFile(Path.Combine(AppContentBase.ProjectTopDir, sPathName));
        }

        public String ClearAFileInProjFolder(string sPathName)
        {
            return FileFolderUtils.ClearAFile(Path.Combine(AppContentBase.ProjectTopDir, sPathName));
        }

        public String DeleteFilesInAFolder(string sPathName)
        {
            return FileFolderUtils.DeleteFilesInAFolder(Path.Combine(AppContentBase.ProjectTopDir, sPathName));
        }

        public String DeleteAFolder(string sPathName)
        {
            return FileFolderUtils.DeleteAFolder(Path.Combine(AppContentBase.ProjectTopDir, sPathName));
        }

        /// <summary>
        /// Path.Combine over a one-element array returns ProjectTopDir itself, which is passed to
        /// the helper together with strArrPaths.
        /// </summary>
        public String PathAutoComplete(string sInitialPath, params string[] strArrPaths)
        {
            return FileFolderUtils.PathAutoComplete(Path.Combine(new string[] { AppContentBase.ProjectTopDir }), strArrPaths);
        }

        /// <summary>
        /// Passes the current project name along with sVer.
        /// </summary>
        public String ClearConfig(string sVer)
        {
            return ConfigDLLAppContent.ClearConfig(sVer, AppContentBase.ProjectName);
        }

        public String GetFileDataSizeInProjFolder(string sFPathName, out string sDate, out string sSize)
        {
            return FileFolderUtils.GetFileDataSize(Path.Combine(AppContentBase.ProjectTopDir, sFPathName), out sDate, out sSize);
        }

        /// <summary>
        /// Uses sFilePathName as given; the file time comes back through dt.
        /// </summary>
        public String GetFileDateTime(string sFilePathName, out DateTime dt)
        {
            return FileFolderUtils.GetFileDateTime(sFilePathName, out dt);
        }

        /// <summary>
        /// The data file path is ProjectTopDir combined with FileNames.RunInfoDataFileName, and the
        /// text table name is the constant "TagVals.txt".
        /// </summary>
        public String TagValsTxt2Table(string sPw, string sSchemaIni, string sSQL, int nRsCount, string ClientFolderName, ref string sRpt)
        {
            return ConfigDLLAppContent.TagValsTxt2Table(sPw, Path.Combine(AppContentBase.ProjectTopDir, FileNames.RunInfoDataFileName),
                sSchemaIni, sSQL, nRsCount, ClientFolderName, "TagVals.txt", ref sRpt);
        }

        /// <summary>
        /// Commits sSQLCommit and checks the result with sSQLConfirm, passing nCountLeft as well.
        /// Both steps happen inside one lock hold, so no other database call in this class runs
        /// between them.
        /// </summary>
        public String ChangeAndConfirm(string sPw, string sSQLCommit, string sSQLConfirm, int nCountLeft)
        {
            String strError = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                }
                else
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        strError = SQLDBUtils.ChangeAndConfirm(ConfigDLLAppContent.GetCfgDBCn(), sSQLCommit, sSQLConfirm, nCountLeft);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Supplies both the config work folder and ProjectTopDir as base folders for the source
        /// and destination directories.
        /// </summary>
        public String MoveFile(string sPw, string sSrcDir, string sDesDir, string sSrcFileName, string sDesFileName)
        {
            return ConfigDLLAppContent.MoveFile(sPw, ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, AppContentBase.ProjectTopDir,
                sSrcDir, sDesDir, sSrcFileName, sDesFileName);
        }

        /// <summary>
        /// Copies with paths as given; bOverride is passed through unchanged.
        /// </summary>
        public String CopyFile(string sSrcFilePathName, string sDesFilePathName, bool bOverride)
        {
            return ConfigDLLAppContent.CopyFile(sSrcFilePathName, sDesFilePathName, bOverride);
        }

        public String CheckDir(string sFolderPathName)
        {
            return FileFolderUtils.CheckDir(sFolderPathName);
        }

        /// <summary>
        /// This and the next two members supply ProjectTopDir as the base for the relative name and
        /// pass the password on.
        /// </summary>
        public String FolderExists(string sPw, string sFolderName, out bool bExists)
        {
            return ConfigDLLAppContent.FolderExists(sPw, AppContentBase.ProjectTopDir, sFolderName, out bExists);
        }

        public String CreateFolder(string sPw, string sFolderName)
        {
            return ConfigDLLAppContent.CreateFolder(sPw, AppContentBase.ProjectTopDir, sFolderName);
        }

        public String FileExists(string sPw, string sPathName, out bool bExists)
        {
            return ConfigDLLAppContent.FileExists(sPw, AppContentBase.ProjectTopDir, sPathName, out bExists);
        }

        /// <summary>
        /// Picks the report routine from the shape of sXIDs. Text containing
        /// AOLConstants.StringSemicolon, or a single value that parses as a number, goes to
        /// RpPrmInpNew; anything else goes to RpPrmInp. With a semicolon separator, "12;15" and
        /// "42" both take the new path, while "abc" takes the old one.
        /// </summary>
        public String RpPrmInp(string sClientFolderName, ref string sXIDs, ref string sFileContent)
        {
            bool bNewFormat = false;
            String sRet = "";
            // A null sXIDs throws here, and with no try/catch the exception reaches the caller.
            if (sXIDs.IndexOf(AOLConstants.StringSemicolon) >= 0)
            {
                bNewFormat = true;
            }
            else
            {
                double dXID;
                // double.TryParse uses the current thread culture, so which decimal and group
                // separators count as numeric depends on this thread's culture.
                bNewFormat = double.TryParse(sXIDs, out dXID);
            }
            if (bNewFormat)
                sRet = ConfigDLLAppContent.RpPrmInpNew(sClientFolderName, ref sXIDs, ref sFileContent);
            else
                sRet = ConfigDLLAppContent.RpPrmInp(sClientFolderName, ref sXIDs, ref sFileContent);
            return sRet;
        }

        /// <summary>
        /// Returns the form rows with the order settings and timestamp array passed through.
        /// </summary>
        public String GetFormList(string sPw, bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsForms)
        {
            return ConfigDLLAppContent.GetFormList(sPw, HasOrder, ref TimeStamp, iOrder, out rsForms);
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent and returns its result unchanged.
        /// </summary>
        public String SetConfigDBChangeTimeStamp()
        {
            return ConfigDLLAppContent.SetConfigDBChangeTimeStamp();
        }

        /// <summary>
        /// Records a change entry with user, PC, application and message text.
        /// </summary>
        public String LogChange(string UserName, string PCName, string AppName, string sMsg)
        {
            return ConfigDLLAppContent.LogChange(UserName, PCName, AppName, sMsg);
        }

        /// <summary>
        /// Returns the service machine's local time; GetServiceTime returns the same clock as an
        /// OLE Automation double.
        /// </summary>
        public DateTime CurrentTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Returns one variable's data for lMID and lVID; the X file arrays report which files are
        /// required and which exist.
        /// </summary>
        public String GetAXVarData(string sPw, int lMID, int lVID, string sFoldersIn, ref bool[] arrXFileRequired, ref bool[] arrXFileExists, ref string sMisc, ref string sRes)
        {
            return ConfigDLLAppContent.GetAXVarData(sPw, lMID, lVID, sFoldersIn, ref arrXFileRequired, ref arrXFileExists, ref sMisc, ref sRes);
        }

        /// <summary>
        /// Paged variant: lStartRow and lEndRow travel by ref, together with sort field and
        /// direction.
        /// </summary>
        public String GetXVarData(string sPw, string ClientFolderName, int lMID, string sFoldersIn, ref int lStartRow, ref int lEndRow, string sOrder, string sOrderDir,
            ref bool[] arrXFileRequired, ref bool[] arrXFileExists, ref string sMisc, ref string sRes)
        {
            return ConfigDLLAppContent.GetXVarData(sPw, ClientFolderName, lMID, sFoldersIn, ref lStartRow, ref lEndRow, sOrder, sOrderDir,
                ref arrXFileRequired, ref arrXFileExists, ref sMisc, ref sRes);
        }

        /// <summary>
        /// Passes this object to ConfigDLLAppContent.OffToOnForAllModels with the caller's options.
        /// The callback agent travels by ref, and the results come back in three dictionaries with
        /// string keys.
        /// </summary>
        public String OffToOnForAllModels(string ClientFolderName, bool DoCopy, bool CheckDanglingVar, short iVarListFlag,
                                   ref ICallBackAgent xObj, 
                                   out Dictionary<string, Tuple<String, Int16>> dicModelNameUModelNameModelTypeMap,
                                   out Dictionary<string, List<string>> dicModelNameUPathToAIBlockMap, 
                                   out Dictionary<string, List<string>> dicModelNameUAIBlockCfgXMLMap)
        {
            return ConfigDLLAppContent.OffToOnForAllModels(this, ClientFolderName, DoCopy, CheckDanglingVar, iVarListFlag, ref xObj, 
                out dicModelNameUModelNameModelTypeMap, out dicModelNameUPathToAIBlockMap, out dicModelNameUAIBlockCfgXMLMap);
        }
        
        /// <summary>
        /// Every argument is by ref, so the callee can replace the password, the query array, the
        /// result tables and sIO.
        /// </summary>
        public String GetRSArray(ref string sPw, ref string[] arrSQL, 
            ref DataTable[] arrRs, ref string sIO)
        {
            return ConfigDLLAppContent.GetRSArray(ref sPw, ref arrSQL, ref arrRs, ref sIO);
        }
        /// <summary>
        /// Passes both the caller's password and m_PwOnServer on, so the comparison happens inside
        /// ConfigDLLAppContent; RenameCIMIODevice below does the same.
        /// </summary>
        public String GetCIMIODeviceInDB(string sPwIn, out string sOut)
        {
            return ConfigDLLAppContent.GetCIMIODeviceInDB(sPwIn, ConfigDLLAppContent.m_PwOnServer, out sOut);
        }
        public String RenameCIMIODevice(string sPw, string sCurrentDeviceName, string sNewDeviceName)
        {
            return ConfigDLLAppContent.RenameCIMIODevice(sPw, ConfigDLLAppContent.m_PwOnServer, sCurrentDeviceName, sNewDeviceName);
        }

        /// <summary>
        /// This and the next three members pass AppContentBase.ProjectName ahead of the caller's
        /// arguments.
        /// </summary>
        public String GetModelVariableList(string sPw, int iMID, string sPrefix, string sVNameFilter, AOLSpecEnum iSpecType, int iUnitRow, string sClientFolderName,
                                           out string sFileContent)
        {
            return ConfigDLLAppContent.GetModelVariableList(AppContentBase.ProjectName, sPw, iMID, sPrefix, sVNameFilter, iSpecType,
                                                            iUnitRow, sClientFolderName, out sFileContent);
        }

        public String GetModelVariableInitialInfo(string sPw, int iMID, ModelTypeEnum iModelType, APlusRunType iAplusRunType, 
            string sClientFolderName, out DataTable rsSpecTypes, out DataTable rsPhysicalTypes,
            out DataTable rsHierarchyBlocks, out string sFileContentObjectNodes)
        {
            return ConfigDLLAppContent.GetModelVariableInitialInfo(AppContentBase.ProjectName, sPw, iMID, iModelType, iAplusRunType, 
                sClientFolderName, out rsSpecTypes, out rsPhysicalTypes, 
                out rsHierarchyBlocks, out sFileContentObjectNodes);
        }

        public String GetObjectListFromModelVariableDB(string sPw, int iMID, ModelTypeEnum iModelType, APlusRunType iAplusRunType, string sClientFolderName,
                                                       string sPreFix, AOLObjectTypeEnum iObjectType, string sObjectNameFilter, out string sFileContentObjectNodes)
        {
            return ConfigDLLAppContent.GetObjectListFromModelVariableDB(AppContentBase.ProjectName, sPw, iMID, iModelType, iAplusRunType, sClientFolderName, sPreFix, iObjectType, sObjectNameFilter, out sFileContentObjectNodes);
        }

        public String GetAvailableObjectTypes(string sPw, int iMID, ModelTypeEnum iModelType, APlusRunType iAplusRunType, out List<int> lstObjectType)
        {
            return ConfigDLLAppContent.GetAvailableObjectTypes(AppContentBase.ProjectName, sPw, iMID, iModelType, iAplusRunType, out lstObjectType);
        }
        /// <summary>
        /// Adds variables from sFileContentIn and reports counts of added and redundant entries
        /// plus output text.
        /// </summary>
        public String AddVariables(string sPw, int iMID, Int16 iVarType, int nTotalToAdd, 
            string sSchemaIni, string sFileContentIn, string sClientFolderName,
            out int nAdded, out int nRedundant, out string sFileContentOut)
                           
        {
            return ConfigDLLAppContent.AddVariables(sPw, iMID, iVarType, nTotalToAdd,
                                                    sSchemaIni, sFileContentIn, sClientFolderName, out nAdded, out nRedundant, out sFileContentOut);
        }
        
        /// <summary>
        /// Deletes the variables whose IDs are in lstVID.
        /// </summary>
        public String DeleteVariables(string sPw, List<string> lstVID)
        {
            return ConfigDLLAppContent.DeleteVariables(sPw, lstVID);
        }

        /// <summary>
        /// Journal and read script members here take the password and a model ID and forward both
        /// unchanged.
        /// </summary>
        public String DefaultJournals(string sPw, string sMID)
        {
            return ConfigDLLAppContent.DefaultJournals(sPw, sMID);
        }

        public String ClearJournals(string sPw, int iMID)
        {
            return ConfigDLLAppContent.ClearJournals(sPw, iMID);
        }

        public String DefaultReadSupScripts(string sPw, int iMID)
        {
            return ConfigDLLAppContent.DefaultReadSupScripts(sPw, iMID);
        }

        public String ClearReadSupScripts(string sPw, int iMID)
        {
            return ConfigDLLAppContent.ClearReadSupScripts(sPw, iMID);
        }

        /// <summary>
        /// Applies the SQL text in sSQLs through ConfigDLLAppContent.
        /// </summary>
        public String UpdateUnitsByUnitsInModel(string sPw, string sSQLs)
        {
            return ConfigDLLAppContent.UpdateUnitsByUnitsInModel(sPw, sSQLs);
        }
        public String UpdateTIDMIDForCondDisp(string sPw, string sTableName, bool bForTag)
        {
            return ConfigDLLAppContent.UpdateTIDMIDForCondDisp(sPw, sTableName, bForTag);
        }
        /// <summary>
        /// Forwards the password; VVPairCC below also returns a report.
        /// </summary>
        public String UpdateVVPair(string sPw)
        {
            return ConfigDLLAppContent.UpdateVVPair(sPw);
        }
        
        public String VVPairCC(string sPw, out string sReport)
        {
            return ConfigDLLAppContent.VVPairCC(sPw, out sReport);
        }
        public String ClearChangeLog()
        {
            return ConfigDLLAppContent.ClearChangeLog();
        }
        /// <summary>
        /// Looks up a tag ID by name with a filter and tag type mask; lID travels by ref.
        /// </summary>
        public String GetTIDByNameEx(string sFilter, Int16 TagTypes, string sName, string sOpr, ref int lID)
        {
            return ConfigDLLAppContent.GetTIDByNameEx(sFilter, TagTypes, sName, sOpr, ref lID);
        }
        public String GetVIDByNameEx(string sFilter, Int16 MFilter, string sName, string sOpr, ref int lID)
        {
            return ConfigDLLAppContent.GetVIDByNameEx(sFilter, MFilter, sName, sOpr, ref lID);
        }
        /// <summary>
        /// Returns the manipulated and controlled pair IDs for variable lVID by ref.
        /// </summary>
        public String GetCtrlPair(int lVID, ref int lManipulatedPair, ref int lControlledPair)
        {
            return ConfigDLLAppContent.GetCtrlPair(lVID, ref lManipulatedPair, ref lControlledPair);
        }
        public String GetParamPair(int lVID, ref int lParameterPair, ref int lPairedTo, ref int lSecMeas, ref int lAlternateTo)
        {
            return ConfigDLLAppContent.GetParamPair(lVID, ref lParameterPair, ref lPairedTo, ref lSecMeas, ref lAlternateTo);
        }
        /// <summary>
        /// Reads the tag, model, variable, signal and section tables for report iRptType, each with
        /// its own timestamp by ref.
        /// </summary>
        public String GetDBRptRSs(short iRptType, string sPw,
            bool TagHasOrder, short iTagOrder, ref double[] TagTimeStamp, out DataTable rsTags, out DataTable rsModels, ref  double[] ModelTimeStamp,
            bool VarHasOrder, short iVarOrder, ref double[]  VarTimeStamp, out DataTable rsVars,
            ref double dTimeSig, out DataTable rsSig, ref double dTimeSection, out DataTable rsSection)
        {
            return ConfigDLLAppContent.GetDBRptRSs(iRptType, sPw, 
                TagHasOrder, iTagOrder, ref  TagTimeStamp, out rsTags, out rsModels, ref ModelTimeStamp,
                VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref dTimeSig, out rsSig, ref dTimeSection, out rsSection);
        }

        /// <summary>
        /// Forwards the file content, counters, misc text, callback agent and cancel flag by ref,
        /// so all of them may change during validation.
        /// </summary>
        public string ValidateTags(
            ref string sFileContent, ref int nSucceeded, ref int nFailed, ref string sMisc,
            ref ICallBackAgent xCallBackAgent, ref bool bCanceled)
        {
            return ConfigDLLAppContent.ValidateTags(ref sFileContent, ref nSucceeded, ref nFailed, ref sMisc, 
                ref xCallBackAgent, ref bCanceled);
        }

        /// <summary>
        /// For Imported Datasets tab sheet and Analog Input Groups in the Configuration system, 
        /// ADSI Validation is  not offered in DCS Point Configurator.  
        /// Validation must be accomplished by a new method in the EstimatorProvider object.
        /// ADSI validation will be done by ADSI and Dataconditioning will be done by EstimatorProvider.
        /// </summary>
        public string ValidateTagsADSA(
            AOLAppTypeEnum xAppType,
            ref string sFileContent, ref ICallBackAgent xCallBackAgent, ref bool bCanceled)
        {
            // Forwards the application type and the by-ref content, callback agent and cancel
            // flag.
            return ConfigDLLAppContent.ValidateTagsADSA(xAppType, ref sFileContent, ref xCallBackAgent, ref bCanceled);
        }


        #region IAOLScanAgent Members
        /// <summary>
        /// Stored in the static m_CfgExeAgent, so setting it through any instance changes it for
        /// all.
        /// </summary>
        public IAOLExeAgent ExeAgent
        {
            get
            {
                return ConfigDLLAppContent.m_CfgExeAgent;
            }
            set
            {
                ConfigDLLAppContent.m_CfgExeAgent = value;
            }
        }

        //From BDService to Config Service
        public string SendCfgObjToSvc(long iTCPPort, ref IAOLConfig oCfgObj)
        {
            String strError = "";
            try
            {               
                ConfigDLLAppContent.m_AOLDCOM = ((AOLServiceDLL.TheAOLDCOM)(TheAOLDCOM.GetObject(
                    System.Type.GetType("AOLServiceDLL.TheAOLDCOM,AOLServiceDLL"), //namespace + "." + the instantiable class name + ","  + assembly name
                   "tcp://" + HostName + ":" + iTCPPort.ToString() + "/AOLService")));
                // A null result ends the call with the FailedToCreateTheSingletonRemoteObject text
                // and skips the culture and registration steps.
                if (ConfigDLLAppContent.m_AOLDCOM == null)
                {
                    strError = AOLLocalization.Properties.Resources.FailedToCreateTheSingletonRemoteObject;
                    goto A;
                }

                // Adopts the service's UI culture for L10nUtils, the current thread and, through
                // DefaultThreadCurrentUICulture, threads that have not set their own, so localized
                // texts produced afterwards follow the server's language.
                AOLUtils.L10nUtils.ServerUICulture = ConfigDLLAppContent.m_AOLDCOM.ServerUICulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = L10nUtils.ServerUICulture;
                CultureInfo.DefaultThreadCurrentUICulture = L10nUtils.ServerUICulture;

                // Registration comes last, after the culture is set, handing this config object to
                // the service under the current project name.
                ConfigDLLAppContent.m_AOLDCOM.SetCfgObj(AppContentBase.ProjectName, ref oCfgObj);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }

        A:
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Returns one value for sSQL from the config database, read under the lock.
        /// </summary>
        public Object GetConfigInfo(string sPw, string sSQL)
        {
            // DBNull.Value is also what a rejected password returns, so the caller sees the same
            // value as for an empty query result.
            object o = DBNull.Value;
            if (sPw != ConfigDLLAppContent.m_PwOnServer) return o;
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                SQLDBUtils.GetConfigInfo(ConfigDLLAppContent.GetCfgDBCn(), sSQL, out o);
            }
            return o;
        }
        #endregion
        
        #region IAOLScanAgent & IAOLConfig Members
        /// <summary>
        /// Write-only; stores the project object in AppContentBase for the rest of the service to
        /// use.
        /// </summary>
        public IAOLProject TheAOLProject
        {
            set { AppContentBase.theAOLProject = value; }
        }
        #endregion

        #region SaveModelAfterSuccRun migration
        /// <summary>
        /// This and the following post-import members forward version, build number and password to
        /// ConfigDLLAppContent and return its text unchanged.
        /// </summary>
        public String SetSaveModelAfterSuccRunFlagAfterProjectImport(string sPw) {
            return ConfigDLLAppContent.SetSaveModelAfterSuccRunFlagAfterProjectImport(sPw);
        }
        #endregion

        #region fix schedule for RTO Project after Project Import and is a bug ticket opened
        /// <summary>
        /// Forwards the version, build number and password for the schedule step that follows a
        /// project import.
        /// </summary>
        public String FixScheduleForRTOProjectPostImport(float fVer, int iBuildNumebr, string sPw) {
            return ConfigDLLAppContent.FixScheduleForRTOProjectPostImport(fVer, iBuildNumebr, sPw);
        }
        #endregion

        /// <summary>
        /// Forwards version, build number and password for the post-import signal record step.
        /// </summary>
        public String AddSigTIDMIDsRecordsPostImport(float fVer, int iBuildNumebr, string sPw)
        {
            return ConfigDLLAppContent.AddSigTIDMIDsRecordsPostImport(fVer, iBuildNumebr, sPw);
        }

        /// <summary>
        /// Works on files under ProjectTopDir rather than the database, using version and build
        /// number.
        /// </summary>
        public String AddTwoFieldsToConditionedDataSetList(float fVer, int iBuildNumebr)
        {
            return FileFolderUtils.AddTwoFieldsToConditionedDataSetList(fVer, iBuildNumebr, AppContentBase.ProjectTopDir);
        }

        /// <summary>
        /// bNeedToAddMIDToCRJX is the flag that PutWholeDump reports.
        /// </summary>
        public String AddMissingCRJXRecordsPostImport(float fVer, bool bNeedToAddMIDToCRJX, string sPw)
        {
            return ConfigDLLAppContent.AddMissingCRJXRecordsPostImport(fVer, bNeedToAddMIDToCRJX, sPw);
        }

        /// <summary>
        /// Called only from CreateDerivedModel, not from ProjectUpgrade or Project Import
        /// </summary>
        public String AddCRJXRecordsForAModel(string sPw, string sModelName)
        {
            // Adds the records for one model named sModelName.
            return ConfigDLLAppContent.AddCRJXRecordsForAModel(sPw, sModelName);
        }

        /// <summary>
        /// Called only from CreateDerivedModel, not from ProjectUpgrade or Project Import
        /// </summary>
        public String AddSigTIDMIDsRecordsForAModel(string sPw, string sModelName)
        {
            // Adds the signal records for one model named sModelName.
            return ConfigDLLAppContent.AddSigTIDMIDsRecordsForAModel(sPw, sModelName);
        }

        /// <summary>
        /// Takes the sRTOModelName and field list that PutWholeDump reports.
        /// </summary>
        public String UpdateModelsForFieldsMigratedFromSetup(string sPw, string sRTOModelName,
            System.Collections.Generic.List<Tuple<string,string>> lstFieldNameValueFromSetupToModels)
        {
            return ConfigDLLAppContent.UpdateModelsForFieldsMigratedFromSetup(sPw, 
                sRTOModelName, lstFieldNameValueFromSetupToModels);
        }
        
        /// <summary>
        /// Forwards the password to ConfigDLLAppContent.UpdateBuildNumber.
        /// </summary>
        public String UpdateBuildNumber(string sPw)
        {
            return ConfigDLLAppContent.UpdateBuildNumber(sPw);
        }
        public String ToDotNetSize(string sPw)
        {
            String sRet = "";
            try
            {
                if (sPw != ConfigDLLAppContent.m_PwOnServer)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto A;
                }
                // The helper's result string becomes the return value; an empty string means
                // success.
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.ToDotNetSize(ConfigDLLAppContent.GetCfgDBCn());
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        A:
            if (sRet != "") sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (sRet);
        }
        /// <summary>
        /// Returning null gives this remoted object an infinite lease, so .NET Remoting does not
        /// disconnect it for idleness and clients can keep their proxy for the life of the service.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns the distinct units as a list of strings.
        /// </summary>
        public String GetUniqueDcsImsUnits(string sPw, out List<String> lstUnits)
        {
            return ConfigDLLAppContent.GetUniqueDcsImsUnits(sPw, out lstUnits);
        }

        /// <summary>
        /// Passes the project name ahead of the caller's arguments; the match count and the
        /// variable's units details come back through outs.
        /// </summary>
        public String GetVariableInfo(string sPw, String sModelName, int iMID, string sVarname, out int nMatches, out string sVarFullName, out string sUnitsType, out string sUnits, out int iUnitRow, out int iUnitCol, out int iSpecType)
        {
            return ConfigDLLAppContent.GetVariableInfo(AppContentBase.ProjectName, sPw, sModelName, iMID, sVarname, out nMatches, out sVarFullName, out sUnitsType, out sUnits, out iUnitRow, out iUnitCol, out iSpecType);
        }

        /// <summary>
        /// Copies form sFormName with ID iFID to sNewFormName with ID iNewFID.
        /// </summary>
        public String CloneAForm(string sPw, string sFormName, int iFID, string sNewFormName, int iNewFID)
        {
            return ConfigDLLAppContent.CloneAForm(sPw, sFormName, iFID, sNewFormName, iNewFID);
        }

        #region multi-language support
        public String GetServerCulture(out string sServerCulture)
        {
            // Returns the server culture name as text.
            return ConfigDLLAppContent.GetServerCulture(out sServerCulture);
        }
        #endregion

        //EVP has modified CSV to Data set and save the files.
        //Here are the tasks:
        //1) Add tag name to TAGS table.   The dataconditioning requires that tags be known to this system before their values are imported. 
        //    It also requires that dataconditioning settings for new tags be unique, determined by configurator or configuration system.   
        //    FetchADSAInfo will do the actual importing 
        //2) Convert each row of data from EVP to a .dat file,. The file name comes from the 1st cell of the row of data. 
        //   The first row is the name of the tags, which are in CIM IO style --- DeviceGroup/TagName/Source
        public string ExcelDatasetsToTagValueFiles(String sExcelDatasetHeading, String sExcelDataRow)
        {
            // Forwards both strings unchanged; the heading row and the data row are parsed by
            // ConfigDLLAppContent.
            return ConfigDLLAppContent.ExcelDatasetsToTagValueFiles(sExcelDatasetHeading, sExcelDataRow);
        }
        /// <summary>
        /// As part of AP Solution launch from COUNTERPART, which will save EVP case, AspenPlus and Hysys models in total
        /// this function realizes
        /// a) set to tag value files
        /// b) set to variable mapping
        /// </summary>
        public string SetHistorianTotagValueFiles(string sTagInfo, string sTagValueInfo)
        {
            // Forwards the tag info and tag value info strings unchanged.
            return ConfigDLLAppContent.SetHistorianTotagValueFiles(sTagInfo, sTagValueInfo);
        }

        public String GetFirstLastTimeStamps(out string sFirstTimeStamp, out string sLastTimeStamp)
        {
            // Scans the RawData subfolder of ProjectTopDir for the first and last timestamps.
            return ConfigDLLAppContent.GetFirstLastTimeStamps(Path.Combine(AppContentBase.ProjectTopDir, "RawData"), 
                out sFirstTimeStamp, out sLastTimeStamp);
        }

        #region data conditioning
        /// <summary>
        /// Returns the data conditioning run names; the summaries member below returns one text per
        /// run.
        /// </summary>
        public String GetDataConditioningRunNames(out List<String> lstDCRName)
        {
            return ConfigDLLAppContent.GetDataConditioningRunNames(out lstDCRName);
        }
        public String GetDCRunSummaries(out List<string> lstDCRSummary)
        {
            return ConfigDLLAppContent.GetDCRunSummaries(out lstDCRSummary);
        }

        /// <summary>
        /// Returns, for the named run and tags, a dictionary of per-time text entries keyed by tag
        /// name.
        /// </summary>
        public string GetDCRunTagsInfo(string sDCRName, List<String> lstDCRTagsName, out Dictionary<string, Dictionary<DateTime, string>> dicDCRTagsInfo)
        {
            return ConfigDLLAppContent.GetDCRunTagsInfo(sDCRName, lstDCRTagsName, out dicDCRTagsInfo);
        }

        public string GetDCRunTagsByTimestamp(string sDCRName, String sTimestamp_DatasetName, out List<string> lstDCRTagsInfo) 
        {
            return ConfigDLLAppContent.GetDCRunTagsByTimestamp(sDCRName, sTimestamp_DatasetName, out lstDCRTagsInfo);
        }

        public String StartDataConditioningRun(string sDCRName, string sDCRunDefaultName, string sDescription,
                                               double dStartTime, double dEndTime, List<String> lstTagname,
                                               Dictionary<int, bool> dicTIDDirectlyIncluded, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo, out string sDCRunSummryFileContent)
        {
            // Goes through the shared m_ConfigDLLAppContent instance and passes this object,
            // unlike the static calls around it; the caller's UI culture and callback agent go
            // along.
            return m_ConfigDLLAppContent.StartDataConditioningRun(this, sDCRName, sDCRunDefaultName, sDescription, 
                dStartTime, dEndTime, lstTagname, dicTIDDirectlyIncluded, ref xCallBackAgent, xClientUICultureInfo, out sDCRunSummryFileContent);
        }

        public String StartODetectionSSampling(string sDCRName, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo)
        {
            // Uses the shared instance and passes this object, the run name, the callback agent
            // and the client culture.
            return m_ConfigDLLAppContent.StartODetectionSSampling(this, sDCRName, ref xCallBackAgent, xClientUICultureInfo);
        }

        public String StartWhatIfODetectionSSampling(string sDCRName, bool bActiveOD, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo, 
            out int nOutlier, out int nBorder, out int nCore, out int iNExcludedBySS, out int iNKeptBySS, out Dictionary<string, string> dicDataPointStatus)
        {
            // Returns the outlier, border and core counts, the counts excluded and kept, and a
            // status per data point.
            return m_ConfigDLLAppContent.StartWhatIfODetectionSSampling(this, sDCRName, bActiveOD, ref xCallBackAgent, xClientUICultureInfo,
                out nOutlier, out nBorder, out nCore, out iNExcludedBySS, out iNKeptBySS, out dicDataPointStatus);
        }

        public String UpdateInputsAfterRunningODSSWhatIf(string sDCRunName, int iStatusPos, Dictionary<string, string> dicSetupFieldValues, Dictionary<String, String> dicDCRunStatusODSS)
        {
            // Forwards the run name, status position and both dictionaries to the shared instance.
            return m_ConfigDLLAppContent.UpdateInputsAfterRunningODSSWhatIf(sDCRunName, iStatusPos, dicSetupFieldValues, dicDCRunStatusODSS); 
        }

        //Called from syscfgsvr
        public string ExecuteRunSequences(List<String> lstSeqName, IAOLMessageBox xAOLMessageBox)
        {
            // Uses the server-held m_PwOnServer for the sequences rather than a password from the
            // caller, and passes this object and the message box.
            return m_ConfigDLLAppContent.ExecuteRunSequences(this, ConfigDLLAppContent.m_PwOnServer, lstSeqName, xAOLMessageBox);
        }

        /// <summary>
        /// As Data Condition Run, also used when Caculating ODSS
        /// </summary>
        public String GetDCRunInputs(string sDCRName,
            out string sVersion, out string sDelimiter, out string sCultureOfDataSource,
            out string sSetupContent, out string sTagsContent, out string sSectionsContent, out string sBadDataSlicesContent,
            out string sBadDataSliceTagsContent, out string sPatternsContent, out string sPatternTagsContent,
            out string sPatternMatchContent, out string sUnitsTypesContent, out string sUnitsContent)
        {
            // Returns every input section of the named run as separate texts, including version,
            // delimiter and data source culture.
            return ConfigDLLAppContent.GetDCRunInputs(sDCRName, out sVersion, out sDelimiter, out sCultureOfDataSource,
                                                      out sSetupContent, out sTagsContent, out sSectionsContent, out sBadDataSlicesContent,
                                                      out sBadDataSliceTagsContent, out sPatternsContent, out sPatternTagsContent,
                                                      out sPatternMatchContent, out sUnitsTypesContent, out sUnitsContent);
        }

        /// <summary>
        /// Returns the conditioned dataset list of run sDCRName as text.
        /// </summary>
        public string GetConditiondDatasetList(string sDCRName, out string sFileContent)
        {
            return ConfigDLLAppContent.GetConditiondDatasetList(sDCRName, out sFileContent);
        }

        public string UpdateExistingDatasetNameList()
        {
            return ConfigDLLAppContent.UpdateExistingDatasetNameList();
        }

        /// <summary>
        /// Reports whether sDatasetName is already used.
        /// </summary>
        public string DatasetNameExists(String sDatasetName, out bool bExistsAlready)
        {
            return ConfigDLLAppContent.DatasetNameExists(sDatasetName, out bExistsAlready);
        }

        /// <summary>
        /// Renames a dataset file of run sDCRunName from the old name to the new name.
        /// </summary>
        public string RenameConditionedDataset(string sDCRunName, string sOldFileName, string sNewFileName)
        {
            return ConfigDLLAppContent.RenameConditionedDataset(sDCRunName, sOldFileName, sNewFileName);
        }
        /// <summary>
        /// Accepts any number of names or timestamps through params.
        /// </summary>
        public String DeleteDatasetByNameOrTimestamp(string sDCRName, params string[] NameOrTimestamp)
        {
            return ConfigDLLAppContent.DeleteDatasetByNameOrTimestamp(sDCRName, NameOrTimestamp);
        }

        /// <summary>
        /// Both inclusion flags default to false, here and in CleanupDatasets.
        /// </summary>
        public String GetCloseUnUsedDCRunsNamelist(out List<String> sDCRunNameslist, bool bIncludingSSAndGoodPerHour = false, bool bIncludingSSAndGoodPerDay = false)
        {
            return ConfigDLLAppContent.GetCloseUnUsedDCRunsNamelist(out sDCRunNameslist, bIncludingSSAndGoodPerHour, bIncludingSSAndGoodPerDay);
        }

        /// <summary>
        /// Forwards both inclusion flags unchanged.
        /// </summary>
        public String CleanupDatasets(bool bIncludingSSAndGoodPerHour = false, bool bIncludingSSAndGoodPerDay = false)
        {
            return ConfigDLLAppContent.CleanupDatasets(bIncludingSSAndGoodPerHour, bIncludingSSAndGoodPerDay);
        }

        /// <summary>
        /// Returns the snapshot IDs as a list of integers.
        /// </summary>
        public String GetPreRunSnapshotID(out List<Int32> snapshotIDLst)
        {
            return ConfigDLLAppContent.GetPreRunSnapshotID(out snapshotIDLst);
        }

        public String CleanupSnapshots()
        {
            return ConfigDLLAppContent.CleanupSnapshots();
        }

        /// <summary>
        /// This and the next four members forward the password, order settings and timestamp array,
        /// and return rows in a DataTable.
        /// </summary>
        public String GetResultSets(string sPw,
           bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsResultSets)
        {
            return ConfigDLLAppContent.GetResultSets(sPw, HasOrder, ref TimeStamp, iOrder, out rsResultSets);
        }
        public String GetRunSequences(string sPw,
           bool bHasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetRunSequences(sPw, bHasOrder, ref TimeStamp, iOrder, out rs);
        }
        public String GetDCRuns(string sPw,
           bool bHasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetDCRuns(sPw, bHasOrder, ref TimeStamp, iOrder, out rs);
        }
        public String GetModelRunInputs(string sPw,
           bool bHasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetModelRunInputs(sPw, bHasOrder, ref TimeStamp, iOrder, out rs);
        }

        /// <summary>
        /// Uses the shared instance and passes this object, the input name, model name and variable
        /// type.
        /// </summary>
        public String DumpInputForModelRun(string sModelRunInputName, string sModelName, Int16 iVarType)
        {
            return m_ConfigDLLAppContent.DumpInputForModelRun(this, sModelRunInputName, sModelName, iVarType);
        }
        public String APEOVarFullNameToCxsVarFullNameForAFile(Dictionary<string, string> dicAPEOVarNamePathCxsNamePath, string sFileName)
        {
            // The file is resolved inside the ModelRunInputs subfolder of ProjectTopDir;
            // "run1.txt" becomes "<ProjectTopDir>\ModelRunInputs\run1.txt".
            return NameUtils.APEOVarFullNameToCxsVarFullNameForAFile(dicAPEOVarNamePathCxsNamePath, Path.Combine(AppContentBase.ProjectTopDir, 
                "ModelRunInputs", sFileName));
        }

        public String GetModelRunInputs(String sModelRunName, out String sFileContent)
        {
            // This overload goes through the shared instance and returns one file content; the
            // next one uses the static method and returns the content split into sections.
            return m_ConfigDLLAppContent.GetModelRunInputs(this, sModelRunName, out sFileContent);
        }
        
        //01/30/2013 - calc service side does not use this API, PostVarDCEVPToALPONLY should migrate its file content, and then call the above Interface function
        public String GetModelRunInputs(string sModelRunName, out string sVersion, out string sDelimiter, out string sCultureOfDataSource,
            out string sModelssContent, out string sVariablesContent, out string sUnitsTypesContent, out string sUnitsContent)
        {
            // Returns version, delimiter, data source culture and the models, variables, units
            // types and units sections separately.
            return ConfigDLLAppContent.GetModelRunInputs(sModelRunName, out sVersion, out sDelimiter, out sCultureOfDataSource,
                out sModelssContent, out sVariablesContent, out sUnitsTypesContent, out sUnitsContent);
        }

        /// <summary>
        /// Returns snapshot rows with the order settings and timestamp array passed through.
        /// </summary>
        public String GetSnapshots(string sPw,
                   bool bHasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rs)
        {
            return ConfigDLLAppContent.GetSnapshots(sPw, bHasOrder, ref TimeStamp, iOrder, out rs);
        }
        /// <summary>
        /// Returns the next ID for sFieldName in sTableName as computed by SQLDBUtils.GetNextID
        /// under the lock. There is no error string, so failures surface only as exceptions.
        /// </summary>
        public int GetNextID(string sTableName, string sFieldName)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.GetNextID(ConfigDLLAppContent.GetCfgDBCn(), sTableName, sFieldName);
            }
        }
        
        /// <summary>
        /// The overload without arguments takes no result set or snapshot type; the next one passes
        /// both to ConfigDLLAppContent.
        /// </summary>
        public String GetDefaultVSnapshotName(out String sDefaultname)
        {
            return ConfigDLLAppContent.GetDefaultVSnapshotName(out sDefaultname);
        }
        /// <summary>
        /// Passes the result set name and snapshot type; the name comes back through the out
        /// parameter.
        /// </summary>
        public String GetDefaultVSnapshotName(string sResultsetName, SnapshotTypeEnum iSnapshotType, out string sDefaultname)
        {
            return ConfigDLLAppContent.GetDefaultVSnapshotName(sResultsetName, iSnapshotType, out sDefaultname);
        }
        public String VSnapshotNameExists(String sName, out bool bExistsAlready)
        {
            return ConfigDLLAppContent.VSnapshotNameExists(sName, out bExistsAlready);
        }
        
        /// <summary>
        /// Writes sFilecontent as the content of snapshot sSnapshotName.
        /// </summary>
        public String PutSnapshotContent(string sSnapshotName, string sFilecontent)
        {
            return ConfigDLLAppContent.PutSnapshotContent(sSnapshotName, sFilecontent);
        }

        /// <summary>
        /// Forwards the run list, name filter, time window and existing dataset list. The available
        /// datasets, their timestamps and run names come back as three lists.
        /// </summary>
        public String GetAvailableDatasets(List<String> lstDCRun, String sDatasetNameFilter, DateTime dtStartTime, DateTime dtEndTime,
                                           List<string> lstExistingDatasetU, out List<String> lstAvailableDataset,
                                           out List<String> lstTimestamp, out List<String> lstDCRunName, bool steadystate, 
                                           bool notSteadystate, bool goodToRun, bool notGoodToRun, bool perHour, bool perDay)
        {
            return ConfigDLLAppContent.GetAvailableDatasets(lstDCRun, sDatasetNameFilter, dtStartTime, dtEndTime,
                                                            lstExistingDatasetU, out lstAvailableDataset,
                                                            out lstTimestamp, out lstDCRunName, steadystate, goodToRun, perHour, perDay);
        }

        /// <summary>
        /// Not a general puprpose function as the restriction in ALP
        /// </summary>
        public String SetModelResultsOutputValue(string sPathName, string sFileContent)
        {
            // Writes sFileContent to sPathName through ConfigDLLAppContent.
            return ConfigDLLAppContent.SetModelResultsOutputValue(sPathName, sFileContent);
        }

        /// <summary>
        /// Not a general puprpose function as the restriction in ALP
        /// </summary>
        public String GetModelResultsOutputValue(string sPathName, out string sFileContent)
        {
            return ConfigDLLAppContent.GetModelResultsOutputValue(sPathName, out sFileContent);
        }

        /// <summary>
        /// This overload narrows the read with lowerLimit and upperLimit; the next one passes only
        /// the timestamp and piece count.
        /// </summary>
        public String ReadTagsRawData(string[] tagsName, DateTime timestamp, DateTime lowerLimit, DateTime upperLimit, int pieces,
            out Dictionary<DateTime, Dictionary<String, Tuple<Char, String>>> rawDataValue)
        {
            return ConfigDLLAppContent.ReadTagsRawDataValue(tagsName, timestamp, lowerLimit, upperLimit, pieces, out rawDataValue);
        }

        /// <summary>
        /// Returns values keyed by time and then tag name, each a character paired with a text.
        /// </summary>
        public String ReadTagsRawData(string[] tagsName, DateTime timestamp, int pieces, out Dictionary<DateTime, Dictionary<String, Tuple<Char, String>>> rawDataValue)
        {
            return ConfigDLLAppContent.ReadTagsRawDataValue(tagsName, timestamp, pieces, out rawDataValue);
        }

        /// <summary>
        /// only for process simulator
        /// </summary>
        public String ReadTagRawData(string tagName, DateTime timestamp, int pieces, out Dictionary<DateTime, Tuple<Char, String>> rawDataValue)
        {
            // Reads one tag and returns values keyed by time.
            return ConfigDLLAppContent.ReadTagRawDataValue(tagName, timestamp, pieces, out rawDataValue);
        }

        /// <summary>
        /// completeness travels by ref, keyed by timestamp.
        /// </summary>
        public String GetRawDataCompleteness(string[] tagsName, DateTime[] timestamp, ref Dictionary<DateTime, double> completeness)
        {
            return ConfigDLLAppContent.GetRawDataCompleteness(tagsName, timestamp, ref completeness);
        }

        /// <summary>
        /// This function has general puprpose.
        /// </summary>
        public String ReadTagRawDataInfo(string tagName, out string sOriTagName, out string sDescription, out string sUOM, out string sTagtype)
        {
            return ConfigDLLAppContent.ReadTagRawDataInfo(tagName, out sOriTagName, out sDescription, out sUOM, out sTagtype);
        }

        /// <summary>
        /// Returns every value of the listed tags, each a character paired with a double, keyed by
        /// tag and time.
        /// </summary>
        public String ReadAllTagRawDataValue(string[] tagsName, out IDictionary<String, IDictionary<DateTime, ValueTuple<Char, Double>>> dicTagQuaValPairs)
        {
            return ConfigDLLAppContent.ReadAllTagRawDataValue(tagsName, out dicTagQuaValPairs);
        }

        /// <summary>
        /// Takes the per-tag values from ReadAllTagRawDataValue and returns a five-number summary
        /// per tag and a list of coefficients per tag.
        /// </summary>
        public String AnalysisData(IDictionary<String, IDictionary<DateTime, ValueTuple<Char, Double>>> dicTagQuaValPairs, out IDictionary<String, ValueTuple<Double, Double, Double, Double, Double>> dicSummary, out IDictionary<String, IList<Double>> dicCorrCoef)
        {
            return ConfigDLLAppContent.AnalysisData(dicTagQuaValPairs, out dicSummary, out dicCorrCoef);
        }

        /// <summary>
        /// This overload deletes time ranges per tag; the params overload below takes only tag
        /// names.
        /// </summary>
        public String DeleteTagRawDataTXT(Dictionary<string, Dictionary<DateTime, DateTime>> tagsWithTimeRange)
        {
            return ConfigDLLAppContent.DeleteTagRawDataTXT(tagsWithTimeRange);
        }

        /// <summary>
        /// Accepts any number of tag names through params.
        /// </summary>
        public String DeleteTagRawDataTXT(params string[] tagsName)
        {
            return ConfigDLLAppContent.DeleteTagRawDataTXT(tagsName);
        }

        /// <summary>
        /// Dot Net 4.0 optional parameters can be used instead of explicit ref parameter.
        /// </summary>
        public string RenameADCRun(List<String> lstDCRunName, ref Dictionary<string, string> dicDSetInUseOldNameUNewName, string sOldDCRName, string sNewDCRName)
        {
            // dicDSetInUseOldNameUNewName travels by ref, so the callee can fill or replace the
            // map of dataset names in use.
            return ConfigDLLAppContent.RenameADCRun(lstDCRunName, ref dicDSetInUseOldNameUNewName, sOldDCRName, sNewDCRName);
        }

        /// <summary>
        /// Calls ConfigDLLAppContent.GetVSnapshotFileContent under a shorter name.
        /// </summary>
        public String GetVSnapshotContent(string snapshotName, out string fileContent)
        {
            return ConfigDLLAppContent.GetVSnapshotFileContent(snapshotName, out fileContent);
        }

        public String GetAllSnapshotNames(out List<String> lstSnapNames)
        {
            return ConfigDLLAppContent.GetAllSnapshotNames(out lstSnapNames);
        }

        public String RenameSnapshotFile(string sOldName, string sNewName)
        {
            return ConfigDLLAppContent.RenameSnapshotFile(sOldName, sNewName);
        }

        /// <summary>
        /// This and the following delete members each take one file name and forward it.
        /// </summary>
        public String DeleteDCRunFile(String sName)
        {
            return ConfigDLLAppContent.DeleteDCRunFile(sName);
        }
        public String DeleteSnapshotFile(String sName)
        {
            return ConfigDLLAppContent.DeleteSnapshotFile(sName);
        }

        public String DeleteModelRunInputFile(String sName)
        {
            return ConfigDLLAppContent.DeleteModelRunInputFile(sName);
        }

        /// <summary>
        /// Rewrites the stored first and last timestamps; the next member deletes them.
        /// </summary>
        public String UpdateFileFirstLastTimeStamps()
        {
            return ConfigDLLAppContent.UpdateFileFirstLastTimeStamps();
        }

        public String DeleteFileFirstLastTimeStamps()
        {
            return ConfigDLLAppContent.DeleteFileFirstLastTimeStamps();
        }

        /// <summary>
        /// Clears mapping info for the tag IDs given as strings.
        /// </summary>
        public String CleanupVariableMappingInfo(string[] TagID)
        {
            return ConfigDLLAppContent.CleanupVariableMappingInfo(TagID);
        }

        /// <summary>
        /// Reports whether sFileName exists through bHaveFile.
        /// </summary>
        public String TagRawDataFileExist(string sFileName, out bool bHaveFile)
        {
            return ConfigDLLAppContent.TagRawDataFileExist(sFileName, out bHaveFile);
        }

        /// <summary>
        /// Reads the same service clock as CurrentTime, as days in the whole part with the time of
        /// day as the fraction, the same form CommitChange stores for table timestamps.
        /// </summary>
        public double GetServiceTime()
        {
            return DateTime.Now.ToOADate();
        }

        /// <summary>
        /// State for the plot timestamp members from here on lives in TimestampOnplotClass, reached
        /// through static members and shared by all clients of the service.
        /// </summary>
        public string SaveTimeStampsOnplot()
        {
            return TimestampOnplotClass.Save();
        }

        public String GetTagFirstAndLastTimestamp(string tagName, out DateTime firstDT, out DateTime lastDT)
        {
            return ConfigDLLAppContent.GetTagFirstAndLastTimestamp(tagName, out firstDT, out lastDT);
        }

        /// <summary>
        /// Maps a percentage to a timestamp; the overload below bounds the result with lowerTime
        /// and upperTime.
        /// </summary>
        public String GetTimestampByPercentage(Double percentage, out DateTime timestamp)
        {
            return TimestampOnplotClass.GetTimestampByPercentage(percentage, out timestamp);
        }

        /// <summary>
        /// Same as the overload above, limited to the lowerTime to upperTime window.
        /// </summary>
        public String GetTimestampByPercentage(Double percentage, out DateTime timestamp, DateTime lowerTime, DateTime upperTime)
        {
            return TimestampOnplotClass.GetTimestampByPercentage(percentage, out timestamp, lowerTime, upperTime);
        }

        /// <summary>
        /// Converts timestamps to indexes; GetTimestampsByIndexes below does the reverse.
        /// </summary>
        public String GetIndexesByTimestamps(DateTime[] time, out int[] indexes)
        {
            return TimestampOnplotClass.GetIndexesByTimestamps(time, out indexes);
        }

        public String GetTimestampsByIndexes(int[] indexes, out DateTime[] timestamps)
        {
            return TimestampOnplotClass.GetTimestampsByIndexes(indexes, out timestamps);
        }

        /// <summary>
        /// Reads the plot timestamps from storage; SaveTimeStampsOnplot above writes them.
        /// </summary>
        public string ReadTimeStampsOnplot()
        {
            return TimestampOnplotClass.Read();
        }

        /// <summary>
        /// Count of plot timestamps held by TimestampOnplotClass.
        /// </summary>
        public int TimeStampsOnplotCount
        {
            get
            {
                return TimestampOnplotClass.TimeStampsOnplotCount;
            }
        }

        /// <summary>
        /// Orders the plot timestamp dictionary that DicTimeStampsOnplot exposes.
        /// </summary>
        public string OrderDicTimeStampsOnplot()
        {
            return TimestampOnplotClass.OrderDicTimeStampsOnplot();
        }

        public Dictionary<DateTime, int> DicTimeStampsOnplot
        {
            get
            {
                return TimestampOnplotClass.DicTimeStampsOnplot;
            }
        }

        public String ReadTagRawDataForPlot(List<String> lstSelectedTags, out Dictionary<String, String[]> tagNameRawDataMaps)
        {
            return ConfigDLLAppContent.ReadRawdataForPlot(lstSelectedTags, out tagNameRawDataMaps);
        }

        /// <summary>
        /// This overload uses default targets; the next one takes both destination file paths.
        /// </summary>
        public string CreateACopyOfCfgDB()
        {
            return ConfigDLLAppContent.CreateACopyOfCfgDB();
        }

        /// <summary>
        /// Copies the config database's data and log files to the two given paths.
        /// </summary>
        public string CreateACopyOfCfgDB(string sDesDataFilePathName, string sDesLogFilePathName)
        {
            return ConfigDLLAppContent.CreateACopyOfCfgDB(sDesDataFilePathName, sDesLogFilePathName);
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent and returns its result unchanged.
        /// </summary>
        public string UpdateTimestampsForFieldsInVariablesTable()
        {
            return ConfigDLLAppContent.UpdateTimestampsForFieldsInVariablesTable();
        }
        /// <summary>
        /// Runs under the database lock and returns the helper's result directly, with no
        /// try/catch.
        /// </summary>
        public string FixPhysicalDisplayNameForHYSYSVariables()
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.FixPhysicalDisplayNameForHYSYSVariables(ConfigDLLAppContent.GetCfgDBCn());
            }
        }
        public string FixMissingSignalTags()
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.FixMissingSignalTags(ConfigDLLAppContent.GetCfgDBCn());
            }
        }
        /// <summary>
        /// Passes the build number and version to SQLDBUtils under the lock.
        /// </summary>
        public string PostImportFinalFixes(int iBuildNumber, float fVer)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.PostImportFinalFixes(iBuildNumber, fVer, ConfigDLLAppContent.GetCfgDBCn());
            }
        }

        /// <summary>
        /// Passes the project name and returns a message through sMessage in addition to the error
        /// text.
        /// </summary>
        public string CheckModelNameLengthPostImport(out string sMessage)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.CheckModelNameLengthPostImport(AppContentBase.ProjectName, 
                    ConfigDLLAppContent.GetCfgDBCn(), out sMessage);
            }
        }

        public String GetModelScheduleDef(string sPw,
           bool HasOrder, ref double[] TimeStamp, Int16 iOrder, out DataTable rsModelSchedules)
        {
            return ConfigDLLAppContent.GetModelScheduleDef(sPw, HasOrder, ref TimeStamp, iOrder, out rsModelSchedules);
        }

        public String GetMaxTagNameLengthFromFile(ref int? iMaxTagNameLengthFromFile)
        {
            return FileFolderUtils.GetMaxTagNameLengthFromFile(ref iMaxTagNameLengthFromFile);
        }

        public String ReinitializeBeforeImportingData()
        {
            return ConfigDLLAppContent.ReinitializeBeforeImportingData();
        }

        /// <summary>
        /// This and the next two members take the project version and run under the lock.
        /// </summary>
        public string FixPlotScale(float fVersion)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.FixPlotScale(ConfigDLLAppContent.GetCfgDBCn(), fVersion);
            }
        }

        /// <summary>
        /// Passes false as the third argument, as the text-table variant below does.
        /// </summary>
        public string FixVariableType(float fVersion)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.FixVariableType(ConfigDLLAppContent.GetCfgDBCn(), fVersion, false);
            }
        }

        public string FixVariableTypeInTextTableForUOMPurpose(float fVersion)
        {
            lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.FixVariableTypeInTextTableForUOMPurpose(ConfigDLLAppContent.GetCfgDBCn(), fVersion, false);
            }
        }

        //Called from bdservice when used to import all tags as in 6.1
        public string RemoveReferencesAndDeleteTags(string sPw,
            List<String> lstToBeDeletedTagName, List<String> lstToBeDeletedTID)
        {
            // Checks the password, then hands the connection itself to ConfigDLLAppContent and
            // holds the lock for the whole removal. Unlike most members, its errors carry no
            // Routine suffix.
            String strError = "";
            try
            {
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto A;
                }

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // Both the tag names and their IDs are passed, as two parallel lists.
                    strError = ConfigDLLAppContent.RemoveReferencesAndDeleteTags(ConfigDLLAppContent.GetCfgDBCn(), 
                        lstToBeDeletedTagName, lstToBeDeletedTID);
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }

        A:
            return strError;
        }

        //Called from bdservice when reading raw data from Data Historian as in 6.1
        public String UpdateDBForImportOfAverageDatasets(string sPw, double dAveragePeriodInHours)
        {
            // Same pattern as RemoveReferencesAndDeleteTags: password check, connection handed
            // over, lock held throughout, no routine suffix.
            String strError = "";
            try
            {
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    strError = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto A;
                }

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The average period is passed in hours as a double.
                    strError = ConfigDLLAppContent.UpdateDBForImportOfAverageDatasets(ConfigDLLAppContent.GetCfgDBCn(), dAveragePeriodInHours);
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }

        A:
            return strError;
        }

        /// <summary>
        /// Returns whether the average period is constant and its length in minutes.
        /// </summary>
        public String GetFixedAveragePeriodFlagAndValue(out bool bAveragePeriodFixed, out int iAveragePeriodInMinutes)
        {
            return FileFolderUtils.GetFixedAveragePeriodFlagAndValue(out bAveragePeriodFixed, out iAveragePeriodInMinutes);
        }

        /// <summary>
        /// Writes the average period in hours and the interval in days to sFilePathName.
        /// </summary>
        public String AveragePeriodIntervalToFile(string sFilePathName, double dAveragePeriodInHours, double dIntervalInDays)
        {
            return FileFolderUtils.AveragePeriodIntervalToFile(sFilePathName, dAveragePeriodInHours, dIntervalInDays);
        }

        /// <summary>
        /// Forwards to ConfigDLLAppContent.DeleteRawData and returns its text.
        /// </summary>
        public String DeleteRawData()
        {
            return ConfigDLLAppContent.DeleteRawData();
        }
        /// <summary>
        /// Exposes the same model lookup that GetOffLineModelTime, GetVarTreeTime and
        /// DeleteModelVarDB use internally.
        /// </summary>
        public String GetModelAttrsByMID(int iMID, out Int16 iAPRunType, out bool bRunModelInRTOMode, out string sModelName,
           out String sOffDir, out String sOnDir, out String sObjectToRun, out String sObjectList)
        {
            return ConfigDLLAppContent.GetModelAttrsByMID(iMID, out iAPRunType, out bRunModelInRTOMode, out sModelName,
                out sOffDir, out sOnDir, out sObjectToRun, out sObjectList);
        }
        /// <summary>
        /// Returns the model ID and name through the outs.
        /// </summary>
        public String GetModelNameMIDIfOnlyOneModel(out int iMID, out string sModelName)
        {
            return ConfigDLLAppContent.GetModelNameMIDIfOnlyOneModel(out iMID, out sModelName);
        }
        /// <summary>
        /// Passes false as the last flag to FileFolderUtils.
        /// </summary>
        public String UpdateModelNameForModelRunInputsAndSnapshots(int iMID, String sOldModelName, String sNewModelName)
        {
            return FileFolderUtils.UpdateModelNameForModelRunInputsAndSnapshots(iMID, sOldModelName, sNewModelName, false);
        }
        /// <summary>
        /// Passes the password and model ID to ConfigDLLAppContent.
        /// </summary>
        public String UpdateModelNameForModelRunInputsAndSnapshotsIfOnlyOneModel(string sPw, int iMID)
        {
            return ConfigDLLAppContent.UpdateModelNameForModelRunInputsAndSnapshotsIfOnlyOneModel(sPw,iMID);
        }

        /// <summary>
        /// Returns the same path as the AOLSysWorkDirModifiedProjectNameConfig property, the folder
        /// the ProjectName setter builds.
        /// </summary>
        public String GetAOLSysWorkDirModifiedProjectNameConfig()
        {
            return ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig;
        }

        /// <summary>
        /// Uses sFilePathName as given and returns the time as text.
        /// </summary>
        public String GetModifiedTime(string sFilePathName, out string sModifiedTime)
        {
            return FileFolderUtils.GetModifiedTime(sFilePathName, out sModifiedTime);
        }
        /// <summary>
        /// called from FormDynamicModelBaseline, as a unit testing tool and through FormProGold running in RTO mode
        /// </summary>
        public String DynamicModelBaselineTextFilePathName(string sOnlineDir, string sModelName, 
            out string sFilePathName)
        {
            // Builds the baseline text file path from sOnlineDir and sModelName.
            return FileFolderUtils.DynamicModelBaselineTextFilePathName(sOnlineDir, sModelName, out sFilePathName);
        }
        
        /// <summary>
        /// Returns four include flags for the model and type given.
        /// </summary>
        public String GetIncludeFlags(string sModelName, ModelTypeEnum iModelType,
              out bool bIncludeComponentWiseInfo, out bool bIncludePerformanceTables, out bool bIncludeCalulator, out bool bIncludeTopLevelEOVars)
        {
            return ConfigDLLAppContent.GetIncludeFlags(sModelName, iModelType, out bIncludeComponentWiseInfo, out bIncludePerformanceTables, out bIncludeCalulator, out bIncludeTopLevelEOVars);
        }

        /// <summary>
        /// Passes the offline folder, model name and callback agent by ref.
        /// </summary>
        public String ExecuteUpdateOnLineCommand(String sOffDir, string sModelName, ref ICallBackAgent xCallBackAgentObject)
        {
            return ConfigDLLAppContent.ExecuteUpdateOnLineCommand(sOffDir, sModelName, ref xCallBackAgentObject);
        }
        /// <summary>
        /// Changes only the in-memory m_TreatSuspectedAsGood; nothing here writes it to the
        /// database. The next ProjectName assignment reloads it from the TreatSuspectedAsGood setup
        /// value, giving 0 again if that value is null or false.
        /// </summary>
        public String UpdateTreatSuspectedAsGood(string sPw, Int16 iTreatSuspectedAsGood)
        {
            String sRet = "";
            try
            {
                if (ConfigDLLAppContent.m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto A;
                }
                // Stores the caller's Int16 as is, whereas the ProjectName setter only ever stores
                // 0 or 1.
                AppContentBase.m_TreatSuspectedAsGood = iTreatSuspectedAsGood;
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        A:
            if (sRet != "") sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return (sRet);
        }

        /// <summary>
        /// dtLastFetch travels by ref so the helper can update it, and new messages come back in
        /// lstMessage.
        /// </summary>
        public String GetNewMessage(string sFilePathName, string sPreviousMessage, ref DateTime dtLastFetch, out List<string> lstMessage)
        {
            return FileFolderUtils.GetNewMessage(sFilePathName, sPreviousMessage, ref dtLastFetch, out lstMessage);
        }

        /// <summary>
        /// Forwards to FileFolderUtils and returns its text.
        /// </summary>
        public string SynchWithTimeStampsOnplot()
        {
            return FileFolderUtils.SynchWithTimeStampsOnplot();
        }

        /// <summary>
        /// Forwards the mapped model name, the sets and the maps of tags and signals. The messages,
        /// the rename flags and the map of tag names to IDs come back through the outs.
        /// </summary>
        public String CheckConflictsBeforePublish(string sPw, string sMappedModelName,
                                                  HashSet<int> hsTIDReferenedByMappedModel,
                                                  Dictionary<String, Tuple<String, Int16, String, String>> dicAOLTagNameUTagTypeDeviceDS,
                                                  Dictionary<String, Tuple<String, Boolean>> dicAOLPWSigNameTagNameU,
                                                  Dictionary<String, Dictionary<String, Tuple<String, Boolean>>> dicAOLMWModelNameUSigNameTagNameU,
                                                  HashSet<String> hsSigTagnameUInAOLNotInUse, out List<String> lstMessage, out Boolean bPWSigTagRenamed,
                                                  out Boolean bMWSigTagRenamed, out Dictionary<String, Int32> dicPDReferredTagnameUTID)
        {
            return ConfigDLLAppContent.CheckConflictsBeforePublish(sPw, sMappedModelName,
                                                                   hsTIDReferenedByMappedModel, dicAOLTagNameUTagTypeDeviceDS,
                                                                   dicAOLPWSigNameTagNameU,
                                                                   dicAOLMWModelNameUSigNameTagNameU,
                                                                   hsSigTagnameUInAOLNotInUse, out lstMessage,
                                                                   out bPWSigTagRenamed, out bMWSigTagRenamed, out dicPDReferredTagnameUTID);
        }

        /// <summary>
        /// Returns the custom units types and units tables.
        /// </summary>
        public String GetCustomUOMRSs(string sPw, out DataTable rsUnitsTypes, out DataTable rsUnits)
        {
            return ConfigDLLAppContent.GetCustomUOMRSs(sPw, out rsUnitsTypes, out rsUnits);
        }

        /// <summary>
        /// Called from Project Merge to get one modelrow and one note in setup table
        /// </summary>
        public String GetSetupModelsRSs(string sPw, int iMID, out DataTable rsSetup, out DataTable rsModels)
        {
            // Returns the setup and models tables for model iMID.
            return ConfigDLLAppContent.GetSetupModelsRSs(sPw, iMID, out rsSetup, out rsModels);
        }
        /// <summary>
        /// Returns five tables for model iMID in one call.
        /// </summary>
        public String GetCRJXandSigTIDMIDsRSs(string sPw,int iMID, 
            out DataTable rsSigTIDMIDs, out DataTable rsCaseScripts, out DataTable rsReadSupScripts, out DataTable rsJournals, out DataTable rsXFiles)
        {
            return ConfigDLLAppContent.GetCRJXandSigTIDMIDsRSs(sPw, iMID, out rsSigTIDMIDs, out rsCaseScripts, out rsReadSupScripts, out rsJournals, out rsXFiles);
        }

        /// <summary>
        /// Read-only property form of GetAOLSysWorkDirModifiedProjectNameConfig.
        /// </summary>
        public String AOLSysWorkDirModifiedProjectNameConfig
        {
            get
            {
                return ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig;
            }
        }

        /// <summary>
        /// Returns, for pattern iPatternID, parallel lists of tag IDs, tag names, start and end
        /// times, and the results.
        /// </summary>
        public String SearchPattern(string sPw, Int32 iPatternID, 
            out List<Int32> lstTID, out List<String> lstTagName, out List<DateTime> lstStartTime,
            out List< DateTime> lstEndTime, out List<List<Tuple<float, float, float, float, float>>> lstPSResult)
        {
            return ConfigDLLAppContent.SearchPattern(sPw, iPatternID, out lstTID, out lstTagName, out lstStartTime, out lstEndTime, 
                out lstPSResult);
        }

        /// <summary>
        /// Per instance, unlike the static state: each TheConfig keeps its own value, which the
        /// constructor sets to an empty string.
        /// </summary>
        private String m_CorrespondingAOLDBPathName;

        /// <summary>
        /// Plain get and set; no other member of this class reads the value.
        /// </summary>
        public String CorrespondingAOLDBPathName
        {
            get { return m_CorrespondingAOLDBPathName; }
            set { m_CorrespondingAOLDBPathName = value; }
        }

        /// <summary>
        /// Passes the caller's password and the tag ID text to ConfigDLLAppContent.
        /// </summary>
        public String ClearInitTag(string sPwIn, string sTID)
        {
            return ConfigDLLAppContent.ClearInitTag(sPwIn, sTID);
        }
        
        /// <summary>
        /// Required as exe and tom model directory and each file can not be transported.
        /// First thing to write is which directory, from opened project or default or both
        /// Later if needed, it can be expanded to file level, but current requirement has no that needs
        /// It is used from within calulation service app domain and set Ok flag and timestamp in config database.
        /// A corresponding one is on client side to consume this interface.
        /// </summary>
        public String CopyFilesAndFolders(string sNames, string sTypes, string sSrcDir, string sDesDir)
        {
            // Passes the name and type lists and both folders unchanged.
            return FileFolderUtils.CopyFilesAndFolders(sNames, sTypes, sSrcDir, sDesDir);
        }

        /// <summary>
        /// Saves sFilecontent to sClientLayoutFilePathName through AppUtils.
        /// </summary>
        public string SaveAppSettings(string sClientLayoutFilePathName, string sFilecontent)
        {
            String strError = "";
            try
            {
                // AppUtils returns its own error text; the catch covers anything it throws.
                strError = AppUtils.SaveAppSettings(sClientLayoutFilePathName, sFilecontent);
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Reads a client layout settings file from a path given as is.
        /// </summary>
        public string GetAppSettings(string sClientLayoutFilePathName, out string sFilecontent, out bool bFileExists)
        {
            String strError = "";
            sFilecontent = "";
            bFileExists = false;
            try
            {
                // A missing file is not an error: the call returns an empty string with
                // bFileExists false and empty content.
                if (File.Exists(sClientLayoutFilePathName) == false)
                    goto A;

                // Reads the file as UTF-16 through Encoding.Unicode, using the overload whose
                // result is an error string.
                strError = FileFolderUtils.GetFileContentWithEncoding(Encoding.Unicode, sClientLayoutFilePathName, out sFilecontent);
                if (strError != "")
                {
                    goto A;
                }
                // Set only after the read succeeds, so true always comes with content that was
                // actually read.
                bFileExists = true;
            }
            catch (Exception ex)
            {
                strError = ex.Message + "\r\n" + ex.StackTrace;
            }
        A:
            if (strError != "") strError += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return strError;
        }

        /// <summary>
        /// Stores iPID against the model file path under ProjectTopDir.
        /// </summary>
        public string SaveModelProcessInfo(string sModelFilePathName, int iPID)
        {
            return FileFolderUtils.SaveModelProcessInfo(AppContentBase.ProjectTopDir, sModelFilePathName, iPID);
        }

        /// <summary>
        /// Removes what SaveModelProcessInfo stored for the model file path.
        /// </summary>
        public string DeleteModelProcessInfo(string sModelFilePathName)
        {
             return FileFolderUtils.DeleteModelProcessInfo(AppContentBase.ProjectTopDir, sModelFilePathName);
        }

        #endregion
        #endregion
    }
}
