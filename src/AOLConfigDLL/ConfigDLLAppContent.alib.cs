/*
 * Server-side configuration operations for ConfigDLLAppContent that change the configuration
 * database, files in a per-client work folder, or the process path and current directory. Every
 * public method returns an empty string on success, or an error text ending in a Routine= line
 * that names the method. Failures jump to the Resume label, which a caught exception also reaches
 * by falling through. Database statements run on the connection from GetCfgDBCn while holding
 * m_cnCfgDBSQLLockObject, one statement or batch per lock. Most methods first compare the caller's
 * password with m_PwOnServer, and client folder names are checked with IsPathInsideFolder before
 * any file is touched.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;

using System.Threading; 

using AOLUtils;
using AOLLocalization;
using AOLLocalization.Properties;
using static AOLUtils.SQLDBUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Returns true when sPath is sBaseDir itself or lies under it. It compares the normalized
        /// full paths case-insensitively. A null or empty argument stands for the current
        /// directory.
        /// </summary>
        private static bool IsPathInsideFolder(string sBaseDir, string sPath)
        {
            char[] arrSeps = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both sides are trimmed of trailing separators and then given exactly one, so a
            // sibling folder with a longer name does not match. For example, base C:\Work becomes
            // C:\Work\, and path C:\Work2 becomes C:\Work2\, which does not start with C:\Work\
            // and so returns false.
            string sFullBase = Path.GetFullPath(String.IsNullOrEmpty(sBaseDir) ? "." : sBaseDir).TrimEnd(arrSeps) + Path.DirectorySeparatorChar;
            string sFullPath = Path.GetFullPath(String.IsNullOrEmpty(sPath) ? "." : sPath).TrimEnd(arrSeps) + Path.DirectorySeparatorChar;
            // Because GetFullPath resolves "..", a client folder such as "..\Other" resolves
            // outside the base and fails this test.
            return sFullPath.StartsWith(sFullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets ReadSuppInput to 3 for model iMID and blanks that model's Case1 and Case2
        /// scripts. It then stamps both configuration sections with the current time.
        /// </summary>
        static public string ClearReadSupScripts(string sPw, int iMID)
        {
            string retString = "";
            try
            {
                // The comparison is case-sensitive, so a password differing only in case is
                // rejected.
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                // iMID is formatted as an integer, so it is the only value placed into the
                // statement.
                string sCmd = "UPDATE Models SET ReadSuppInput = 3 WHERE MID=" + iMID.ToString();
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sCmd);
                }
                // An empty string from ExecuteNonQuery means success; any text is an error, and it
                // stops the remaining steps.
                if (retString.Length > 0) goto Resume;

                sCmd = "UPDATE ReadSupScripts SET Case1 = '', Case2 = '' WHERE MID=" + iMID.ToString();
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sCmd);
                }
                if (retString.Length > 0) goto Resume;

                // The timestamps are written only after both updates succeed, so a failed update
                // leaves the section times unchanged.
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ReadSuppInput"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ReadSupScripts"), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                // The message and stack trace become the returned error, and control falls through
                // to Resume to get the Routine suffix.
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        // Every exit path reaches this label, so the Routine suffix is added once, and only to a
        // non-empty result.
        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Reads the dumped table file &lt;sTableName&gt;.txt from the client's work folder. It
        /// prefixes the file with a version, delimiter and culture header and a Table- line, and
        /// writes the combined text back to the same file. The same text is also returned in
        /// sTableContent, which stays empty on any failure.
        /// </summary>
        static public string GetDump(string sPw, string sClientFolderName, string sTableName, string sDelimiter, out string sTableContent)
        {
            string retString = "";
            List<string> Strs = null;

            sTableContent = "";

            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                string path, sFile, sContents;

                // The current thread culture is recorded in the header so the dump records the
                // number and date format it was written with.
                string sCulture = Thread.CurrentThread.CurrentCulture.ToString();

                path = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);

                // This rejects client folder names that resolve outside the configuration work
                // directory before anything is created there.
                if (!IsPathInsideFolder(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, path))
                {
                    retString = String.Format(Resources.FolderDoesNotExist, sClientFolderName);
                    goto Resume;
                }

                retString = AppUtils.CheckWorkDir(path);
                if (retString.Length > 0) goto Resume;
                // The folder is created only after CheckWorkDir accepts it. A missing dump file is
                // then reported by the read below.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                Strs = new List<string>();

                // This header line ends with its own CRLF, and the Join below adds another, so a
                // blank line separates it from the Table- line. For example, it produces
                // Version=…\tDelimiter=;\tCulture=en-US, a blank line, Table-Tags, and then the
                // file contents.
                Strs.Add("Version=" + VersionHelper.InternalVersion + "\t" + "Delimiter=" + sDelimiter + "\t" + "Culture=" + sCulture + "\r\n");
                Strs.Add("Table-" + sTableName);

                sFile = Path.Combine(path, sTableName + ".txt");

                // sTableName could hold separators or "..". This check keeps the file that will be
                // read and overwritten inside the client folder.
                if (!IsPathInsideFolder(path, Path.GetDirectoryName(Path.GetFullPath(sFile))))
                {
                    retString = String.Format(Resources.DumpedFileForTableTextNotFound, sTableName);
                    goto Resume;
                }

                // A file that is missing or cannot be read is reported with the same message as a
                // path that lies outside the folder.
                if (!FileFolderUtils.GetFileContent(sFile, out sContents))
                {
                    retString = String.Format(Resources.DumpedFileForTableTextNotFound, sTableName);
                    goto Resume;
                }

                Strs.Add(sContents);

                sTableContent = String.Join("\r\n", Strs);

                // The dump file is overwritten with the header-prefixed text, so its on-disk
                // content matches what is returned.
                retString = FileFolderUtils.PutFileContent(sFile, sTableContent);
                if (retString.Length > 0) goto Resume;

            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        // Strs is passed to NullAStringList on every exit, including after an exception, when it
        // may still be null.
        Resume:

            ArrayUtils.NullAStringList(ref Strs);

            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Password-checked pass-through to PublishUtils.PutDump. All arguments, including the
        /// three ref arrays, go through unchanged, so whatever that call leaves in arrFld,
        /// arrFldToLoad and arrDTypeToLoad reaches the caller.
        /// </summary>
        static public string PutDump(string sPw, string sWorkDirTop, string sClientFolderName, string sTableName, string sDelimiter, string sFielContent, string sVer, ref string[] arrFld, ref string[] arrFldToLoad, ref string[] arrDTypeToLoad)
        {
            string retString = "";

            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                // The ref arrays are filled by this call even when it returns an error, since they
                // are passed by reference before the result is checked.
                retString = PublishUtils.PutDump(sWorkDirTop, sClientFolderName, sTableName, sDelimiter, sFielContent, sVer,  ref arrFld,  ref arrFldToLoad,  ref arrDTypeToLoad);
                if (retString.Length > 0) goto Resume;
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Fills in PhysicalTypeDisplayName with sNameForDimensionless for tags whose display name
        /// is NULL and whose UnitType is the Dimensionless value. Tags that already have a name are
        /// left alone.
        /// </summary>
        static public string FixPhysicalDisplayNameForTags(string sPw, string sNameForDimensionless)
        {
            string retString = "";

            try
            {
                string sCmd;

                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                // A null name becomes an empty string, and single quotes are doubled to stay
                // inside the SQL literal. For example, it's becomes 'it''s'.
                sCmd = "UPDATE Tags SET PhysicalTypeDisplayName='" + (sNameForDimensionless ?? "").Replace("'", "''") + "' WHERE PhysicalTypeDisplayName IS NULL AND UnitType=" + (int)AspenTech.DataAccess.PhysicalDimensionType.Dimensionless;

                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sCmd);
                }

                if (retString.Length > 0) goto Resume;
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Sets OutputToIMD to 1 for each named tag. This applies only where OutputToIMDUserEntered
        /// is 0 and TagType is 4 or 3, so tags with a user-entered setting keep their value.
        /// </summary>
        static public string SetOutToIMSToYes(string sPw, List<string> lstTagName)
        {
            string retString = "";

            try
            {
                // An empty list returns success before the password check, without touching the
                // database.
                if (lstTagName.Count == 0) goto Resume;

                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                List<string> lstCmds;

                string sMVorMVCO, sOPorADB, sMVorMVCOorOPorADB;

                sMVorMVCO = ((short)4).ToString();    //It will have a prefix " TagType="
                sOPorADB = ((short)3).ToString();    //It will have a prefix " TagType="

                // The shared WHERE tail is appended to every per-tag statement. The parentheses
                // keep the OR from overriding the OutputToIMDUserEntered condition.
                sMVorMVCOorOPorADB = " AND OutputToIMDUserEntered=0 AND (TagType=" +  sMVorMVCO + " OR TagType=" + sOPorADB + ")";

                lstCmds = new List<string>();

                // One UPDATE is built per tag name. Null names become '' and quotes are doubled,
                // so O'Brien becomes 'O''Brien'. A name matching no qualifying row updates nothing
                // and is not an error.
                for (int i = 0; i < lstTagName.Count; i++)
                    lstCmds.Add("UPDATE Tags SET OutputToIMD=1 WHERE TagName='" + (lstTagName[i] ?? "").Replace("'", "''") + "'" + sMVorMVCOorOPorADB);

                // All statements go to ExecuteCommands as one array under a single lock, so no
                // other configuration statement runs between them.
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteCommands(GetCfgDBCn(), lstCmds.ToArray());
                }

                if (retString.Length > 0) goto Resume;
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Clears both OutputToIMD and OutputToIMDUserEntered for the named tags of type MV.
        /// Because the user-entered flag is cleared, a later SetOutToIMSToYes call can set these
        /// tags again.
        /// </summary>
        static public string SetOutToIMSToNo(string sPw, List<string> lstTagName)
        {
            string retString = "";

            try
            {
                if (lstTagName.Count == 0) goto Resume;

                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                string sMV, sMVOnly;
                sMV = ((int)TagTypeEnum.MV).ToString();  //It will have a prefix " TagType="
                sMVOnly = " AND TagType=" + sMV;

                List<string> lstCmds = new List<string>();

                // Each tag gets its own statement. Null names become '' and single quotes are
                // doubled, as in the other tag updates.
                for (int i = 0; i < lstTagName.Count; i++)
                    lstCmds.Add("UPDATE Tags SET OutputToIMD=0, OutputToIMDUserEntered=0 WHERE TagName='" + (lstTagName[i] ?? "").Replace("'", "''") + "'" + sMVOnly);

                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteCommands(GetCfgDBCn(), lstCmds.ToArray());
                }

                if (retString.Length > 0) goto Resume;
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Sets ADSAValidated to 4 and clears ADSAValidatedUserEntered for the named MV tags. An
        /// empty list returns success without a password check.
        /// </summary>
        static public string SetADSAValidatedToValid(string sPw, List<string> lstTagName)
        {
            string retString = "";

            try
            {
                if (lstTagName.Count == 0) goto Resume;

                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                string sMV, sMVOnly;
                sMV = ((int)TagTypeEnum.MV).ToString();  //It will have a prefix " TagType="
                sMVOnly = " AND TagType=" + sMV;

                List<string> lstCmds = new List<string>();

                // The TagType filter in sMVOnly is appended to each statement, so names of tags of
                // other types are silently skipped.
                for (int i = 0; i < lstTagName.Count; i++)
                    lstCmds.Add("UPDATE Tags SET ADSAValidated=4, ADSAValidatedUserEntered=0 WHERE TagName='" + (lstTagName[i] ?? "").Replace("'", "''") + "'" + sMVOnly);

                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteCommands(GetCfgDBCn(), lstCmds.ToArray());
                }

                if (retString.Length > 0) goto Resume;
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Makes m_APXeqDir the current directory. It then appends m_APXeqDir, m_APrSystemXeqDir
        /// and m_OOMFXeqDir to the process path variable wherever they are not already present.
        /// m_EnvVarPathSave must be non-empty, so RestoreCurFolder has a value to put back.
        /// </summary>
        static public string SetFolderToAP()
        {
            string retString = "";

            string sEnvVar = "";

            try
            {
                // The directory change happens before the m_EnvVarPathSave check. It remains in
                // effect even when the method then returns the blank-value error.
                Directory.SetCurrentDirectory(AppUtils.m_APXeqDir);
                if (m_EnvVarPathSave.Length == 0) { retString = Resources.M_EnvVarPathSaveIsBlank; goto Resume; }

                retString = AppUtils.GetPathFromEnvVar("path", out sEnvVar);
                if (retString.Length > 0) goto Resume;

                if (sEnvVar.Length == 0) { retString = Resources.RetrievedEnvironmentVariablePathIsBlank; goto Resume; }

                string sEnvVarUpper = sEnvVar.Trim().ToUpper();

                // Slots 0, 2 and 4 hold each folder as given, in upper case. Slots 1, 3 and 5 hold
                // the same folder with a trailing separator, and a folder counts as present if
                // either form appears in the path.
                string[] arrAPpaths = new string[6];

                arrAPpaths[0] = AppUtils.m_APXeqDir.Trim().ToUpper();
                arrAPpaths[1] = arrAPpaths[0] + Path.DirectorySeparatorChar.ToString();

                arrAPpaths[2] = AppUtils.m_APrSystemXeqDir.Trim().ToUpper();
                arrAPpaths[3] = arrAPpaths[2] + Path.DirectorySeparatorChar.ToString();

                arrAPpaths[4] = AppUtils.m_OOMFXeqDir.Trim().ToUpper();
                arrAPpaths[5] = arrAPpaths[4] + Path.DirectorySeparatorChar.ToString();

                bool bNeedToChangeEnvVarPath = false;

                // The tests use sEnvVarUpper, which was taken before any append, so a folder added
                // here is not seen by the later tests. For example, a path of C:\Windows with
                // m_APXeqDir D:\Xeq becomes C:\Windows;D:\Xeq.
                if (sEnvVarUpper.IndexOf(arrAPpaths[0], StringComparison.InvariantCultureIgnoreCase) < 0 &&
                    sEnvVarUpper.IndexOf(arrAPpaths[1], StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    sEnvVar = sEnvVar + ";" + AppUtils.m_APXeqDir;
                    bNeedToChangeEnvVarPath = true;
                }

                if (sEnvVarUpper.IndexOf(arrAPpaths[2], StringComparison.InvariantCultureIgnoreCase) < 0 &&
                    sEnvVarUpper.IndexOf(arrAPpaths[3], StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    sEnvVar = sEnvVar + ";" + AppUtils.m_APrSystemXeqDir;
                    bNeedToChangeEnvVarPath = true;
                }

                if (sEnvVarUpper.IndexOf(arrAPpaths[4], StringComparison.InvariantCultureIgnoreCase) < 0 &&
                    sEnvVarUpper.IndexOf(arrAPpaths[5], StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    sEnvVar = sEnvVar + ";" + AppUtils.m_OOMFXeqDir;
                    bNeedToChangeEnvVarPath = true;
                }

                // The path variable is written only when at least one folder was appended. A path
                // that already holds all three is left as it was.
                if (bNeedToChangeEnvVarPath)
                {
                    retString = AppUtils.SetEnv("path", sEnvVar);
                    if (retString.Length > 0) goto Resume;
                }

            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;

        }

        /// <summary>
        /// Reverses SetFolderToAP by setting the current directory to sDir and writing
        /// m_EnvVarPathSave back into the path variable.
        /// </summary>
        static public string RestoreCurFolder(string sDrive, string sDir)
        {
            string retString = "";

            try
            {
                // sDrive only gates the change; the directory set is sDir alone. If either string
                // is empty, the current directory is left as it is.
                if ((sDrive.Length > 0) && (sDir.Length > 0)) Directory.SetCurrentDirectory(sDir);

                // The path is restored only when a saved value exists. With an empty
                // m_EnvVarPathSave, the current path is kept.
                if (m_EnvVarPathSave.Length > 0)
                {
                    retString = AppUtils.SetEnv("path", m_EnvVarPathSave);
                    if (retString.Length > 0) goto Resume;
                }


            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Deletes files named _*.def, matched case-insensitively, from the top level of sOffDir.
        /// It reports start and finish through the callback agent in xObj.
        /// </summary>
        static public string CleanDefFiles(string sOffDir, ref ICallBackAgent xObj)
        {
            string retString = "";

            try
            {
                CallBackAgent.SendMessageBack(xObj, Resources.CleaningDefFiles);

                // A missing folder returns an error, and the "cleaned" message is then never sent.
                if (!Directory.Exists(sOffDir))
                {
                    retString = String.Format(Resources.FolderDoesNotExist, sOffDir);
                    goto Resume;
                }

                DirectoryInfo dir = new System.IO.DirectoryInfo(sOffDir);
                // GetFiles without options lists only the folder's own files, so subfolders are
                // not searched.
                foreach (System.IO.FileInfo f in dir.GetFiles())
                {
                    String sFile = f.Name;
                    try
                    {
                        // Files are matched on both the leading underscore and the .def extension.
                        // A file such as abc.def or _abc.txt is kept.
                        if (sFile.StartsWith("_", StringComparison.InvariantCultureIgnoreCase) && sFile.EndsWith(".def", StringComparison.InvariantCultureIgnoreCase))
                        {
                            File.Delete(Path.Combine(sOffDir, sFile));
                        }
                    }
                    catch { }
                }
                // This is sent after the loop even when some deletes were skipped, because
                // per-file errors were caught and ignored above.
                CallBackAgent.SendMessageBack(xObj, Resources.DefFilesCleaned);
            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:
            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// After a model is moved, this refreshes the fields of the Variables table for model iMID
        /// from the model's project file. The temporary table named by the model lookup is dropped
        /// on every exit path.
        /// </summary>
        static public string UpdateVarSpecAfterOff2OnForAModel(string sClientFolderName, int iMID)
        {
            string retString = "";

            short iRunType, iModelType;
            string sVarSpecs;
            string sVarPairs;
            string sProjDir;
            string sMCVSData360DBFullPath;
            string sTableName = "";
            ModelTypeEnum enumModType;
            APlusRunType enumRunType;

            try
            {
                // StartsWithADigit reports any problem as text, so a non-empty result stops the
                // method.
                retString = StringUtils.StartsWithADigit(sClientFolderName, out bool bClientFolderNameStartWithADigit);
                if (retString != "") goto Resume;

                string sModifiedClientFolderName = null;
                if (bClientFolderNameStartWithADigit)
                     sModifiedClientFolderName = "A" + sClientFolderName;

                // The configuration data file under ProjectTopDir must exist before the model is
                // looked up.
                sMCVSData360DBFullPath = Path.Combine(AppContentBase.ProjectTopDir, FileNames.ConfigDataFileName);

                if (!File.Exists(sMCVSData360DBFullPath))
                {
                    retString= StringUtils.GetMessageCannotCleanUpDueToMissingVarListDB(sMCVSData360DBFullPath);
                    goto Resume;
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    // Besides the model attributes, the lookup returns sTableName, which the
                    // Resume block drops afterwards.
                    retString = SQLDBUtils.GetModelAttrsByMIDEx(GetCfgDBCn(), iMID, out iRunType, out sVarPairs, out iModelType, out sProjDir, out sVarSpecs, out sTableName);
                }

                if (retString.Length > 0)
                    goto Resume;                

                enumModType = (ModelTypeEnum)iModelType;
                enumRunType = (APlusRunType)iRunType;

                // sProjDir is tested as a file. When it is missing, some model kinds end with
                // success and no update, and every other kind gets an error.
                if (!File.Exists(sProjDir))
                {
                    // SimMFile and SimMLFile models need no project file, so a missing file
                    // returns success.
                    if (enumModType == ModelTypeEnum.SimMFile || enumModType == ModelTypeEnum.SimMLFile)
                        goto Resume;
                    else if (enumModType == ModelTypeEnum.MtrxModel || enumModType == ModelTypeEnum.MPCModel || enumModType == ModelTypeEnum.OPCModel)
                    {
                        // Matrix, MPC and OPC models are skipped only for the Matrix run type.
                        // With any other run type they fall through to the error below.
                        if (enumRunType == APlusRunType.Matrix)
                            goto Resume;
                    }

                    retString = StringUtils.GetMessageCannotCleanUpDueToMissingVarListDB(sProjDir);
                    goto Resume;
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    // ProjectName and the raw type codes are passed on, and the enum casts above
                    // are used only for the branching.
                    retString = SQLDBUtils.UpdateFieldsInVariablesTable(ProjectName, GetCfgDBCn(), iMID, iModelType, iRunType, sProjDir);
                }

                if (retString.Length > 0)
                    goto Resume;

            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:

            lock (m_cnCfgDBSQLLockObject)
            {
                // This runs whether the method succeeded, failed or threw. It holds the same lock
                // as the other statements and drops whatever table name the lookup left in
                // sTableName.
                SQLDBUtils.DropATable(GetCfgDBCn(), sTableName);
            }

            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

        /// <summary>
        /// Loads semicolon-separated variable rows into the staging table textVariables. It finds
        /// rows whose name already exists in Variables for model iMID and inserts the rest into
        /// Variables. nRedundant counts the existing names, nAdded counts the inserted rows, and
        /// sFileContentOut holds an export of the redundant rows, or empty text when there are
        /// none.
        /// </summary>
        static public string AddVariables(string sPw, int iMID, short iVarType, int nTotalToAdd, string sSchemaIni,  string sFileContentIn, string sClientFolderName, out int nAdded, out int nRedundant, out string sFileContentOut)
        {
            string retString = "";

            nAdded = 0;
            nRedundant = 0;
            sFileContentOut = "";

            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    retString = String.Format(Resources.InvalidPassword);
                    goto Resume;
                }

                string sSQLCmd = "";
                string sSQLCount ="";
                int iAddedCount;
                string path, vfin, sch;

                string sCmd, sFin, sFou, sInto, schDB;

                double dt;

                sFou = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolderName);
                path = sFou + Path.DirectorySeparatorChar;

                // The client folder must resolve inside the configuration work directory before
                // Vars.txt and Schema.fmt are written into it.
                if (!IsPathInsideFolder(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sFou))
                {
                    retString = String.Format(Resources.FolderDoesNotExist, sClientFolderName);
                    goto Resume;
                }

                retString = AppUtils.CheckWorkDir(sFou);
                if (retString.Length > 0) goto Resume;

                // Old copies are deleted first, so the files always hold this call's content.
                vfin = Path.Combine(sFou, "Vars.txt");
                if (File.Exists(vfin)) File.Delete(vfin);
                retString = FileFolderUtils.PutFileContent(vfin, sFileContentIn);
                if (retString.Length > 0) goto Resume;

                // The format file is written with Encoding.Default, while Vars.txt uses the
                // helper's default encoding.
                sch = Path.Combine(sFou, "Schema.fmt");
                if (File.Exists(sch)) File.Delete(sch);
                retString = FileFolderUtils.PutFileContentWithEncoding(sch, Encoding.Default, sSchemaIni);
                if (retString.Length > 0) goto Resume;

                
                
                // The staging table is emptied, and its count is confirmed as 0 before loading, so
                // rows from an earlier call cannot mix in.
                sSQLCmd = "DELETE FROM textVariables";
                sSQLCount = "SELECT COUNT(*) As MyCount FROM textVariables" ;
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(), sSQLCmd, sSQLCount, 0);
                }
                if (retString.Length > 0)
                {
                    retString = Resources.ErrorEncounteredWhileCleaningTextVariablesErr + retString;
                    goto Resume;
                }

                // BULK INSERT reads the two files by path on the database server, so the work
                // folder must be reachable there. firstrow = 2 skips the header line of Vars.txt.
                // Quotes in the paths are doubled to stay inside the literals.
                sCmd = String.Format("bulk insert textVariables from '{0}' with (fieldterminator = ';', rowterminator = '\\r\\n',  firstrow = 2, FORMATFILE  = '{1}')", vfin.Replace("'", "''"), sch.Replace("'", "''"));
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sCmd);
                }
                if (retString.Length > 0) goto Resume;


                sSQLCount = "SELECT COUNT(*) As MyCount FROM textVariables";
                lock (m_cnCfgDBSQLLockObject)
                {
                    // The loaded row count must equal nTotalToAdd. A mismatch stops the method
                    // before Variables is touched.
                    retString = SQLDBUtils.ConfirmCount(GetCfgDBCn(), sSQLCount, nTotalToAdd);
                }
                if (retString.Length > 0) goto Resume;
         

                // The units user-entered flags are set to -1 only for rows whose unit type is not
                // Dimensionless. Dimensionless rows keep the values loaded from the file.
                sSQLCmd = "UPDATE textVariables SET VarUnitsType2UserEntered=-1, VariableUnits2UserEntered=-1 WHERE NOT VarUnitsType2=" + ((short)AspenTech.DataAccess.PhysicalDimensionType.Dimensionless).ToString();
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                }
                if (retString.Length > 0) goto Resume;



                // Every staged row gets NameUserEntered -1 before the copy into Variables.
                sSQLCmd = "UPDATE textVariables SET NameUserEntered=-1";
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                }
                if (retString.Length > 0) goto Resume;


                // MID2 and VariableType are applied to all staged rows. That makes the join below
                // and the later insert target model iMID.
                sSQLCmd = "UPDATE textVariables SET MID2 = " + iMID.ToString() + ", VariableType = " + iVarType.ToString();
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                }
                if (retString.Length > 0) goto Resume;


               
                // Rows whose Name already exists in Variables for the same model get UnitsInModel
                // set to the marker 'zzzzz'. The marker is how the following steps tell redundant
                // rows apart.
                sSQLCmd = "UPDATE textVariables SET textVariables.UnitsInModel = 'zzzzz' FROM textVariables INNER JOIN Variables ON Variables.MID = textVariables.MID2 AND Variables.Name = textVariables.Name";
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                }
                if (retString.Length > 0) goto Resume;


              

                // nRedundant is the number of marked rows. For example, if 10 rows are staged and
                // 3 names already exist for the model, it is 3.
                sSQLCount = "SELECT COUNT(*) As MyCount FROM textVariables WHERE UnitsInModel = 'zzzzz'";
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.CountRs(GetCfgDBCn(), sSQLCount, out nRedundant);
                }
                if (retString.Length > 0) goto Resume;


                // This block runs only when there are redundant rows. Otherwise sFileContentOut
                // stays empty.
                if (nRedundant > 0)
                {
                    if (File.Exists(vfin)) File.Delete(vfin);
                    
                    // This rewrite of Schema.fmt uses PutFileContent without an explicit encoding,
                    // unlike the first write.
                    sch = Path.Combine(sFou, "Schema.fmt");
                    if (File.Exists(sch)) File.Delete(sch);
                    retString = FileFolderUtils.PutFileContent(Path.Combine(sFou, "Schema.fmt"), sSchemaIni);
                    if (retString.Length > 0) goto Resume;

                    sFin = vfin;

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // The database name is read from the connection, so the export query names
                        // the staging table fully.
                        schDB = GetCfgDBCn().Database;
                    }
                    sInto = String.Format("[{0}].[dbo].[{1}]", schDB, "textVariables");
                    // The query selects only the marked rows, sorted by Name. UnitsInModel is
                    // exported as well, so each line carries the marker.
                    sSQLCmd = "SELECT [Name], [VarUnitsType2], [VariableUnits2], [PhysicalTypeDisplayName], [UnitsInModel], [UnitsTypeInModel], [SpecType], [XID], [Description] FROM " + sInto + " WHERE UnitsInModel =''zzzzz'' ORDER BY Name";

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // The export writes semicolon-separated rows to the Vars.txt path, which
                        // was deleted just above, so the file then holds only the redundant rows.
                        retString = SQLDBUtils.ExecuteExportTableInfo2TxtFile(GetCfgDBCn(), sSQLCmd, sFin, AOLConstants.StringSemicolon, "");
                        if (retString.Length > 0) goto Resume;
                    }

                    if (retString.Length > 0) goto Resume;


                    // The exported text is handed back to the caller through sFileContentOut,
                    // before the rows are removed.
                    if (!FileFolderUtils.GetFileContent(sFin, out sFileContentOut))
                    {
                        retString = String.Format(Resources.FailedToRetrieveFileContentForRedundantVariables);
                        goto Resume;
                    }
                    
 
                    // The marked rows are deleted, and 0 must remain, so only new names are left
                    // for the insert.
                    sSQLCmd = "DELETE FROM textVariables WHERE UnitsInModel = 'zzzzz'";

                    sSQLCount = "SELECT COUNT(*) As MyCount FROM textVariables WHERE UnitsInModel = 'zzzzz'";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        retString = SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(), sSQLCmd, sSQLCount, 0);
                    }
                    if (retString.Length > 0)
                    {
                        retString = Resources.ErrorEncounteredWhileDeletingRedundantVariablesErr + retString;
                        goto Resume;
                    }

                }
        

                // For example, 10 to add with 3 redundant gives nAdded 7. If every row was
                // redundant, nAdded is 0 or less and the method returns success without inserting.
                nAdded = nTotalToAdd - nRedundant;
                if (nAdded <= 0) goto Resume;

                // The Variables count is taken before the insert as a baseline for the final
                // check.
                sSQLCount = "SELECT COUNT(*) As MyCount FROM Variables";
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.CountRs(GetCfgDBCn(), sSQLCount, out iAddedCount);
                }
                if (retString.Length > 0) goto Resume;
                

                // The staging columns are mapped into Variables: MID2 goes to MID, VarUnitsType2
                // to VarUnitsType, VariableUnits2 to VariableUnits, and the other columns keep
                // their names.
                sSQLCmd = "INSERT INTO Variables ([MID], [Name], [NameUserEntered], [VariableType], [VarUnitsType], [VarUnitsTypeUserEntered], [VariableUnits], [VariableUnitsUserEntered], [PhysicalTypeDisplayName], [UnitsInModel], [UnitsTypeInModel], [SpecType], [XID], [Description]) SELECT [MID2], [Name], [NameUserEntered], [VariableType], [VarUnitsType2], [VarUnitsType2UserEntered], [VariableUnits2], [VariableUnits2UserEntered], [PhysicalTypeDisplayName], [UnitsInModel], [UnitsTypeInModel], [SpecType], [XID], [Description] FROM textVariables";
                lock (m_cnCfgDBSQLLockObject)
                {
                    retString = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                }
                if (retString.Length > 0) goto Resume;


                // The variables section timestamp is updated right after the insert, before the
                // count check.
                dt = System.DateTime.Now.ToOADate();
                UpdateSectionTimeStamp(m_IndexVariableName, m_IndexVarID, dt);

                sSQLCmd = "";
                sSQLCount = "SELECT COUNT(*) As MyCount FROM Variables";
                lock (m_cnCfgDBSQLLockObject)
                {
                    // With an empty command, only the count is confirmed. It must equal the
                    // baseline plus nAdded, so 100 existing rows plus 7 added must give 107.
                    retString = SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(), sSQLCmd, sSQLCount, iAddedCount + nAdded);
                }
                // A count mismatch is reported with the redundant-deletion prefix, and the rows
                // inserted above stay in Variables.
                if (retString.Length > 0)
                {
                    retString = Resources.ErrorEncounteredWhileDeletingRedundantVariablesErr + retString;
                }

            }
            catch (Exception ex)
            {
                retString = ex.Message + "\r\n" + ex.StackTrace;
            }

        Resume:

            if (retString.Length > 0)
                retString = retString + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return retString;
        }

    }
}
