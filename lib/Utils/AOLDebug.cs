using System;

namespace AOLUtils
{
    public static class AOLDebug
    {
        // Debug mode of the product: environment variable AOL_DEBUG set to 1/true/yes, or a debugger attached.
        public static bool IsAOLDebug()
        {
            string s = Environment.GetEnvironmentVariable("AOL_DEBUG") ?? "";
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || System.Diagnostics.Debugger.IsAttached;
        }
    }
}
