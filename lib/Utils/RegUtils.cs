using System;

namespace AOLUtils
{
    public static class RegUtils
    {
        // Licence options of the Aspen Plus RTO engine: they live in the Windows registry, which is not here,
        // so none are licensed; the caller still tries its three attributes (empty), which the engine refuses.
        public static string GetAspenPlusRTOLicenseOptionAndAttributeArray(out string[] arrLicenseAttr, out int iNoOfLicensedOpt)
        {
            iNoOfLicensedOpt = 0;
            arrLicenseAttr = new string[] { "", "", "" };
            return "";
        }
    }
}
