using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PlantData;

namespace AOLUtils
{
    public static class AppUtils
    {
        // The executable folders of Aspen Plus, APrSystem and OOMF found by GetAPAPROOMFXeqDir.
        public static string m_APXeqDir = "";
        public static string m_APXeqDrive = "";
        public static string m_APrSystemXeqDir = "";
        public static string m_OOMFXeqDir = "";

        private static string Fail(string sErr, MethodBase oMethod)
        {
            return sErr + "\r\nRoutine=" + oMethod.ReflectedType.Name + "." + oMethod.ToString();
        }

        public static string CheckWorkDir(string sWorkDir)
        {
            try
            {
                if (!Directory.Exists(sWorkDir)) Directory.CreateDirectory(sWorkDir);
                return "";
            }
            catch (Exception ex)
            {
                return Fail(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        // Writes the settings file, making its folder (RawData ... of a new project) when missing.
        public static string SaveAppSettings(string sFilePathName, string sContent)
        {
            try
            {
                CheckWorkDir(Path.GetDirectoryName(Path.GetFullPath(sFilePathName)));
                File.WriteAllText(sFilePathName, sContent); // one byte a character: TimestampOnplotClass seeks records by bytes
                return "";
            }
            catch (Exception ex)
            {
                return Fail(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        // The model's variable-list database sVarDBFileName in sOnDir, made from the schema when it does not exist yet.
        public static string CreateVarDB(string sProjectName, string sOnDir, string sVarDBFileName, string sVersion)
        {
            string sFile = Path.Combine(sOnDir, sVarDBFileName);
            string sDBName;
            string sErr = SQLDBUtils.GetDBNameByProjectNameDataFileFullName(sProjectName, sFile, out sDBName);
            bool bNew = !File.Exists(sFile);
            if (sErr == "") sErr = SQLDBUtils.CreateSqlDBFromDBNameUExistingFiles(sDBName, sFile, Path.ChangeExtension(sFile, ".ldf"));
            // a new list has its VarList time-stamp row, its number of variables not counted yet (-1)
            if (sErr == "" && bNew && (sErr = SQLDBUtils.ConnectToDBByProjectNameDataFilePathName(sProjectName, sFile, out System.Data.SqlClient.SqlConnection cn)) == "")
                using (cn) sErr = SQLDBUtils.ExecuteNonQuery(cn, "INSERT INTO XFileTimeStamp (Name, NumVar) VALUES ('VarList', -1)");
            return sErr == "" ? "" : Fail(sErr, MethodBase.GetCurrentMethod());
        }

        // Environment variable names are found without regard to case, as on Windows ("path" is PATH).
        private static string EnvVarName(string sName)
        {
            foreach (DictionaryEntry oEntry in Environment.GetEnvironmentVariables())
                if (string.Equals((string)oEntry.Key, sName, StringComparison.OrdinalIgnoreCase)) return (string)oEntry.Key;
            return sName;
        }

        public static string GetPathFromEnvVar(string sName, out string sValue)
        {
            sValue = Environment.GetEnvironmentVariable(EnvVarName(sName)) ?? "";
            return "";
        }

        public static string SetEnv(string sName, string sValue)
        {
            try
            {
                Environment.SetEnvironmentVariable(EnvVarName(sName), sValue);
                return "";
            }
            catch (Exception ex)
            {
                return Fail(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        // The installed Aspen Plus of that version: <ASPENTECH_ROOT>/Aspen Plus <version>/Engine/Xeq,
        // <ASPENTECH_ROOT>/APrSystem <version>/Engine/Xeq and <ASPENTECH_ROOT>/Aspen Plus <version>/Engine/OOMF/Xeq.
        public static string GetAPAPROOMFXeqDir(string sAPlusInternalVersion)
        {
            string sRoot = Environment.GetEnvironmentVariable("ASPENTECH_ROOT") ?? "";
            string sAP = Path.Combine(sRoot, "Aspen Plus " + sAPlusInternalVersion, "Engine", "Xeq");
            string sAPr = Path.Combine(sRoot, "APrSystem " + sAPlusInternalVersion, "Engine", "Xeq");
            string sOOMF = Path.Combine(sRoot, "Aspen Plus " + sAPlusInternalVersion, "Engine", "OOMF", "Xeq");
            foreach (string sDir in new[] { sAP, sAPr, sOOMF })
                if (sRoot == "" || !Directory.Exists(sDir))
                    return Fail("Aspen Plus " + sAPlusInternalVersion + " is not installed: folder '" + sDir + "' does not exist (environment variable ASPENTECH_ROOT).", MethodBase.GetCurrentMethod());
            m_APXeqDir = sAP;
            m_APXeqDrive = Path.GetPathRoot(Path.GetFullPath(sAP));
            m_APrSystemXeqDir = sAPr;
            m_OOMFXeqDir = sOOMF;
            return "";
        }

        // Ends the process iPID when it is still the program sProcessName.
        public static string KillProcess(int iPID, string sProcessName, bool bWait, out bool bKilled)
        {
            bKilled = false;
            try
            {
                Process oProcess = FindProcess(iPID, sProcessName);
                if (oProcess == null) return "";
                oProcess.Kill();
                if (bWait) oProcess.WaitForExit();
                bKilled = true;
                return "";
            }
            catch (Exception ex)
            {
                return Fail(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        // Waits (at most a minute) until the process iPID, the program sProcessName, has ended.
        public static string WaitForProcessToEnd(string sProcessName, int iPID, out bool bEnded, out float fSecondsWaited)
        {
            bEnded = true;
            fSecondsWaited = 0f;
            try
            {
                Process oProcess = FindProcess(iPID, sProcessName);
                if (oProcess == null) return "";
                Stopwatch oWatch = Stopwatch.StartNew();
                bEnded = oProcess.WaitForExit(60000);
                fSecondsWaited = (float)oWatch.Elapsed.TotalSeconds;
                return "";
            }
            catch (Exception ex)
            {
                return Fail(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        private static Process FindProcess(int iPID, string sProcessName)
        {
            if (iPID == 0) return null;
            try
            {
                Process oProcess = Process.GetProcessById(iPID);
                return string.Equals(oProcess.ProcessName, Path.GetFileNameWithoutExtension(sProcessName), StringComparison.OrdinalIgnoreCase) ? oProcess : null;
            }
            catch (ArgumentException)
            {
                return null; // not running
            }
        }

        // The CIM-IO logical devices of this machine, row 0 the device names, row 1 their servers;
        // filled only when the list has changed since dTime (OLE automation date), which is then set to its time.
        public static string GetAllCIMIODeviceFromLocalMachine(ref double dTime, ref string[,] DeviceInfo)
        {
            PlantDataFile oFile;
            string sErr = PlantDataFile.Read(out oFile);
            if (sErr != "") return Fail(sErr, MethodBase.GetCurrentMethod());
            double dModified = oFile.Modified.ToOADate();
            if (dModified > dTime)
            {
                DeviceInfo = new string[2, oFile.Devices.Count];
                for (int i = 0; i < oFile.Devices.Count; i++)
                {
                    DeviceInfo[0, i] = oFile.Devices[i][0];
                    DeviceInfo[1, i] = oFile.Devices[i][1];
                }
                dTime = dModified;
            }
            return "";
        }

        // The ADSA data sources of this machine; sADSAInfo tells why there are none.
        public static string GetAllADSADataSourcesFromLocalMachine(ref string sADSAInfo, out string[] arrDataSources)
        {
            PlantDataFile oFile;
            sADSAInfo = PlantDataFile.Read(out oFile);
            arrDataSources = oFile == null ? new string[0] : oFile.DataSources.ToArray();
            if (sADSAInfo == "" && arrDataSources.Length == 0) sADSAInfo = "There is no ADSA data source in " + oFile.FilePathName + ".";
            return "";
        }
    }
}
