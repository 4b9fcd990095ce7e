using System;
using System.Globalization;
using PlantData;

namespace AOLUtils
{
    // The CIM-IO list I/O calls (apo_lst*): they reach the CIM-IO logical devices through the plant data stand-in.
    public static class Lstio
    {
        public static readonly object monitorSyncObject = new object();

        // the configuration's GetAValue: gives a setup or tag attribute (TaskID 1 = setup parameter AttribID)
        public delegate void GetAValueCallback(int TaskID, int AttribID, int TID, int IsGet, float outRVal, string outSVal, ref short iAOLDType, ref object oVal);

        // the list-format name of a tag: device, unit, source, format and tag name, TAB-separated
        public static void apo_lstfmtnm(string sDevice, string sUnit, string sSource, string sFormat, string sTagName, ref string sBuf)
        {
            sBuf = string.Join("\t", sDevice ?? "", sUnit ?? "", sSource ?? "", sFormat ?? "", sTagName ?? "");
        }

        // read the tag sBuf names: a float value (iDataType 2) or a text value (otherwise), its quality (first letter is
        // the CIM-IO code) and, unless iValOnly, its description and units when setup asks for them (CimioAGDesc 146,
        // CimioAGUnits 147); iErr != 0 when the device or tag is not there or the value is not a number
        public static void apo_lstvtg(string sBuf, short iDataType, ref string sDesc, ref string sUnits, ref float fVal, ref string sCVal,
            ref string sQuality, int iValOnly, GetAValueCallback xGetAValue, ref int iErr)
        {
            string[] arr = (sBuf ?? "").TrimEnd('\0').Split('\t');
            PlantTag xTag = null;
            if (arr.Length == 5 && PlantDataFile.Read(out PlantDataFile xFile) == "" && xFile.IsDevice(arr[0])) xTag = xFile.FindTag(arr[0], arr[4]);
            iErr = xTag == null ? 1 : 0;
            if (xTag == null) return;
            sQuality = xTag.Quality == "" ? "B" : xTag.Quality; // no quality reported: not good
            if (iDataType != 2) sCVal = xTag.Value;
            else if (!float.TryParse(xTag.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out fVal)) iErr = 2;
            if (iValOnly != 0 || xGetAValue == null) return;
            if (AskSetup(xGetAValue, 146)) sDesc = xTag.Description;
            if (AskSetup(xGetAValue, 147)) sUnits = xTag.Units;
        }

        static bool AskSetup(GetAValueCallback xGetAValue, int iAttribID)
        {
            short iType = 0;
            object o = null;
            xGetAValue(1, iAttribID, 0, 1, 0f, "", ref iType, ref o);
            return o is bool b ? b : o != null && !(o is DBNull) && double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) && d != 0;
        }
    }
}
