namespace AOLUtils
{
    // Variables.VariableType of a controller variable.
    public enum MVType { MV = 1, CV = 2 }

    // Solve type of a model's variable list; the performance (EO) list is the one with X files.
    public enum SolveTypeEnum { eTypePerformance = 2 }

    public enum ModelStatusEnum { MST_ONLINE = 1 }

    // VarList.NodeType: variables are leaves (0), blocks and folders are branches.
    public enum AOLNodeTypeEnum { NT_NODE = 0, NT_BRANCH = 1 }
}
