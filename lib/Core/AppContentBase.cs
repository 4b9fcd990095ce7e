/*
 * Keeps static, process-wide state that every content shares. Setting ProjectName empties the
 * project-info cache and reloads the built-in units from the configuration database under
 * ProjectTopDir, so ProjectPath has to be set first for the units to load. The SSD members pair
 * each dictionary with an ID list that fixes the order of work. ProcessFormula and
 * CheckAvgSSDReferences report tag IDs that are named but not loaded, and CalcSectionSS writes
 * each section's verdict into its switch tag, which ReInitSections resets to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AOLLocalization.Properties;

namespace AOLUtils
{
    // Process-wide state of an application content: the open project, its folders, the project-info cache and the
    // steady-state detection (SSD) working set of a data-conditioning run.
    public class AppContentBase
    {
        static string m_ProjectName = "", m_ProjectPath = "", m_AOLSysWorkDir = "";

        public static string ProjectName
        {
            get { return m_ProjectName; }
            set
            {
                // Null is stored as "", so ProjectNameModified and other readers never see null.
                m_ProjectName = value ?? "";
                m_TheStaticProjInfo.ClearCache();
                // The returned error text is dropped here; with no path or no configuration file,
                // the units simply stay empty.
                m_TheStaticProjInfo.LoadBuildInUnits();
            }
        }
        public static string ProjectPath
        {
            get { return m_ProjectPath; }
            // Trailing separators are trimmed, so "C:\Proj\" is stored as "C:\Proj" and paths
            // combined from it have a single separator.
            set { m_ProjectPath = (value ?? "").TrimEnd('/', '\\'); }
        }
        // the project folder: holds the configuration database, RawData, ConditionedData, SnapShots ...
        public static string ProjectTopDir => m_ProjectPath;
        /// <summary>
        /// Every character other than a letter, digit, underscore, dot or hyphen becomes an
        /// underscore; for example, "My Proj#1" gives "My_Proj_1".
        /// </summary>
        public static string ProjectNameModified => Regex.Replace(m_ProjectName, @"[^A-Za-z0-9_.-]", "_");
        public static string AOLSysWorkDir
        {
            get
            {
                // Resolved on first read: the AOLSysWorkDir environment variable if it is set,
                // else an AOLSysWorkDir folder under the temp path. Setting null or "" makes the
                // next read resolve it again.
                if (m_AOLSysWorkDir == "")
                {
                    string s = Environment.GetEnvironmentVariable("AOLSysWorkDir");
                    m_AOLSysWorkDir = string.IsNullOrEmpty(s) ? Path.Combine(Path.GetTempPath(), "AOLSysWorkDir") : s;
                }
                return m_AOLSysWorkDir;
            }
            set { m_AOLSysWorkDir = value ?? ""; }
        }
        public static string AOLXeqDir => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string CurrentMachineName => Environment.MachineName;
        public static string RunInfoDBPathName => Path.Combine(ProjectTopDir, FileNames.RunInfoDataFileName);

        public static AOLAppTypeEnum AOLApplicationType; // the application this content serves
        public static IAOLProject theAOLProject;
        public static ProjInfo m_TheStaticProjInfo = new ProjInfo();
        public static short m_MessageLevel;
        public static short m_TreatSuspectedAsGood;

        // SSD working set
        public static int m_NumDataPoints = 20160;
        public static float[] m_arrHeavy, m_arrLight;
        public static double[] m_arrSSPV;
        public static bool m_SameAvgPeriodAndNoSSD;
        public static float m_SSColFreq = 1f, m_SteadyState = 1f, m_RampSS = 1f;
        /// <summary>
        /// A value of -1 means there is no current trend; ReinitializeTrendIDAndCound puts both
        /// fields back to this start.
        /// </summary>
        public static int m_CurrentTrendID = -1, m_CurrentTrendCount;
        public static int m_NBadOpt, m_NBadRpt;
        public static double m_MaximumVariation, m_MaximumDeviation;
        public static string m_HO_Prt = "", m_HR_Prt = "", m_RO_Prt = "", m_RR_Prt = "", m_SO_Prt = "", m_SR_Prt = "";
        public static short m_SSMaxBadValues, m_SSMaxBadTags, m_SSDevStatFlag, m_SSFlatLineCount;
        public static Dictionary<string, TagInSsd> m_dicTIDTagInSsd = new Dictionary<string, TagInSsd>();
        public static List<string> m_lstTIDOfTagInSsd = new List<string>();
        public static Dictionary<string, string> m_dicTagNameUTID = new Dictionary<string, string>();
        public static Dictionary<string, FormulaTag> m_dicTIDFormulaTag = new Dictionary<string, FormulaTag>();
        public static List<string> m_lstFormulaTID = new List<string>(), m_lstSSDTagTID = new List<string>(), m_lstAvgTagTID = new List<string>();
        public static Dictionary<string, TagCVTB> m_dicTIDTagCVTB = new Dictionary<string, TagCVTB>();
        public static List<string> m_lstTagCVTBTID = new List<string>();
        public static Dictionary<string, SecInSsd> m_dicIDSection = new Dictionary<string, SecInSsd>();
        public static List<string> m_lstSectionID = new List<string>();
        public static List<string> m_lstExplanationForSolutionSteadyState = new List<string>(), m_lstExplanationForRampSteadyState = new List<string>();
        public static HashSet<string> m_hsExistingDatasetName = new HashSet<string>();

        public static void ReinitializeTrendIDAndCound()
        {
            m_CurrentTrendID = -1;
            m_CurrentTrendCount = 0;
        }

        // the per-snapshot work columns of the SSD
        public static void ClearNonSsCols()
        {
            // The arrays keep their length and only their values return to zero; arrays not yet
            // allocated are skipped.
            if (m_arrHeavy != null) Array.Clear(m_arrHeavy);
            if (m_arrLight != null) Array.Clear(m_arrLight);
            if (m_arrSSPV != null) Array.Clear(m_arrSSPV);
        }

        // every section starts a snapshot at steady state: its switch tag is 1
        public static void ReInitSections()
        {
            // The switch tag is looked up by its text as a TID, and sections whose switch tag is
            // not loaded are skipped. Every listed ID must be a key of m_dicIDSection.
            foreach (string sID in m_lstSectionID)
                if (m_dicTIDTagCVTB.TryGetValue(m_dicIDSection[sID].SwitchTag.ToString(), out TagCVTB x)) x.Value = 1;
        }

        // a section is at steady state when no more than its SSMaxBadTags of its SSD tags are off steady state
        // (and, with RampSSD, the ramp test holds too); the result goes to the section's switch tag
        public static void CalcSectionSS()
        {
            foreach (string sID in m_lstSectionID)
            {
                SecInSsd xSec = m_dicIDSection[sID];
                if (!m_dicTIDTagCVTB.TryGetValue(xSec.SwitchTag.ToString(), out TagCVTB xSwitch)) continue;
                // Every TID in m_lstSSDTagTID must be in m_dicTIDTagCVTB. A tag counts as bad when
                // it belongs to this section and its SsdIndicator is 0.
                int nBad = m_lstSSDTagTID.Select(s => m_dicTIDTagCVTB[s]).Count(x => x.Section == xSec.ID && x.SsdIndicator == 0);
                // A positive section limit wins, else the global one applies. With the section at
                // 0 and m_SSMaxBadTags at 2, two bad tags give 1 and three give 0.
                int iMax = xSec.SSMaxBadTags > 0 ? xSec.SSMaxBadTags : m_SSMaxBadTags;
                // With RampSSD set, m_RampSS must also be non-zero for the section to be steady.
                xSwitch.Value = nBad <= iMax && (xSec.RampSSD == 0 || m_RampSS != 0) ? 1 : 0;
            }
        }

        // the formula tags from the current values
        public static string EvaluateAllFormula()
        {
            // Formulas run in m_lstFormulaTID order; their non-empty messages are joined one per
            // line, and the Routine line is added only when some exist.
            string sRet = string.Join("\r\n", m_lstFormulaTID.Select(s => m_dicTIDFormulaTag[s].CalcFormula("0", true)).Where(s => s != ""));
            return sRet == "" ? "" : sRet + "\r\nRoutine=AppContentBase.EvaluateAllFormula";
        }

        // each tag a formula names ([TID]) must be loaded
        public static string ProcessFormula(out List<string> lstTIDOfTagNotLoaded)
        {
            lstTIDOfTagNotLoaded = new List<string>();
            // A bracketed number is a TID: "[12]*2+[7]" yields 12 and 7. A null formula counts as
            // empty, and each missing TID is listed once, in first-seen order.
            foreach (string sTID in m_lstFormulaTID)
                foreach (Match m in Regex.Matches(m_dicTIDFormulaTag[sTID].m_Formula ?? "", @"\[(\d+)\]"))
                    if (!m_dicTIDTagInSsd.ContainsKey(m.Groups[1].Value) && !lstTIDOfTagNotLoaded.Contains(m.Groups[1].Value))
                        lstTIDOfTagNotLoaded.Add(m.Groups[1].Value);
            return lstTIDOfTagNotLoaded.Count == 0 ? "" : string.Format(Resources.TagDoesNotExistingInTagsTableInConfigMdb, string.Join(", ", lstTIDOfTagNotLoaded)) + "\r\nRoutine=AppContentBase.ProcessFormula";
        }

        // the SSD and average output tags that the loaded tags name must be loaded
        public static string CheckAvgSSDReferences(out List<string> lstTIDOfTagNotLoaded)
        {
            lstTIDOfTagNotLoaded = new List<string>();
            // Output TIDs of zero or less mean there is no output tag, so they are not checked.
            foreach (TagInSsd x in m_dicTIDTagInSsd.Values)
                foreach (int iOut in new[] { x.SSOutTID, x.AvgOutTID })
                    if (iOut > 0 && !m_dicTIDTagInSsd.ContainsKey(iOut.ToString()) && !lstTIDOfTagNotLoaded.Contains(iOut.ToString()))
                        lstTIDOfTagNotLoaded.Add(iOut.ToString());
            return lstTIDOfTagNotLoaded.Count == 0 ? "" : string.Format(Resources.TagDoesNotExistingInTagsTableInConfigMdb, string.Join(", ", lstTIDOfTagNotLoaded)) + "\r\nRoutine=AppContentBase.CheckAvgSSDReferences";
        }
    }
}
