/*
 * Numbers the database report kinds from 1 to 11.
 */
namespace AOLUtils
{
    // Database report types (GenDBRpt).
    public static class ModuleDB
    {
        /// <summary>
        /// Declared as short so a member casts directly to the Int16 report type that GenDBRpt
        /// takes.
        /// </summary>
        public enum DBRptType : short
        {
            DB_print_all_tag_names_fbk_atlas = 1,
            DB_print_quick_tag_param_fbk = 2,
            DB_print_gvar_bounds_fbk = 3,
            DB_sig_tag_io_validation_fb = 4,
            DB_SIG_Section_Tag_Validation = 5,
            DB_XPair_Alt = 6,
            DB_QuickTagList_Type7Rpt = 7,
            DB_Avg_ToType8Rpt = 8,
            DB_TTParamLink = 9,
            DB_List_AvgOutputTag_to_SSTag_Type10Rpt = 10,
            DB_TTLink_VTLink_MTLink = 11
        }
    }
}
