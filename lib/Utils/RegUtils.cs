using System;

namespace AOLUtils
{
    public static class RegUtils
    {
        // Licence options of the Aspen Plus RTO engine, kept off Windows (no registry) in the environment
        // variable AOL_APLUS_RTO_LICENSE_OPTIONS as a semicolon-separated list; three attributes are tried.
        public static string GetAspenPlusRTOLicenseOptionAndAttributeArray(out string[] arrLicenseAttr, out int iNoOfLicensedOpt)
        {
            string s = Environment.GetEnvironmentVariable("AOL_APLUS_RTO_LICENSE_OPTIONS") ?? "";
            string[] arr = s.Split(AOLConstants.CharArraySemicolon, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            iNoOfLicensedOpt = arr.Length;
            arrLicenseAttr = new string[Math.Max(3, arr.Length)];
            Array.Fill(arrLicenseAttr, "");
            Array.Copy(arr, arrLicenseAttr, arr.Length);
            return "";
        }
    }
}
