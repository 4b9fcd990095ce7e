/*
 * Runs operations on the case that ConfigUtils holds in m_CxsCase: solving in SM or EO mode,
 * synchronizing EO, exporting, and reading one value by path. Each operation goes through Run,
 * which turns a null case or any thrown exception into an error string, so callers only compare
 * the result with "". InitializeCxsAttributes resets the shared case, busy flag and subflowsheet
 * lists that ConfigUtils and AOLCxsNode use.
 */
using System;
using System.Reflection;
using AspenTech.AspenCxs;
using AspenTech.CxSharp;

namespace AOLUtils
{
    // Operations on the case opened by ConfigUtils.OpenModelFile (ConfigUtils.m_CxsCase).
    public static class CxsUtils
    {
        public static void InitializeCxsAttributes()
        {
            ConfigUtils.m_CxsCase = null;
            // Clearing this also frees the busy guard of ConfigUtils, even while a run is in
            // progress.
            ConfigUtils.m_CxsInUse = false;
            AOLCxsNode.NumberOfTopHEOSubflowsheets = 0;
            AOLCxsNode.m_lstTopHEOSubflowsheet.Clear();
            AOLCxsNode.m_lstHEOVarPrefix.Clear();
            AOLCxsNode.m_lstPreviousXID.Clear();
        }

        public static void CloseAndThenKillHYSYSCase()
        {
            CxsCase xCase = ConfigUtils.m_CxsCase;
            if (xCase == null) return;
            // Errors from CloseCase are ignored so that KillCase still runs; m_CxsCase itself is
            // not set to null.
            try { xCase.CloseCase(); } catch { }
            xCase.KillCase();
        }

        // sPath as a tree path (\Data\Setup\...) or a variable name (Data.Setup....).
        public static string GetStringValueForAPath(CxsCase xCase, string sPath, out string sValue)
        {
            sValue = "";
            SimVariable v = null;
            // Example: "\Data\Setup\Global\" becomes "Data.Setup.Global"; the lambda sets v so the
            // result can be read after Run.
            string sErr = Run(xCase, () => v = xCase.Find(sPath.Trim('\\').Replace('\\', '.')));
            // A path that is not found is an error, not an empty value.
            if (sErr == "" && v == null) sErr = string.Format(AOLLocalization.Properties.Resources.NotFound, sPath);
            if (sErr == "") sValue = v.Value;
            return sErr;
        }

        public static string SolveAPSM() { return Run(ConfigUtils.m_CxsCase, () => ConfigUtils.m_CxsCase.Solve("SM")); }
        public static string SyncAPEO() { return Run(ConfigUtils.m_CxsCase, () => ConfigUtils.m_CxsCase.SynchronizeEO()); }
        public static string SolveAPEO() { return Run(ConfigUtils.m_CxsCase, () => ConfigUtils.m_CxsCase.Solve("EO")); }
        public static string ExportAPInp(string sInpFilePathName) { return Run(ConfigUtils.m_CxsCase, () => ConfigUtils.m_CxsCase.Export(sInpFilePathName)); }
        public static string ExportAPAppdf(string sAppdfFilePathName) { return Run(ConfigUtils.m_CxsCase, () => ConfigUtils.m_CxsCase.Export(sAppdfFilePathName)); }

        static string Run(CxsCase xCase, Action xAction)
        {
            try
            {
                // A null case gives the localized message instead of an exception.
                if (xCase == null) return AOLLocalization.Properties.Resources.ApplicationObjectIsNothing;
                xAction();
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name;
            }
        }
    }
}
