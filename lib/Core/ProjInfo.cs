/*
 * Holds one record group per configuration table and lets callers reach them by field, by table
 * name through GetGroup, or all together through Groups, which ClearCache walks. LoadBuildInUnits
 * reads straight from the configuration database file in the project folder rather than through
 * the service, filling the unit types and the non-removable units.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace AOLUtils
{
    // The cached configuration of the open project (TheProjInfo / m_TheStaticProjInfo), one group per table.
    public class ProjInfo
    {
        public TagGroup theTagGroup = new TagGroup();
        public SectionsGroup theSectionsGroup = new SectionsGroup();
        public SetupGroup theSetupGroup = new SetupGroup();
        public UnitsGroup theUnitsGroup = new UnitsGroup();
        public DCRunsGroup theDCRunsGroup = new DCRunsGroup();
        public BadDataSlicesGroup theBadDataSlicesGroup = new BadDataSlicesGroup();
        public BadDataSliceTagsGroup theBadDataSliceTagsGroup = new BadDataSliceTagsGroup();
        public PatternMatchsGroup thePatternMatchsGroup = new PatternMatchsGroup();
        public AOLRecordGroup<AOLRecord> theModelGroup = new AOLRecordGroup<AOLRecord>("Models", "MID");
        public AOLRecordGroup<AOLRecord> theVarGroup = new AOLRecordGroup<AOLRecord>("Variables", "VarID");
        public AOLRecordGroup<AOLRecord> theRunSequencesGroup = new AOLRecordGroup<AOLRecord>("RunSequences", "SeqID");
        public AOLRecordGroup<AOLRecord> theResultSetsGroup = new AOLRecordGroup<AOLRecord>("ResultSets", "ResultSetID");

        /// <summary>
        /// Groups makes a new array on each read; a group left out of it is missed by both GetGroup
        /// and ClearCache.
        /// </summary>
        public IEnumerable<AOLRecordGroup> Groups => new AOLRecordGroup[] { theTagGroup, theSectionsGroup, theSetupGroup, theUnitsGroup,
            theDCRunsGroup, theBadDataSlicesGroup, theBadDataSliceTagsGroup, thePatternMatchsGroup, theModelGroup, theVarGroup,
            theRunSequencesGroup, theResultSetsGroup };

        /// <summary>
        /// Table names match ignoring case, and an unknown name yields null.
        /// </summary>
        public AOLRecordGroup GetGroup(string sTableName) =>
            Groups.FirstOrDefault(g => string.Equals(g.m_TableName, sTableName, StringComparison.OrdinalIgnoreCase));

        public string ClearCache()
        {
            foreach (AOLRecordGroup g in Groups) g.ClearCache();
            return "";
        }

        // the unit types and the built-in (not removable) units of the open project's configuration database
        public string LoadBuildInUnits()
        {
            string sRet = "";
            try
            {
                // The units are cleared before the file checks, so an early return with "" still
                // drops what was cached.
                theUnitsGroup.ClearCache();
                string sFile = Path.Combine(AppContentBase.ProjectTopDir, FileNames.ConfigDataFileName);
                if (AppContentBase.ProjectTopDir == "" || !File.Exists(sFile)) return "";
                // The using block disposes the connection even when a query throws; the exception
                // text then becomes the result.
                using (SqlConnection cn = new SqlConnection(SQLDBUtils.GetConnectionString(sFile)))
                {
                    DataTable rsUnits = null;
                    cn.Open();
                    // Each step runs only while the previous ones returned "", so the first error
                    // stops the chain and the units are filled only after both queries succeed.
                    sRet = SQLDBUtils.GetCliRS(cn, "SELECT * FROM UnitsTypes", out DataTable rsTypes);
                    if (sRet == "") sRet = SQLDBUtils.GetCliRS(cn, "SELECT * FROM Units WHERE Removable = 0", out rsUnits);
                    if (sRet == "") sRet = theUnitsGroup.m_UnitTypes.SetRecords(rsTypes);
                    if (sRet == "") sRet = theUnitsGroup.SetRecords(rsUnits);
                }
            }
            catch (Exception ex) { sRet = ex.Message + "\r\n" + ex.StackTrace; }
            if (sRet != "") sRet += "\r\nRoutine=ProjInfo.LoadBuildInUnits";
            return sRet;
        }
    }
}
