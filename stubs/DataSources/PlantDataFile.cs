// Stands in for the plant data sources outside the product: the CIM-IO logical devices (cimio_logical_devices.def and
// the CIM-IO servers they reach) and the ADSA data sources (historians), with the tags each of them holds.
// All of them come from ONE plain text file whose path is in the environment variable AOL_PLANT_DATA_FILE.
// Format: one entry a line, fields separated by TAB; blank lines and lines starting with '#' are skipped.
//   DEVICE<TAB><device name><TAB><server host name>       a CIM-IO logical device and the host of its CIM-IO server
//   DATASOURCE<TAB><data source name>                     an ADSA data source (historian)
//   TAG<TAB><device or data source><TAB><tag name><TAB><units><TAB><description><TAB><value><TAB><quality>
//       value: a number for a numeric tag, any text for a string tag;
//       quality: as the source reports it (Good, Suspect, Bad ...; its first letter is the CIM-IO quality code; none is bad).
// Names are compared without regard to case. A tag that no TAG line names is not held: it is answered as not found.
using System;
using System.Collections.Generic;
using System.IO;

namespace PlantData
{
    public class PlantDataFile
    {
        public const string SettingName = "AOL_PLANT_DATA_FILE";
        private static PlantDataFile m_LastRead;

        public string FilePathName = "";
        public DateTime Modified;
        public List<string[]> Devices = new List<string[]>();
        public List<string> DataSources = new List<string>();
        public Dictionary<string, Dictionary<string, PlantTag>> Tags = new Dictionary<string, Dictionary<string, PlantTag>>(StringComparer.OrdinalIgnoreCase);

        // Reads the file named by the setting; it is parsed again only when it has changed since the last read.
        public static string Read(out PlantDataFile oFile)
        {
            oFile = null;
            string sPath = Environment.GetEnvironmentVariable(SettingName) ?? "";
            if (!File.Exists(sPath)) return "The plant data file '" + sPath + "' does not exist (environment variable " + SettingName + ").";
            DateTime dtModified = File.GetLastWriteTime(sPath);
            lock (typeof(PlantDataFile))
            {
                if (m_LastRead != null && m_LastRead.FilePathName == sPath && m_LastRead.Modified == dtModified)
                {
                    oFile = m_LastRead;
                    return "";
                }
                PlantDataFile oNew = new PlantDataFile { FilePathName = sPath, Modified = dtModified };
                string[] arrLines = File.ReadAllLines(sPath);
                for (int i = 0; i < arrLines.Length; i++)
                {
                    if (arrLines[i].Trim() == "" || arrLines[i].TrimStart().StartsWith("#")) continue;
                    string[] arrF = arrLines[i].Split('\t');
                    for (int j = 0; j < arrF.Length; j++) arrF[j] = arrF[j].Trim();
                    string sKind = arrF[0].ToUpperInvariant();
                    if (sKind == "DEVICE" && arrF.Length == 3)
                        oNew.Devices.Add(new[] { arrF[1], arrF[2] });
                    else if (sKind == "DATASOURCE" && arrF.Length == 2)
                        oNew.DataSources.Add(arrF[1]);
                    else if (sKind == "TAG" && arrF.Length == 7)
                    {
                        if (!oNew.Tags.ContainsKey(arrF[1])) oNew.Tags[arrF[1]] = new Dictionary<string, PlantTag>(StringComparer.OrdinalIgnoreCase);
                        oNew.Tags[arrF[1]][arrF[2]] = new PlantTag { Units = arrF[3], Description = arrF[4], Value = arrF[5], Quality = arrF[6] };
                    }
                    else
                        return sPath + " line " + (i + 1) + ": expected DEVICE, DATASOURCE or TAG with their fields separated by TAB.";
                }
                m_LastRead = oFile = oNew;
            }
            return "";
        }

        public bool IsDevice(string sName)
        {
            return Devices.Exists(d => string.Equals(d[0], (sName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public bool IsDataSource(string sName)
        {
            return DataSources.Exists(d => string.Equals(d, (sName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // The tag that the device or data source holds under that name, or null when it holds none.
        public PlantTag FindTag(string sSource, string sTagName)
        {
            Dictionary<string, PlantTag> dicTags;
            PlantTag oTag = null;
            if (Tags.TryGetValue((sSource ?? "").Trim(), out dicTags)) dicTags.TryGetValue((sTagName ?? "").Trim(), out oTag);
            return oTag;
        }
    }
}
