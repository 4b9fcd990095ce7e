using System.IO;

namespace AOLUtils
{
    public static class ProjectUtils
    {
        // A database file path name must be given, rooted, and lie in an existing folder.
        public static string CheckDataFileFullName(string sDataFileFullName)
        {
            if (string.IsNullOrWhiteSpace(sDataFileFullName))
                return AOLLocalization.Properties.Resources.ConfigurationDatabasePathNameIsBlank;
            string sDir;
            try { sDir = Path.GetDirectoryName(Path.GetFullPath(sDataFileFullName)); }
            catch (System.ArgumentException ex) { return ex.Message; }
            if (!Path.IsPathRooted(sDataFileFullName) || !Directory.Exists(sDir))
                return string.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sDir);
            return "";
        }

        public static string CheckModelNameLengthForAnExistingModel(string sProjectName, string sModelName)
        {
            string sName = Path.GetFileName((sModelName ?? "").Trim());
            if (sName.Length > SQLDBUtils.m_MaxModelNameLength)
                return sProjectName + ": the model name " + sName + " is longer than " + SQLDBUtils.m_MaxModelNameLength.ToString() + " characters.";
            return "";
        }
    }
}
