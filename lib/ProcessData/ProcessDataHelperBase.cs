/*
 * Looks up plant-historian data sources, tag names and tag attributes from the PlantDataFile,
 * which each member reads again on every call. Every method returns "" on success or an error
 * text; read failures carry a "Routine=" line naming the method. ConnectToDataSourceIfNotYet
 * remembers the last source it confirmed, so repeat calls for that source skip the file read.
 * Browsing and attribute reads take the data source as a parameter and don't depend on that
 * remembered connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PlantData;

namespace AOLUtils
{
    // Access to the ADSA data sources (plant historians) for browsing tags and reading their attributes.
    public class ProcessDataHelperBase
    {
        public string DSConnectionError = "";
        string m_sConnectedDataSource = "";

        /// <summary>
        /// Reads the file on each access and is true only when the read succeeds and lists at least
        /// one data source.
        /// </summary>
        public bool HasDataSource => PlantDataFile.Read(out PlantDataFile oFile) == "" && oFile.DataSources.Count > 0;

        public string ConnectToDataSourceIfNotYet(string sDataSource, out bool bConnected)
        {
            bConnected = false;
            if (m_sConnectedDataSource != "" && string.Equals(m_sConnectedDataSource, sDataSource, StringComparison.OrdinalIgnoreCase))
            {
                bConnected = true;
                return "";
            }
            string sRet = PlantDataFile.Read(out PlantDataFile oFile);
            if (sRet != "") return sRet + "\r\nRoutine=ProcessDataHelperBase.ConnectToDataSourceIfNotYet";
            bConnected = oFile.IsDataSource(sDataSource);
            // The trimmed name is kept on success; a failed check clears it, so the next call
            // reads the file again.
            m_sConnectedDataSource = bConnected ? sDataSource.Trim() : "";
            // A read failure returns above, before this line, leaving bConnected false and the
            // previous DSConnectionError in place.
            DSConnectionError = bConnected ? "" : string.Format(AOLLocalization.Properties.Resources.DoesNotExist, sDataSource);
            return "";
        }

        // the tags of the data source whose names fit the filter (* and ? wildcards): the whole name with IsMatchAll,
        // else any part of it
        public string BrowseTags(string sDataSource, BrowserTagsRequest xRequest, BrowserTagsResult xResult)
        {
            string sRet = PlantDataFile.Read(out PlantDataFile oFile);
            if (sRet != "") return sRet + "\r\nRoutine=ProcessDataHelperBase.BrowseTags";
            // Escaping turns * and ? into \* and \?, which are then mapped back: "FI*1?" becomes
            // "FI.*1.", matching "XFI101A" anywhere unless IsMatchAll anchors it as "^FI.*1.$".
            string sPattern = Regex.Escape(xRequest.TagFilter ?? "").Replace("\\*", ".*").Replace("\\?", ".");
            if (xRequest.IsMatchAll) sPattern = "^" + sPattern + "$";
            // An unknown data source adds nothing and still returns "". Matches are appended to
            // the existing list, not replacing it.
            if (oFile.Tags.TryGetValue((sDataSource ?? "").Trim(), out var dicTags))
                xResult.MatchedTagsNames.AddRange(dicTags.Keys.Where(s => Regex.IsMatch(s, sPattern, RegexOptions.IgnoreCase)).OrderBy(s => s));
            return "";
        }

        // IP_DESCRIPTION, IP_ENG_UNITS, IP_INPUT_VALUE, IP_INPUT_QUALITY of a tag (null for other attributes)
        public string GetTagAttributeValues(string sTagName, string sDataSource, List<string> lstAttribute, List<object> lstValue)
        {
            string sRet = PlantDataFile.Read(out PlantDataFile oFile);
            if (sRet != "") return sRet + "\r\nRoutine=ProcessDataHelperBase.GetTagAttributeValues";
            PlantTag oTag = oFile.FindTag(sDataSource, sTagName);
            // A missing tag returns here before the clear, so lstValue keeps its earlier contents.
            if (oTag == null) return string.Format(AOLLocalization.Properties.Resources.SpecifiedTagNameNotFound, sTagName);
            lstValue.Clear();
            // Values line up with lstAttribute one for one; names match case-insensitively.
            foreach (string s in lstAttribute)
                lstValue.Add(s.ToUpperInvariant() switch
                {
                    "IP_DESCRIPTION" => oTag.Description,
                    "IP_ENG_UNITS" => oTag.Units,
                    "IP_INPUT_VALUE" => oTag.Value,
                    "IP_INPUT_QUALITY" => oTag.Quality,
                    _ => null
                });
            return "";
        }
    }
}
