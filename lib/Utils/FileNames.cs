using System.IO;

namespace AOLUtils
{
    public static class FileNames
    {
        // Database files of a project (the log file is the data file with extension .ldf).
        public const string ConfigDataFileName = "AOLConfig.mdf";
        public const string ConfigLogFileName = "AOLConfig.ldf";
        public const string TempConfigDataFileName = "AOLConfigTemp.mdf";
        public const string TempConfigLogFileName = "AOLConfigTemp.ldf";
        public const string RunInfoDataFileName = "RunInfo.mdf";
        public const string DistanceDataFileName = "Distance.mdf";
        public const string DistanceLogFileName = "Distance.ldf";

        // Process name of the Aspen Plus engine server and the executable of the configuration service.
        public const string APCONSVR = "apconsvr";
        public const string APOConfigNNN_EXE = "AOLConfig.exe";

        // Replaces the characters a file name can't hold by %XX (':' by AOLConstants.ColonReplacement).
        public static string HandleSpecialChaInFileName(ref string sFileName)
        {
            if (sFileName == null)
                return AOLLocalization.Properties.Resources.FileNotFound;
            foreach (char c in "\\/:*?\"<>|")
                sFileName = sFileName.Replace(c.ToString(), "%" + ((int)c).ToString("X2"));
            foreach (char c in Path.GetInvalidFileNameChars())
                sFileName = sFileName.Replace(c.ToString(), "%" + ((int)c).ToString("X2"));
            return "";
        }
    }
}
