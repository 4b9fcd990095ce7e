/*
 * Looks up localized strings by resource name through reflection and formats them with
 * ServerUICulture, which starts as the current UI culture.
 */
using System.Globalization;
using System.Reflection;

namespace AOLUtils
{
    public static class L10nUtils
    {
        public static CultureInfo ServerUICulture { get; set; } = CultureInfo.CurrentUICulture;

        // A localized string by its resource name, with {0}.. filled from args.
        public static string GetString(string sName, params string[] args)
        {
            PropertyInfo pi = typeof(AOLLocalization.Properties.Resources).GetProperty(sName, BindingFlags.Public | BindingFlags.Static);
            // An unknown resource name comes back unchanged, so GetString("X") yields "X".
            string s = pi == null ? sName : (string)pi.GetValue(null);
            return args.Length == 0 ? s : string.Format(ServerUICulture, s, args);
        }
    }
}
