/*
 * Writes a run summary in two places: a file of a heading line and one semicolon-separated record,
 * and a row of the DCRuns table found by run name. The constructor sets the name, description and
 * times, and the caller fills status, details and percentages before calling ToFileContent. A run
 * name with no row gets one inserted first, then the row is updated, so repeated calls overwrite
 * the same row. Success returns "", and a failure returns error text that ends with the routine
 * name.
 */
using System;

namespace AOLUtils
{
    // Summary of a data-conditioning run: written to its DCRunSummry.txt and kept in table DCRuns.
    public class DCRunSummary
    {
        public string DCRName, Description, DCRunStatus = "", DCRunDetails = "";
        public DateTime StartTime, EndTime;
        public float PercentAtSteadyState, PercentGood;

        public DCRunSummary(string sDCRName, string sDescription, DateTime dtStart, DateTime dtEnd)
        {
            DCRName = sDCRName;
            // A null description becomes "" so that the Replace calls further on cannot throw.
            Description = sDescription ?? "";
            StartTime = dtStart;
            EndTime = dtEnd;
        }

        public string ToFileContent(IAOLConfig xConfigObj, string sPw, string sDCRunDefaultName, string sFilePathName, out string sFileContent)
        {
            string sRet = "";
            sFileContent = "";
            try
            {
                // Only a status equal to the localized "Completed" text is stored as 1 in the
                // Status column; any other status is stored as 2.
                bool bCompleted = DCRunStatus == L10nUtils.GetString("Completed");
                // Semicolons become commas and line breaks in the details become
                // AOLConstants.NewLineReplacement, so the record stays one line whose 8 fields
                // line up with the heading; numbers are written in en-US culture.
                sFileContent = string.Join("\r\n",
                    "Name;Description;StartTime;EndTime;Status;PercentAtSteadyState;PercentGood;Details",
                    string.Join(AOLConstants.StringSemicolon, DCRName, Description.Replace(";", ","),
                        StartTime.ToString(AOLTime.RawdataDTFormat), EndTime.ToString(AOLTime.RawdataDTFormat), DCRunStatus,
                        PercentAtSteadyState.ToString(AOLConstants.Culture_enUS), PercentGood.ToString(AOLConstants.Culture_enUS),
                        (DCRunDetails ?? "").Replace(";", ",").Replace("\r\n", AOLConstants.NewLineReplacement)));
                // If the file write fails, the table is left untouched.
                sRet = FileFolderUtils.PutFileContent(sFilePathName, sFileContent);
                if (sRet != "") goto ExitRoutine;

                string sName = StringUtils.ToDBReadyString(DCRName);
                // Times are stored as OLE Automation dates and Duration in hours (8:00 to 10:30
                // gives 2.5); NameUserEntered is 0 only when the name equals the default run name,
                // ignoring case.
                string sValues = string.Format(AOLConstants.Culture_enUS,
                    "Description='{0}', StartTime={1}, EndTime={2}, Duration={3}, PercentAtSteadyState={4}, PercentGood={5}, Status={6}, NameUserEntered={7}",
                    StringUtils.ToDBReadyString(Description), StartTime.ToOADate(), EndTime.ToOADate(), (EndTime - StartTime).TotalHours,
                    PercentAtSteadyState, PercentGood, bCompleted ? 1 : 2,
                    string.Equals(DCRName, sDCRunDefaultName, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                // A new name first gets a row holding only Name, and the DCRUN_ADDED configuration
                // time stamp is set to now; the UPDATE below then fills the rest.
                if (Convert.ToInt32(xConfigObj.GetConfigInfo(sPw, "SELECT COUNT(*) FROM DCRuns WHERE Name='" + sName + "'")) == 0)
                {
                    sRet = xConfigObj.ExecuteNonQuery(sPw, "INSERT INTO DCRuns (Name) VALUES ('" + sName + "')");
                    if (sRet != "") goto ExitRoutine;
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUN_ADDED"), DateTime.Now.ToOADate());
                }
                sRet = xConfigObj.ExecuteNonQuery(sPw, "UPDATE DCRuns SET " + sValues + " WHERE Name='" + sName + "'");
            }
            catch (Exception ex)
            {
                // Exceptions are returned as message plus stack trace instead of being thrown.
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        ExitRoutine:
            if (sRet != "") sRet += "\r\nRoutine=DCRunSummary.ToFileContent";
            return sRet;
        }
    }
}
