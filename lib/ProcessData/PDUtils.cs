using System;
using System.Globalization;
using PlantData;

namespace AOLUtils
{
    // Process data (ADSA data sources) as the plant data file describes them.
    public static class PDUtils
    {
        static ProcessDataHelperBase m_xHelper;

        // ADSA is configured when the plant data file is named
        public static bool IsADSAInstalled => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PlantDataFile.SettingName));

        // process data can be read when the plant data file reads
        public static bool IsPDInstalled()
        {
            return PlantDataFile.Read(out _) == "";
        }

        public static ProcessDataHelperBase ProcessDataHelper => IsPDInstalled() ? (m_xHelper ??= new ProcessDataHelperBase()) : null;

        public static string GetProcessDataHelper(string sDataSource, out ProcessDataHelperBase xHelper)
        {
            xHelper = null;
            string sRet = PlantDataFile.Read(out _);
            if (sRet != "") return sRet + "\r\nRoutine=PDUtils.GetProcessDataHelper";
            xHelper = new ProcessDataHelperBase();
            return "";
        }

        // the current value of a tag of a data source: the number (numeric tags), the text and the quality code
        public static string ReadCurrentValue(string sDataSource, string sTagName, TagDataType iDataType, out float fValue, out string sValue, out short iQual)
        {
            fValue = 0;
            sValue = "";
            iQual = QualUtils.QualBad;
            string sRet = PlantDataFile.Read(out PlantDataFile oFile);
            if (sRet != "") return sRet + "\r\nRoutine=PDUtils.ReadCurrentValue";
            PlantTag oTag = oFile.FindTag(sDataSource, sTagName);
            if (oTag == null) return string.Format(AOLLocalization.Properties.Resources.SpecifiedTagNameNotFound, sTagName) + "\r\nRoutine=PDUtils.ReadCurrentValue";
            sValue = oTag.Value;
            bool bNumeric = float.TryParse(oTag.Value, NumberStyles.Any, AOLConstants.Culture_enUS, out fValue);
            if (iDataType == TagDataType.Float && !bNumeric)
                return sTagName + ": " + oTag.Value + "\r\nRoutine=PDUtils.ReadCurrentValue";
            iQual = QualUtils.QualC2Int(oTag.Quality);
            return "";
        }
    }
}
