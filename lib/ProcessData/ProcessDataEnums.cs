namespace AOLUtils
{
    // Classification of a data point by outlier detection (density based: core / border / outlier).
    public enum DataPointTypeEnum { Unclassified = 0, Core = 1, Border = 2, Outlier = 3 }

    // What a normalization of conditioned datasets is for.
    public enum NormalizationPurposeEnum { ODetection = 0, OneDCRunSS = 1, ROBUST_ABNORMAL_DATA_POINT_DETECTION = 2 }

    // How an OLE-automation date is rounded to a whole second (start of a range: down, end of a range: up).
    public enum DoubleToDateTimeOptionEnum { Start = 0, End = 1 }

    // Tags.TagType values seen by the data conditioning (same numbering as TagTypeEnum).
    public enum eAOLTagType : short { eFormulaTag = (short)TagTypeEnum.Formula }

    // Tags.TagType values of the signal, average output and steady-state output tags (after eTagType 1..7 and TagTypeEnum 8, 9).
    public enum eAOLTagTypes : short { gcllTAGS_SIGNAL = 10, gcllTAGS_AVGPV = 11, gcllTAGS_SSPV = 12 }

    // Indexes into the client's time-stamp array of the tags views.
    public enum eAOLTimestampField
    {
        tsTag_Added = 0, tsTag_Deleted = 1, tsTags_TagName = 2, tsTags_Description = 3, tsTags_LowLimit = 4,
        tsTags_UpperLimit = 5, tsTags_AveragePeriod = 6, tsTags_SSTimeSpan = 7, tsTags_TagType = 8
    }

    // Tags.ValueDataType: 2 = number, 4 = string (as the CIM-IO reads ask for them).
    public enum eAOLValueType : short { eTypeString = 4 }

    // Plant tag kinds (Tags.TagType 1..7; Analog = 1 as UpdateDBForImportOfAverageDatasets has it), filtered by the TagTypes bit mask.
    public enum eTagType : short { Analog = 1, Digital = 2, PIDOutSP = 3, DigiOut = 4, MultiStateOut = 5, AnalogOut = 6, Other = 7 }
}
