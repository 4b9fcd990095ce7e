using System.Globalization;

namespace AOLUtils
{
    public static class AOLConstants
    {
        // Columns and table of a model's variable-list database.
        public const string TN_VARLIST = "VarList";
        public const string CN_ID = "ID";
        public const string CN_ParentID = "ParentID";
        public const string CN_NodeText = "NodeText";
        public const string CN_NodeType = "NodeType";
        public const string CN_ObjectType = "ObjectType";
        public const string CN_LongName = "LongName";
        public const string CN_Description = "Description";
        public const string CN_Spec = "Spec";
        public const string CN_Units = "Units";
        public const string CN_UnitsType = "UnitsType";
        public const string CN_UnitRow = "UnitRow";
        public const string CN_UnitCol = "UnitCol";
        public const string CN_XID = "XID";

        public const string kSchemaIni = "Schema.ini";
        public const string kVariableINFO = "VariableINFO.txt";
        public const string xFileExtension = ".x";
        /// <summary>
        /// Begins with a backslash, so append it to a folder by plain concatenation; Path.Combine
        /// treats a part that starts with a separator as rooted and returns it without the folder.
        /// </summary>
        public const string PathToAPlusPARADIGM = @"\Data\Setup\Global\Input\PARADIGM";

        public const string StringSemicolon = ";";
        public const string StringTab = "\t";
        public const string StringVerticalBar = "|";
        /// <summary>
        /// Splitting on this one-element string array treats CRLF as one break, so each line comes
        /// back once. Splitting on CharArrayNewLine instead gives an empty entry between every '\r'
        /// and '\n' unless empty entries are removed.
        /// </summary>
        public static readonly string[] StringArrayNewLine = { "\r\n" };
        public static readonly char[] CharArrayNewLine = { '\r', '\n' };
        public static readonly char[] CharArraySemicolon = { ';' };
        public static readonly char[] CharArrayVerticalBar = { '|' };
        public static readonly char[] CharTabArray = { '\t' };
        public static readonly char[] Char182Array = { (char)182 };

        // Stand-ins for characters that can't be kept as they are in a delimited field or a file name.
        public const string SemicolonReplacement = "%3B";
        public const string DoubleQuoteReplacement = "%22";
        public const string NewLineReplacement = "%0D%0A";
        public const string ColonReplacement = "%3A";

        public static readonly CultureInfo Culture_enUS = new CultureInfo("en-US");

        // Fields that hold a TID (1-based): in Variables, Tags and Models.
        public static string[] garrVTLinkFldName;
        public static string[] garrTTLinkFldName;
        public static string[] garrMTLinkFldName;

        public static void InitTTVTMTLinkFldName()
        {
            // Each array starts with an empty name so that a field's position is its 1-based
            // number: garrVTLinkFldName[1] is SourceTag, garrTTLinkFldName[1] InitTag and
            // garrMTLinkFldName[1] TagToResetAfterSuccRun.
            garrVTLinkFldName = new[] { "", "SourceTag", "AltSourceTag", "TargetTag", "RTOResultsValue", "RTOResultsMove", "FullCaseOutTag",
                "WeightTag", "BoundsLower1Tag", "BoundsLower1Flag", "BoundsLower2Tag", "BoundsLower2Flag", "BoundsUpper1Tag", "BoundsUpper1Flag",
                "BoundsUpper2Tag", "BoundsUpper2Flag", "CtrlDV1", "CtrlDV1Flag", "CtrlDV2", "CtrlDV2Flag", "CtrlDV3", "CtrlDV3Flag", "OptDV", "OptDVFlag",
                "SetPoint", "OverrideFlag", "OverrideValue", "ParamFlag", "ParamValue", "ImplementFlag", "ImplementTarget", "ImplementMove" };
            garrTTLinkFldName = new[] { "", "InitTag", "SSOutputTag", "AverageTag", "OverrideTag" };
            garrMTLinkFldName = new[] { "", "TagToResetAfterSuccRun", "ModelRunStatus", "DateOfLastSuccessfulRun",
                "TimeOfLastSuccessfulRun", "NumConsecutiveSuccRuns", "PreRunCondition", "WatchDog" };
        }
    }
}
