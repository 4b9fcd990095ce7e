namespace AOLUtils
{
    // Model types; members sharing a value are the names older and newer code use for the same simulator.
    // The numbers follow the first-commit code that switches on them: Aspen Plus 1 (also 2, 9: the cases that look at
    // ApRunType in OffToOn; "<= 2" with the EO solve type), the custom modeler 4 (AUOffToOn), HYSYS EO subflowsheet cases 5
    // and 10; the other simulators of the Cxs path in 3, 6, 7, 8.
    public enum ModelTypeEnum : short
    {
        MT_CUSTOM = 0,
        eAspenPlus = 1, MT_ASPENPLUS = eAspenPlus,
        HYSYSDynamicModel = 3, eFlowDynamic = HYSYSDynamicModel,
        EOSteadyState = 4,
        HEONormalModel = 5, HEOSimRTO = HEONormalModel,
        Hysys = 6, MT_HYSYS = Hysys, HYSYSNormalModel = Hysys, eFlow = Hysys,
        HysysHeatExchanger = 7,
        eFlowSheetType = 8,
        HEODynamicModel = 10, HEODynamic = HEODynamicModel,
        Gproms = 11, GprOMSBasic = 12, GprOMSFIBC = 13,
        HPOBASIC = 14, HPOFIBC = 15,
        ROMeo = 16, Extrusion = 17,
        MT_CUSTOMHYSYS = 18, MT_CUDLL1 = 19, MT_CUDLL2 = 20, MT_DOTNET = 21, MT_NONDOTNET = 22, MT_EMSO = 23,
        MT_FOUNDATION1 = 24, MT_FOUNDATION2 = 25,
        ASCNormalModel = 26, NGLNormalModel = 27, OPCModel = 28, OTSModel = 29, PIPESIMModel = 30, SimCentModel = 31,
        SimMFile = 32, SimMLFile = 33, VisualBasicModel = 34, MtrxModel = 35, EricssonFDNModel = 36,
        CCC = 37, Cxs_IBSurrogateUnit = 38, EDR_Flowsheet = 39, RTEOnly = 40, RTEOnlyWithBiasUpdate = 41,
        eHybrid = 42, MPC = 43, MPCModel = MPC
    }

    // Which data points a data-conditioning step uses.
    public enum DataToIncludeEnum { All = 0, PerHour = 1, PerDay = 2, YYALLDATA = 3, YYSETPOINTSONLY = 4 }

    // ObjectType column of the VarList table.
    public enum AOLObjectTypeEnum { OT_ALL = -1, OT_SCALARVARIABLE = 1, OT_ARRAYVARIABLE = 2, OT_TABLE = 3 }

    public enum VarListType { RTEControl = 4 }

    // ApRunType column of the Models table.
    public enum APlusRunType : short { Simulator = 1, RT_SIMULATOR = Simulator, OnLine = 2, RT_AUTOMATION = OnLine, Matrix = 3 }

    public enum AOLAppTypeEnum { AOLConfigApp = 0, XmlSheetApp = 1, APLUS = 2 }

    // Spec column of the VarList table; AOL_SPEC_ALL selects every spec.
    public enum AOLSpecEnum { AOL_SPEC_ALL = -1 }

    // SnapshotType column of the Snapshots table: pre-run snapshots are type 1 (GetPreRunSnapshotID, CleanupSnapshots).
    public enum SnapshotTypeEnum { PreRun = 1, PostRun = 2 }

    public enum UOMPurposeEnum { Unit = 0 }

    public enum UOMSystemTypeEnum { EngineeringBase = 0 }

    // Tags.ValueDataType of a tag value: 2 a number (4 a string, eAOLValueType.eTypeString)
    public enum TagDataType { Float = 2 }

    public enum MessageLevelEnum : short { mlTerse = 0 }
}
