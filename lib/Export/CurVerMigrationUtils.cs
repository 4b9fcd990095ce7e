using System.Data.SqlClient;

namespace AOLUtils
{
    // Brings an imported configuration database to the current version: stamps it with the build number of this product.
    public static class CurVerMigrationUtils
    {
        public static string UpdateBuildNumber(SqlConnection cn)
        {
            string sBuild = VersionHelper.BuildNumberInt.ToString();
            string sRet = SQLDBUtils.ChangeAndConfirm(cn, "UPDATE Setup SET BuildNumber = " + sBuild, "SELECT COUNT(*) AS MyCount FROM Setup WHERE NOT BuildNumber = " + sBuild, 0);
            return sRet.Length == 0 ? sRet : sRet + "\r\nRoutine=CurVerMigrationUtils.UpdateBuildNumber";
        }
    }
}
