/*
 * Converts an offline simulation model into its online form and builds the model's variable list
 * database from a live engine session. APEOOffToOn drives the whole process. It calls
 * GenerateInpAndAppdf to refresh the exported .inp/.appdf files, copies files to the online
 * folder, and runs the model's update command through ExecuteUpdateOnLineCommand. It then uses
 * OpenAPEOFile to start the engine and load the .appdf file, and walks the engine's flowsheet into
 * the VarList table. The static fields m_APEOCom, m_SimEng, m_APServer and m_APProcessID hold the
 * engine session between these calls, and FreeUpAPEO/TerminateAPEO release it. Each method that
 * returns a string returns "" on success, or an error text ending in a "Routine=Class.Signature"
 * trailer.
 */
using System;
using Microsoft.VisualBasic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using AOLUtils;
using AOLLocalization.Properties;
using APSERVERDLLLib;
using APConnect;
using SimulatorUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Starts an engine process, loads the model's .appdf file from sOffDir and runs an
        /// optional initialization script. On success m_APEOCom and m_SimEng stay alive for the
        /// caller, while m_APServer is released before returning. On failure the engine objects are
        /// freed and the engine process is killed. iModelType is accepted but not read here.
        /// </summary>
        public static string OpenAPEOFile(string sOffDir,string sModelName,short iModelType,string ScrName)
        {
            string result = "";
            string sInpFile;
            string sPdfFile;
            // A progress marker raised as the method advances. It is reported as "EI=" in the
            // error text, so a failure after the third failed load attempt, for example, reads
            // "EI=9".
            short ErrorIndicator = 0;
            string TempErrMsg = "";
            int status = 0;
            bool bP1;
            string sDllFile;
            string[] TheLicenseAttrInArray;
            int NoOfLicensedOpt;
            string sInternalVer = "";

            int i;

            try
            {
                // Cleared first so that a failure before the new engine reports its handle cannot
                // make the cleanup kill a process left from an earlier call.
                m_APProcessID = 0;

                result = GetAPlusInternalVersion(out sInternalVer);
                if (result.Length > 0)
                    goto CleanUpAndExit;
                ErrorIndicator = 1;

                // Type.GetTypeFromProgID returns null when the version-qualified ProgID is not
                // registered, and the ?? then falls back to the interop type APEngConnect itself.
                m_APEOCom = (APEngConnect)Activator.CreateInstance(Type.GetTypeFromProgID("APConnect.APEngConnect." + sInternalVer) ?? typeof(APEngConnect));

                // The handle is captured right after creation so the cleanup block can still kill
                // the engine process if any later step fails.
                m_APProcessID = m_APEOCom.ProcessHandle;

                ErrorIndicator = 3;

                if (m_APEOCom == null)
                {
                    ErrorIndicator = 4;
                    result = Resources.FailedToCreateAspenPlusObject;
                    goto CleanUpAndExit;
                }

                //Set working directory
                m_APEOCom.SetClientWorkingDirectory(sOffDir);

                //Set file name

                sInpFile = Path.ChangeExtension(sModelName, null);

                // ChangeExtension with null strips the extension, so a model named "Plant.xyz"
                // gives "Plant". Any stale Plant.dll and Plant.lib in sOffDir are deleted before
                // loading.
                sDllFile = Path.Combine(sOffDir, sInpFile + ".dll");
                if (File.Exists(sDllFile))
                    File.Delete(sDllFile);

                sDllFile = Path.Combine(sOffDir, sInpFile + ".lib");
                if (File.Exists(sDllFile))
                    File.Delete(sDllFile);


                // The name stays relative. The existence check below uses the full path, but the
                // engine receives only the bare name and resolves it against the working directory
                // set above.
                sInpFile = sInpFile + ".appdf";


                sPdfFile = Path.Combine(sOffDir, sInpFile);
                if (!File.Exists(sPdfFile))
                {
                    result = string.Format(Resources.FileDoesNotExist, sPdfFile);
                    goto CleanUpAndExit;
                }

                ErrorIndicator = 8;
                // Fills the license attribute array that the load loop below tries in turn. Any
                // error from this call ends the method before the engine loads anything.
                result = RegUtils.GetAspenPlusRTOLicenseOptionAndAttributeArray(out TheLicenseAttrInArray, out NoOfLicensedOpt);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                ErrorIndicator = 9;

                // Makes up to three load attempts, each with a different license attribute, and
                // stops at the first attempt where InitFromPDFFile returns 0. If the array is
                // shorter than needed, the bad index is caught by the inner catch and counts as a
                // failed attempt.
                for (i = 0; i < 3; i++)
                {
                    // Cleared on every pass, so only the exception from the last attempt reaches
                    // the error message.
                    TempErrMsg = "";
                    try
                    {
                        m_APEOCom.SetCommandAttribute(TheLicenseAttrInArray[i]);
                        // A copy is passed because InitFromPDFFile takes the name by ref and could
                        // overwrite sInpFile.
                        string sInpFileArg = sInpFile;

                        if (m_APEOCom.InitFromPDFFile(ref sInpFileArg, APConnType.APCONNTYPE_POINTERS) == 0)
                            break;
                    }
                    catch (Exception e)
                    {
                        TempErrMsg = e.Message + "\r\n" + e.StackTrace;
                    }

                    // Reached only when the third attempt has also failed, whether by a non-zero
                    // return or by an exception. The last exception text, if there is one, is put
                    // in front of the load-failure message.
                    if (i == (3 - 1))
                    {
                        result = string.Format(Resources.FailedToLoadFile, sInpFile);
                        if (TempErrMsg.Length > 0)
                            result = TempErrMsg + "\r\n" + result;
                        goto CleanUpAndExit;
                    }
                }


                ErrorIndicator = 10;
                // m_SimEng is the object later walked by BuildEOTree and BuildEOStrVars in
                // APEOOffToOn, which is why it survives this method's cleanup on success.
                m_SimEng = (ASCClassLib380.ASCSimulation)m_APEOCom.GetEngineSimulation();

                // A flowsheet that loads with zero variables is synchronized so that a variable
                // set exists before the tree is built.
                if (((ASCClassLib380.IASCBlock)((ASCClassLib380.IASCSimulation2)(m_SimEng)).Flowsheet).Variables.Count == 0)
                    m_APEOCom.SynchronizeEO();



                // m_APServer is needed only by the script driver below. It is released at the end
                // of this method on every path.
                m_APServer = (IAPServerRte)m_APEOCom.GetAPServer();


                ErrorIndicator = 16;


                // A blank or whitespace-only script name skips the script step entirely.
                if (ScrName.Trim() != "")
                {
                    ErrorIndicator = 18;
                    if (File.Exists(Path.Combine(sOffDir, ScrName)))
                    {
                        ErrorIndicator = 19;

                        APEOUtils.InvokeScriptDrvrForAPEO(m_APServer, m_SimEng, sOffDir, ScrName, m_MsgTextParamName, m_MsgFlagParamName, "", ref status);

                        ErrorIndicator = 20;
                    }
                    else
                    {
                        // A named script that does not exist in sOffDir is treated as success
                        // (status 0), not as an error.
                        ErrorIndicator = 21;
                        status = 0;
                        ErrorIndicator = 22;
                    }
                    ErrorIndicator = 23;

                    // Any non-zero status set by the script driver through its ref argument fails
                    // the open.
                    if (status != 0)
                    {
                        ErrorIndicator = 24;
                        result = string.Format(Resources.ErrorInvokingInitializationScript, ScrName);
                        goto CleanUpAndExit;
                    }
                }


                ErrorIndicator = 25;
            }
            catch (Exception e)
            {
                // Exceptions escape the label jumps, so ErrorIndicator still holds the last marker
                // reached when the diagnostics are added below.
                result = e.Message + "\r\n" + e.StackTrace;
            }
        CleanUpAndExit:

            if (result != "")
            {
                // Adds the routine name, the progress marker and the script status. For example, a
                // failed script with status 3 ends with "EI=24.  stat=3".
                result = result + "\r\n" +
                   "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString()
                   + ".  " + "EI=" + ErrorIndicator.ToString() + ".  " + "stat=" + status.ToString(); ;
                try
                {
                    // Releases the COM objects and waits for the process to exit. It then kills
                    // the process by handle if one was recorded, and zeroes the handle so it is
                    // not reused. Errors during this teardown are swallowed.
                    FreeUpAPEO(sInternalVer);
                    if (m_APProcessID != 0)
                    {
                        AppUtils.KillProcess(m_APProcessID, AOLUtils.FileNames.APCONSVR, true, out bP1);
                        m_APProcessID = 0;
                    }



                }
                catch (Exception)
                {
                }

            }

            // Runs on success as well as on failure. ReleaseComObject returns the remaining
            // reference count, so the loop repeats until the count reaches 0. If FreeUpAPEO
            // already ran, m_APServer is null and nothing happens here.
            try
            {
                if (m_APServer != null)
                {
                    while (true)
                    {
                        if (System.Runtime.InteropServices.Marshal.ReleaseComObject(m_APServer) == 0)
                            break;
                    }
                    m_APServer = null;
                }
            }
            catch
            {
            }




            // On failure this adds a second routine trailer after the one added above.
            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return result;
        }//OpenAPEOFile

        /// <summary>
        /// Performs the offline-to-online step for one model: optionally regenerate the .inp/.appdf
        /// files, copy them to sOnDir, run the model's update command, and, when bGenVarList is
        /// true, rebuild the variable list database in sOnDir. iMID, bRunModelInRTOMode and
        /// iAPRunType are not read here.
        /// </summary>
        public static string APEOOffToOn(bool bDoCopy, string sNames, string sTypes, bool bGenVarList, int iMID,
    short iModelType, string sModelName, string sOffDir, string sOnDir, bool bRunModelInRTOMode,
    short iAPRunType, ref ICallBackAgent xCallBackAgentObject)
        {

            string result = "";

            string sModelFile;
            string sVarDBFileName;
            string sVersion;
            string varDbFilePathName;

            int status = 0;

            // DBNull marks "no value yet". Each configuration query below overwrites it, and a
            // DBNull result means the column is NULL.
            object TheRetObject = DBNull.Value;

            string sINPFile;

            string Query = "";
            string sInternalAPEO = "";
            string sParentName, sParentPath;
            UnitsGroup theUnitsGroup;

            // These three flags are set by GenerateInpAndAppdf. They decide below whether the
            // freshly generated files must be pushed to the online folder by hand.
            bool isThisModelInpExists = false;
            bool isThisModelAppdfExists = false;
            bool isInpAppdfGenerated = false;

            try
            {


                // An initialization failure jumps to cleanup, which also clears m_APInUse.
                result = ConfigUtils.InitializationForAPEOOff2On(ref xCallBackAgentObject);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                // m_APInUse acts as a single-user guard over the shared engine fields. A second
                // caller is turned away with a busy message.
                if (m_APInUse == true)
                {
                    result = Resources.ConfigurationServerIsBusyPleaseTryAgainLater;
                    // Returns directly instead of jumping to cleanup, so the flag owned by the
                    // running call is not cleared and its engine session is not terminated.
                    return result;
                }

                m_APInUse = true;

                // Without bGenVarList the files are neither regenerated nor is the variable list
                // built. Only the copy and the update command run.
                if (bGenVarList == true)
                {
                    result = GenerateInpAndAppdf(xCallBackAgentObject, sOffDir, sModelName, iModelType,
                        out isThisModelInpExists, out isThisModelAppdfExists, out isInpAppdfGenerated);
                    if (result.Length > 0)
                        goto CleanUpAndExit;
                }



                // The generic copy uses the sNames/sTypes lists. The block below adds the
                // generated .inp/.appdf files, which those lists may not contain.
                if (bDoCopy == true)
                {

                    xCallBackAgentObject.SendMessageBack(Resources.CopyingFilesToOnlineDirectory);

                    result = FileFolderUtils.CopyFilesFoldersFromOfflineToOnline(sModelName, sOffDir, sOnDir,
                        sNames, sTypes);
                    if (result.Length > 0) { goto CleanUpAndExit; }

                    // Applies only when this run created both files from scratch, meaning neither
                    // existed in sOffDir beforehand.
                    if (isInpAppdfGenerated == true  &&  isThisModelInpExists==false  &&  isThisModelAppdfExists==false)
                    {
                        // Turns the model name into the name of its online subfolder. The sINPFile
                        // variable receives that folder name, not a file name.
                        result=StringUtils.ModelNameToModelFolderName(sModelName,out sINPFile);
                        if (result.Length > 0) { goto CleanUpAndExit; }
                    
                        if (!Directory.Exists(sOnDir))
                            Directory.CreateDirectory(sOnDir);

                        string OnlineFolder;
                        OnlineFolder = Path.Combine(sOnDir, sINPFile);
                        if (!Directory.Exists(OnlineFolder))
                            Directory.CreateDirectory(OnlineFolder);

                        string FileNameOnly = System.IO.Path.GetFileNameWithoutExtension(sModelName);
                        string OfflineFileName = Path.Combine(sOffDir, FileNameOnly + ".inp");
                        string OfflineFileName2 = Path.Combine(sOffDir, FileNameOnly + ".appdf");

                        string OnlineFileName = Path.Combine(OnlineFolder, FileNameOnly + ".inp");
                        string OnlineFileName2 = Path.Combine(OnlineFolder, FileNameOnly + ".appdf");

                        // If either file is missing from the online folder, both are copied and
                        // any existing copy is overwritten.
                        if ((File.Exists(OnlineFileName) == false)
                            ||
                            (File.Exists(OnlineFileName2) == false))
                        {
                             sModelFile = Resources.SinceBothTheOfflineFolderAndTheOnlineFolderDidNotContainTheModelSInpAndAppdfFilesTheGenerBBB;
                             xCallBackAgentObject.SendMessageBack(sModelFile);

                            //do not use FileFolderUtils.CopyFile, because if the files does not exist the copy function does not
                            //trow an exception, it jut receive an error message

                            

                            try
                            {
                                sModelFile = Resources.CopyingInpFileToOnlineFolder;
                                xCallBackAgentObject.SendMessageBack(sModelFile);


                                // Only reports the missing source. File.Copy below still runs,
                                // throws, and the catch reports the error.
                                if (File.Exists(OfflineFileName) == false)
                                {
                                    sModelFile = string.Format(Resources.FileDoesNotExist, OfflineFileName);
                                    xCallBackAgentObject.SendMessageBack(sModelFile);
                                }




                                // Each copy has its own try block, so a failed .inp copy does not
                                // stop the .appdf copy. These failures are sent to the callback
                                // only and do not set result.
                                File.Copy(OfflineFileName, OnlineFileName, true);
                                sModelFile = Resources.InpFileCopiedToOnlineFolder;
                                xCallBackAgentObject.SendMessageBack(sModelFile);
                            }
                            catch (Exception e)
                            {
                                sModelFile = Resources.ErrorEncounteredWhileCopyingInpFile + "\r\n" + e.StackTrace;
                                xCallBackAgentObject.SendMessageBack(sModelFile);
                            }

                            try
                            {
                                sModelFile = Resources.CopyingAppdfFileToOnlineFolder;
                                xCallBackAgentObject.SendMessageBack(sModelFile);


                                if (File.Exists(OfflineFileName2) == false)
                                {
                                    sModelFile = string.Format(Resources.FileDoesNotExist, OfflineFileName2);
                                    xCallBackAgentObject.SendMessageBack(sModelFile);
                                }



                                File.Copy(OfflineFileName2, OnlineFileName2, true);
                                sModelFile = Resources.AppdfFileCopiedToOnlineFolder;
                                xCallBackAgentObject.SendMessageBack(sModelFile);
                            }
                            catch (Exception e)
                            {
                                sModelFile = Resources.ErrorEncounteredWhileCopyingAppdfFile + "\r\n" + e.StackTrace;
                                xCallBackAgentObject.SendMessageBack(sModelFile);
                            }

                        }





                    }//isInpAppdfGenerated==true


                    xCallBackAgentObject.SendMessageBack(Resources.FilesCopiedToOnlineDirectory);
                }

                // Runs even when bGenVarList is false. A model with no stored command makes this a
                // no-op.
                result = ConfigDLLAppContent.ExecuteUpdateOnLineCommand(sOffDir, sModelName,ref xCallBackAgentObject);
                if (result.Length > 0)
                    goto CleanUpAndExit;


                if (bGenVarList == false)
                    goto CleanUpAndExit;


                xCallBackAgentObject.SendMessageBack(Resources.GeneratingModelVariableList);

                // The shared configuration database connection is used under
                // m_cnCfgDBSQLLockObject, so each query runs while no other thread is using it.
                lock (m_cnCfgDBSQLLockObject)
                {
                    // The model name is embedded in a quoted literal, so EscapeSqlText doubles any
                    // single quote in it first.
                    result = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), "SELECT ScrVarList FROM Models WHERE ModelName='" +
                    EscapeSqlText(sModelName) + "'", out TheRetObject);
                }
                if (result.Length > 0)
                    goto CleanUpAndExit;

                string scriptName;

                // A NULL ScrVarList becomes "", which OpenAPEOFile treats as "no initialization
                // script".
                if (TheRetObject == System.DBNull.Value)
                    scriptName = "";
                else
                    scriptName = TheRetObject.ToString();


                lock (m_cnCfgDBSQLLockObject)
                {
                    result = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), "SELECT MsgFlagParamName FROM Models WHERE ModelName='" +
                        EscapeSqlText(sModelName) + "'", out TheRetObject);
                }

                if (result.Length > 0)
                    goto CleanUpAndExit;

                // The message flag and message text parameter names are stored in static fields,
                // where OpenAPEOFile passes them on to the script driver.
                if (TheRetObject == System.DBNull.Value)
                    m_MsgFlagParamName = "";
                else
                    m_MsgFlagParamName = TheRetObject.ToString();



                lock (m_cnCfgDBSQLLockObject)
                {
                    result = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), "SELECT MsgTextParamName FROM Models WHERE ModelName='" +
                        EscapeSqlText(sModelName) + "'", out TheRetObject);
                }

                if (result.Length > 0)
                    goto CleanUpAndExit;

                if (TheRetObject == System.DBNull.Value)
                    m_MsgTextParamName = "";
                else
                    m_MsgTextParamName = TheRetObject.ToString();


                // Collects custom units of measure from the model's .inp file in sOffDir before
                // the engine is opened.
                result = CollectAspenPlusCustomUOMFromInpFile(sModelName, sOffDir);
                if (result.Length > 0)
                    goto CleanUpAndExit;



                // Starts the engine session that the tree walk below reads from m_SimEng.
                // TerminateAPEO in cleanup ends that session.
                result = OpenAPEOFile(sOffDir, sModelName, iModelType,scriptName);
                if (result.Length > 0)
                    goto CleanUpAndExit;


                string sHsh;

                // Supplies the variable database file name, its version, and a hash value that is
                // not used afterwards.
                result = FileFolderUtils.GetVarListDBName(iModelType, (short)2, sModelName,
                                            out sHsh, out sVarDBFileName, out sVersion);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                varDbFilePathName = Path.Combine(sOnDir, sVarDBFileName);

                // Creates the variable list database file in sOnDir for the project before it is
                // opened below.
                result = AppUtils.CreateVarDB(AppContentBase.ProjectName, sOnDir, sVarDBFileName, sVersion);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                // These statics are shared with ConfigUtils.AddANodeEO, BuildEOTree and
                // CommitRowsForAPEO, which write rows through m_cnVarList.
                ConfigUtils.m_VarDBDataFilePathName = varDbFilePathName;
                ConfigUtils.m_ModelName = sModelName;

                result = SQLDBUtils.ConnectToDBByProjectNameDataFilePathName(AppContentBase.ProjectName, varDbFilePathName, out ConfigUtils.m_cnVarList);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                // Clears any rows left from an earlier generation, so the list always reflects
                // only this run.
                result = SQLDBUtils.ExecuteNonQuery(ConfigUtils.m_cnVarList, "DELETE FROM VarList");
                if (result.Length > 0)
                    goto CleanUpAndExit;

                // Resets the node counters that ConfigUtils uses while adding rows. m_Pos of -1
                // means no rows are pending commit.
                ConfigUtils.m_APEO_XID = 0;
                ConfigUtils.m_Pos = -1;
                ConfigUtils.m_ID = 0;



                // Every path in the tree starts with "Root" followed by the EO delimiter.
                sParentName = "Root";
                sParentPath = sParentName + ConfigUtils.m_EODelimiter;
                theUnitsGroup = AppContentBase.m_TheStaticProjInfo.theUnitsGroup;

                // Adds the root folder node. m_APEO_XID is passed by ref so the counter advances
                // for the nodes added after it.
                result = ConfigUtils.AddANodeEO(theUnitsGroup, 0, (short)VarTreePrefix.FOLDERNODEPREFIX,
                    sParentName, "", "", 0, 0,
                    (short)APValidationMethod.NOVALIDATION, (short)APNodeEditabilityOption.NONEEDITABLE,
                    1e+30, -1e+30, 3.6e+38, ref status, ref ConfigUtils.m_APEO_XID,
                    sParentName);
                if (result.Length > 0)
                    goto CleanUpAndExit;


                int iVarNeedToConvertToActualBase = 0;

                result= GetAPlusInternalVersion(out sInternalAPEO);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                // The flowsheet walk runs only when the engine version matches
                // VersionHelper.InternalVersion. Otherwise the list keeps just the root node.
                if(sInternalAPEO==VersionHelper.InternalVersion)
                { 
                    // The walk adds one row per block variable through ConfigUtils.
                    // iVarNeedToConvertToActualBase accumulates the variable count that is saved
                    // later.
                    result = BuildEOTree(theUnitsGroup,
                        ((ASCClassLib380.IASCBlock)((ASCClassLib380.IASCSimulation2)m_SimEng).Flowsheet).Blocks,
                        sParentPath, status, ref iVarNeedToConvertToActualBase);
                    if (result.Length > 0)
                        goto CleanUpAndExit;

                    // A non-negative m_Pos means rows are still buffered, so they are flushed
                    // before the string variables are added.
                    if (ConfigUtils.m_Pos >= 0)
                    {
                        result = ConfigUtils.CommitRowsForAPEO();
                        if (result.Length > 0)
                            goto CleanUpAndExit;
                    }



                    // Adds the flowsheet's string variables under the same root path, starting at
                    // level 1, and keeps adding to the same variable count.
                    result = BuildEOStrVars(theUnitsGroup,
                        ((ASCClassLib380.IASCSimulation2)m_SimEng).Flowsheet, sParentPath, 1, Query, ref iVarNeedToConvertToActualBase);
                    if (result.Length > 0)
                        goto CleanUpAndExit;
                }


                // Flushes any rows still buffered after the string variables, or after only the
                // root node when the walk was skipped.
                if (ConfigUtils.m_Pos >= 0)
                {
                    result = ConfigUtils.CommitRowsForAPEO();
                    if (result.Length > 0)
                        goto CleanUpAndExit;
                }


                // Processes the custom units referenced by the rows just written.
                result = ProcessCustmUnitsUsedByAPEOVarList(ref xCallBackAgentObject);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                
                // Reports ConfigUtils.m_NumberOfNodesProcessed through the off-to-on callback
                // agent held in ConfigUtils.
                result = ConfigUtils.AcknowledgeNumberOfProcessedNodes(ConfigUtils.m_Off2OnCallBackAgent, ConfigUtils.m_NumberOfNodesProcessed);
                if (result.Length > 0)
                    goto CleanUpAndExit;


                xCallBackAgentObject.SendMessageBack(Resources.CountingNumberOfModelVariables);
                xCallBackAgentObject.SendMessageBack(string.Format(Resources.ThereAreVariables, iVarNeedToConvertToActualBase.ToString()));

                xCallBackAgentObject.SendMessageBack(Resources.SavingNumberOfModelVariables);
                // Stores the accumulated count in every row of XFileTimeStamp, since the UPDATE
                // has no WHERE clause.
                Query = "UPDATE XFileTimeStamp SET NumVar = " + iVarNeedToConvertToActualBase.ToString();
                result = SQLDBUtils.ExecuteNonQuery(ConfigUtils.m_cnVarList, Query);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                xCallBackAgentObject.SendMessageBack(Resources.NumberOfVariablesSaved);

                xCallBackAgentObject.SendMessageBack(Resources.ModelVariableListGenerated);

            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }
        // Every path, except the busy early return above, passes through this label, so the
        // database connection, the engine session and the busy flag are released on both success
        // and failure.
        CleanUpAndExit:

            if (ConfigUtils.m_cnVarList != null)
            {
                // Closes the variable list connection and sets the shared field to null.
                SQLDBUtils.CloseDBConnection(ref ConfigUtils.m_cnVarList,true);
                ConfigUtils.m_cnVarList = null;
            }


            // Ends the engine session that OpenAPEOFile started. sInternalAPEO is still "" if the
            // run failed before the version was read.
            TerminateAPEO(sInternalAPEO);



            // A second deletion pass over sOffDir runs when the first pass returns true.
            if (FileFolderUtils.DelAPFiles(sOffDir) == true)
                FileFolderUtils.DelAPFiles(sOffDir);

            // Clearing the flag last lets the next caller in only after the session and files have
            // been released.
            m_APInUse = false;


            if (result.Length > 0)
            {
                result = result + "\r\n" +
                    "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                     + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }


            return result;
        }//APEOOffToOn

        /// <summary>
        /// Looks up the model's UpdateOnlineCmd in the Models table and, when it is set, runs it
        /// through UpdateOnLineCMD in sOffDir. Returns "" when the column is NULL or empty.
        /// </summary>
        public static string ExecuteUpdateOnLineCommand(string sOffDir, string sModelName,
             ref ICallBackAgent xCallBackAgentObject)
        {
            string result = "";
            object retObj = System.DBNull.Value;

            try
            {

                lock (m_cnCfgDBSQLLockObject)
                {
                    result = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), "SELECT UpdateOnlineCmd FROM Models WHERE ModelName='" + EscapeSqlText(sModelName) + "'",
                        out retObj);
                }

                if (result != "")
                    goto CleanUpAndExit;

                string sCmd;
                // A NULL column and an empty string are both treated as "no command".
                if (retObj == System.DBNull.Value)
                    sCmd = "";
                else
                    sCmd = retObj.ToString();
                if (sCmd != "")
                {
                    result = UpdateOnLineCMD(sCmd, sOffDir, ref xCallBackAgentObject);
                    if (result != "")
                        goto CleanUpAndExit;
                }


            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }

        CleanUpAndExit:

            if (result != "")
            {
                result = result + "\r\n" +
                    "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                     + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }


            return result;
        }//ExecuteUpdateOnLineCommand

        /// <summary>
        /// Doubles every single quote so the text can sit inside a '...' SQL literal: A'B becomes
        /// A''B. A null input yields "".
        /// </summary>
        private static string EscapeSqlText(string sText)
        {
            if (sText == null)
                return "";
            return sText.Replace("'", "''");
        }//EscapeSqlText

        /// <summary>
        /// Releases the engine COM objects in order: the APServer first, then the simulation
        /// object, then the connection object. It then waits for the engine process (m_APProcessID)
        /// to exit.
        /// </summary>
        public static string FreeUpAPEO(string sAPInternalVersion)
        {
            string result = "";

            try
            {
                // ReleaseComObject returns the remaining reference count, so the loop ends at 0,
                // when the runtime wrapper holds no more references.
                if (m_APServer != null)
                {
                    while (true)
                    {
                        int result2 = Marshal.ReleaseComObject(m_APServer);
                        if (result2 == 0)
                        {
                            break;
                        }
                    }
                    m_APServer = null;
                }

                // m_SimEng is released only when the caller's version matches
                // VersionHelper.InternalVersion. A mismatched or empty version leaves the field as
                // it is.
                if (sAPInternalVersion == VersionHelper.InternalVersion)
                {
                    if (m_SimEng != null)
                    {
                        while (true)
                        {
                            int result2 = Marshal.ReleaseComObject(m_SimEng);
                            if (result2 == 0)
                            {
                                break;
                            }
                        }
                        m_SimEng = null;
                    }
                }

                // The connection object is released after the objects obtained from it.
                if (m_APEOCom != null)
                {
                    while (true)
                    {
                        if (Marshal.ReleaseComObject(m_APEOCom) == 0)
                            break;
                    }
                    m_APEOCom = null;
                }

                bool bP1;
                float fp;

                // Waits on the process recorded by OpenAPEOFile. Whether it ended is reported
                // through bP1, but the value is not checked here.
                AppUtils.WaitForProcessToEnd(FileNames.APCONSVR, m_APProcessID, out bP1, out fp);

            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }

            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return result;
        }//FreeUpAPEO

        
        /// <summary>
        /// Maps a physical type name to a unit type ID. An empty name or "UNTYPED" (in any letter
        /// case) gives 44. Any other name is looked up, and a failed lookup gives ID 0 instead of
        /// an error.
        /// </summary>
        public static string GetUTypeIDFromPhysicalTypeNameInModelForAPEODuringOffToOn(string sPhysicalTypeName, out int iUTypeID)
        {
            string result = "";
            iUTypeID = 0;

            try
            {

                // A null name throws here. The catch turns that into an error result rather than a
                // default ID.
                if (sPhysicalTypeName.Length == 0)      //Aspen Plus only
                {
                    iUTypeID = 44;
                }
                else if (string.Compare(sPhysicalTypeName, "UNTYPED", true) == 0)      //Aspen Plus only
                {
                    iUTypeID = 44;
                }
                else
                {
                    // Set before the lookup so the ID is 0 if the lookup does not assign it.
                    iUTypeID = 0;
                    result = GetUTIDByUTNameInModelForAPEO(sPhysicalTypeName, out iUTypeID);
                    if (result.Length > 0)
                    {
                        // The lookup error is dropped on purpose: an unknown type name gives ID 0
                        // and an empty result.
                        result = "";
                        iUTypeID = 0;
                    }
                }

            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }

            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }


            return result;

        }//GetUTypeIDFromPhysicalTypeNameInModelForAPEODuringOffToOn

        /// <summary>
        /// Looks up a unit type ID by its system name in the project's units group. The lookup's
        /// error text, with a routine trailer added, becomes the result.
        /// </summary>
        public static string GetUTIDByUTNameInModelForAPEO(string sUTypeName, out int iUTypeID)
        {
            string result = "";

            iUTypeID = 0;
            try
            {
                // The units group comes from AppContentBase.m_TheStaticProjInfo, so project
                // information must be loaded before this is called.
                result = AppContentBase.m_TheStaticProjInfo.theUnitsGroup.GetUTIDBySysUTName(sUTypeName, out iUTypeID);
                if (result.Length > 0)
                    goto CleanUpAndExit;

            
            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }
        CleanUpAndExit:

            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }


            return result;
        }//GetUTIDByUTNameInModelForAPEO

        /// <summary>
        /// Ensures sOffDir holds up-to-date .inp and .appdf exports of the model. When both exist
        /// and are newer than the model file, nothing is done. Otherwise the model is opened,
        /// solved and exported. bInpExists and bAppdfExists describe the state before generation,
        /// and bInpAppdfGenerated is set only after both exports succeed.
        /// </summary>
        public static string GenerateInpAndAppdf(ICallBackAgent xCallBackAgentObject, string sOffDir, string sModelName, short iModelType,
            out bool bInpExists, out bool bAppdfExists, out bool bInpAppdfGenerated)
        {
            string result = "";
            bInpExists = false;
            bAppdfExists = false;
            bInpAppdfGenerated = false;

            try
            {
                string FileName = Path.GetFileNameWithoutExtension(sModelName);
                string afileName = Path.Combine(sOffDir, FileName + ".inp");
                string afileName2 = Path.Combine(sOffDir, FileName + ".appdf");

                string sModelPathFile = Path.Combine(sOffDir, sModelName);

                // A missing model file is an error even when the .inp/.appdf files already exist.
                if (System.IO.File.Exists(sModelPathFile)==false)
                {
                    result = string.Format(Resources.ModelFileDoesNotExist, sModelPathFile);
                    goto CleanUpAndExit;

                }


                // bAppdfExists is tested only after the .inp file is found, so it stays false
                // whenever the .inp file is missing.
                if ( File.Exists(afileName))
                {


                    bInpExists = true;

                    if ( File.Exists(afileName2) )
                    {
                        bAppdfExists = true;

                        DateTime modelLastWriteTime;
                        DateTime inpLastWriteTime;
                        DateTime appdfLastWriteTime;

                        modelLastWriteTime = File.GetLastWriteTime(sModelPathFile);
                        inpLastWriteTime = File.GetLastWriteTime(afileName);
                        appdfLastWriteTime = File.GetLastWriteTime(afileName2);


                        // Both exports must be strictly newer than the model file. If the model
                        // was saved after either export, the files are regenerated.
                        if (inpLastWriteTime > modelLastWriteTime &&
                            appdfLastWriteTime > modelLastWriteTime)
                            goto CleanUpAndExit;

                    }
                }

                    // Reached whenever the export files are missing or stale. The model is opened
                    // into ConfigUtils.m_CxsCase, which the steps below use.
                    string sErrMsg;
                    sErrMsg = string.Format(Resources.OpeningModelToGenerateUpdateInpAndAppdfFiles, sModelName);

                    xCallBackAgentObject.SendMessageBack(sErrMsg);



                    result = ConfigUtils.OpenModelFile(sOffDir, iModelType, false, sModelName, 0);
                    if (result.Length > 0)
                        goto CleanUpAndExit;

                    sErrMsg = string.Format(Resources.ModelSuccessfullyOpened, sModelName);
                    xCallBackAgentObject.SendMessageBack(sErrMsg);



                string Paradigm;
                // Reads the model's solution paradigm from the opened case. Only "SM" and "EO" are
                // accepted.
                result = CxsUtils.GetStringValueForAPath(ConfigUtils.m_CxsCase, AOLConstants.PathToAPlusPARADIGM, out Paradigm);
                if (result.Length > 0)
                    goto CleanUpAndExit;


                // The "SM" case solves in SM mode and synchronizes EO, then falls through to the
                // EO solve below. The "EO" case goes straight to the EO solve.
                if (Paradigm == "SM")  //require to run the sim first to compute the result, and then call the SyncAPEO
                {
                    xCallBackAgentObject.SendMessageBack(Resources.SolvingSM);

                    result = CxsUtils.SolveAPSM();
                    if (result.Length > 0)
                        goto CleanUpAndExit;

                    xCallBackAgentObject.SendMessageBack(Resources.CompletedSolvingSM);

                    xCallBackAgentObject.SendMessageBack(Resources.SynchronizingEO);
                    result = CxsUtils.SyncAPEO();
                    if (result.Length > 0)
                        goto CleanUpAndExit;

                    xCallBackAgentObject.SendMessageBack(Resources.EOSynchronizationCompleted);
                }
                else if (Paradigm != "EO")
                {
                    // Any other paradigm value, including an empty one, stops generation with this
                    // message.
                    result = "Paradigm (" + Paradigm + ") not supported.";
                    goto CleanUpAndExit;
                }

                // The EO solve runs for both accepted paradigms, before the two exports.
                xCallBackAgentObject.SendMessageBack("Solving EO...");
                    
                result = CxsUtils.SolveAPEO();
                if (result.Length > 0)
                    goto CleanUpAndExit;

                xCallBackAgentObject.SendMessageBack("Completed solving EO.");


                xCallBackAgentObject.SendMessageBack(Resources.ExportingInpFile);
                // Exports overwrite the existing .inp/.appdf files in sOffDir. The .inp file is
                // written first, so a failed .appdf export can leave a new .inp file next to an
                // old .appdf file.
                result = CxsUtils.ExportAPInp(afileName);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                xCallBackAgentObject.SendMessageBack(Resources.InpFileExported);


                xCallBackAgentObject.SendMessageBack(Resources.ExportingAppdfFile);
                result = CxsUtils.ExportAPAppdf(afileName2);
                if (result.Length > 0)
                    goto CleanUpAndExit;

                xCallBackAgentObject.SendMessageBack(Resources.AppdfFileExported);

                // The case is closed and the field set to null here, so the close in cleanup below
                // is skipped on success.
                if (ConfigUtils.m_CxsCase != null)
                {
                    ConfigUtils.m_CxsCase.CloseCase();
                    ConfigUtils.m_CxsCase = null;
                }




                // Set only after both exports succeed. The skip path for up-to-date files leaves
                // it false.
                bInpAppdfGenerated = true;


            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }
        // Closes an open case on every failure path, so the shared ConfigUtils.m_CxsCase field is
        // null when this method returns.
        CleanUpAndExit:

            if (ConfigUtils.m_CxsCase != null)
            {
                ConfigUtils.m_CxsCase.CloseCase();
                ConfigUtils.m_CxsCase = null;
            }



            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return result;


        }//GenerateInpAndAppdf

        /// <summary>
        /// Returns VersionHelper.DefaultSimulatorInternalVersion as the engine version.
        /// OpenAPEOFile appends it to the engine ProgID, and APEOOffToOn and FreeUpAPEO compare it
        /// with VersionHelper.InternalVersion.
        /// </summary>
        public static string GetAPlusInternalVersion(out string sAPlusInternalVer)
        {
            string result = "";

            sAPlusInternalVer = "";

            try
            {

                // The version comes from a fixed helper value, not from a registry or installation
                // lookup, so every caller gets the same string.
                sAPlusInternalVer = VersionHelper.DefaultSimulatorInternalVersion;



            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
            }

            if (result.Length > 0)
            {
                result = result + "\r\n" + "Routine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name
                    + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return result;
        }//GetAPlusInternalVersion

    }//ConfigDLLAppContent

}//namespace AOLConfigDLL
