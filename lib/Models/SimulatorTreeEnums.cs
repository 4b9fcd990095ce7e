namespace SimulatorUtils
{
    // Attributes of a node of a simulator's variable tree (VarList.NodeType, BoundType, Spec of folder nodes).
    public enum VarTreePrefix { FOLDERNODEPREFIX = 1 }
    public enum APValidationMethod { NOVALIDATION = -1 }
    public enum APNodeEditabilityOption { NONEEDITABLE = -1 }
}
