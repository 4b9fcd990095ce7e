/*
 * Derives object and file information for a HYSYS case from its variable names.
 * CollectHYSYSObjectsForStandAlone builds an object list from the "Simulation" entry and the first
 * name segment of every block variable outside Solver. ObjectListToTopHEOSubflowsheetList and its
 * prefix variant split such a list again into top EO subflowsheet names and matching variable-name
 * prefixes, index for index. ConfigUtils.GenerateVariableList uses that pairing to rename HYSYS
 * variables. XFileFullNameToHEOTopSubflowsheet maps an X file name of the form
 * <prefix>_<subflowsheet> back to its subflowsheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AspenTech.AspenCxs;
using AspenTech.CxSharp;

namespace AOLUtils
{
    public static class HYSYSModelUtils
    {
        // Name of the whole case in a model's object list; the other objects are its top EO subflowsheets.
        const string SimulationObjectName = "Simulation";

        // Prefixes of the EO X files (<prefix>_<subflowsheet>.x for HYSYS EO).
        static readonly string[] m_arrXFilePrefix = { "base", "calc", "dat", "est", "hierarchy", "inp", "meas", "opt", "out", "par", "rec", "sim" };

        // The objects a HYSYS case can run (the case and its top subflowsheets), joined by AOLConstants.SemicolonReplacement.
        public static string CollectHYSYSObjectsForStandAlone(CxsCase xCase, out string sObjectList, out bool bHasRefSYSReactorForCalibration)
        {
            sObjectList = "";
            bHasRefSYSReactorForCalibration = false;
            try
            {
                // "Simulation" always comes first in the list.
                List<string> lst = new List<string> { SimulationObjectName };
                foreach (SimVariable v in xCase.Variables)
                {
                    string sTop = v.Name.Split('.')[0];
                    // The case-insensitive check keeps the first spelling seen, and Solver is
                    // never listed.
                    if (v.Block != "" && !sTop.Equals("Solver", StringComparison.OrdinalIgnoreCase) && !lst.Exists(s => s.Equals(sTop, StringComparison.OrdinalIgnoreCase)))
                        lst.Add(sTop);
                }
                sObjectList = string.Join(AOLConstants.SemicolonReplacement, lst);
                // A missing variable, or any value other than "1" or "true" (ignoring case),
                // leaves the flag false.
                SimVariable xRef = xCase.Find("Solver.RefSYSReactorForCalibration");
                bHasRefSYSReactorForCalibration = xRef != null && (xRef.Value == "1" || xRef.Value.Equals("true", StringComparison.OrdinalIgnoreCase));
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        public static string ObjectListToTopHEOSubflowsheetList(string sObjectList, ref List<string> lstTopHEOSubflowsheet)
        {
            lstTopHEOSubflowsheet = new List<string>();
            // A null list gives an empty result; names are trimmed, and blank entries and
            // "Simulation" are dropped.
            foreach (string s in (sObjectList ?? "").Split(';'))
            {
                string sName = s.Trim();
                if (sName != "" && !sName.Equals(SimulationObjectName, StringComparison.OrdinalIgnoreCase))
                    lstTopHEOSubflowsheet.Add(sName);
            }
            return "";
        }

        public static string ObjectListToTopHEOSubflowsheetListAndHEOVarPrefixList(string sObjectList, ref List<string> lstTopHEOSubflowsheet, ref List<string> lstHEOVarPrefix)
        {
            string sErr = ObjectListToTopHEOSubflowsheetList(sObjectList, ref lstTopHEOSubflowsheet);
            // Each prefix wraps the name in DoubleQuoteReplacement on both sides, in the same
            // order as the names, so index i of both lists refers to the same subflowsheet.
            lstHEOVarPrefix = lstTopHEOSubflowsheet.ConvertAll(s => GetHEOPrefixByHEOSubflowsheetNameWOEndingDoubleQuote(s) + AOLConstants.DoubleQuoteReplacement);
            return sErr;
        }

        // Variables of a top EO subflowsheet are named <dq>subflowsheet<dq>.rest; this is the part before the ending quote.
        public static string GetHEOPrefixByHEOSubflowsheetNameWOEndingDoubleQuote(string sHEOSubflowsheetName)
        {
            return AOLConstants.DoubleQuoteReplacement + sHEOSubflowsheetName;
        }

        public static string GetAllXFilePrefixes(out List<string> lstXFilePrefix)
        {
            // Returns a new list, so callers cannot change the shared array.
            lstXFilePrefix = new List<string>(m_arrXFilePrefix);
            return "";
        }

        // The top subflowsheet (upper case) an X file <prefix>_<subflowsheet>.x belongs to; lstHEOSubflowsheet sorted longest first.
        public static string XFileFullNameToHEOTopSubflowsheet(string sXFileFullName, List<string> lstXFilePrefix, List<string> lstHEOSubflowsheet, out string sUpperHEOSubflowsheet)
        {
            sUpperHEOSubflowsheet = "";
            // Example: "C:\x\inp_SF1.x" gives "inp_SF1"; prefix "inp" leaves "SF1", which matches
            // subflowsheet "sf1" and returns "SF1".
            string sName = Path.GetFileNameWithoutExtension(sXFileFullName ?? "");
            foreach (string sPrefix in lstXFilePrefix)
            {
                // The prefix must be followed by '_', and case is ignored.
                if (!sName.StartsWith(sPrefix + "_", StringComparison.OrdinalIgnoreCase)) continue;
                string sRest = sName.Substring(sPrefix.Length + 1);
                foreach (string sSF in lstHEOSubflowsheet)
                {
                    // The rest must equal the whole subflowsheet name, not just start with it.
                    if (sRest.Equals(sSF, StringComparison.OrdinalIgnoreCase))
                    {
                        sUpperHEOSubflowsheet = sSF.ToUpperInvariant();
                        return "";
                    }
                }
            }
            // When no prefix and subflowsheet pair matches, an error naming the file is returned
            // and the output stays "".
            return "The X file (" + sXFileFullName + ") does not belong to any EO subflowsheet of the model.\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
        }

        static string Err(Exception ex)
        {
            return ex.Message + "\r\n" + ex.StackTrace;
        }
    }
}
