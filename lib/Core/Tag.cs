/*
 * Maps a Tags row to typed fields by matching each field name to a column.
 */
namespace AOLUtils
{
    // A row of table Tags
    public class Tag : AOLRecord
    {
        /// <summary>
        /// TID is converted to int through AOLField.GetIntValue.
        /// </summary>
        public int TID;
        /// <summary>
        /// UnitType_Renamed takes column UnitType, since SetFields drops the suffix. A field whose
        /// column is absent holds an AOLField made from DBNull.
        /// </summary>
        public AOLField TagName, TagType, Description, ValueDataType, DcsImsUnits, UnitType_Renamed, SourceUnits, OutPutToIMD,
            ManualInputValue, ManualInputValueString, Scale, LowerPlotScale, UpperPlotScale, CIMIODevice, CIMIOSource, CIMIOUnit,
            CIMIOFormat, ValidationOption, TestValue, TestValueString, TestValueStatus, DataSource, MeasDelay, LowLimit, UpperLimit,
            LowLimitClampFlag, UpperLimitClampFlag, SSTimeSpan, AveragePeriod, TrendOn, SSType, SSMethod, Tolerance, TrendTolerance,
            LightFilter, HeavyFilter, BadFlagFrozenValues, SSOutputTag, Section, AverageTag, IfNotGood, OverrideTag, OverrideValue,
            OverrideValueString, IncludeForDCRun, Formula;
    }
}
