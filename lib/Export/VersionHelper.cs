namespace AOLUtils
{
    // The product's own version constants (aspenONE V12 family: internal version 38.0, file version 38.0.0.1).
    public static class VersionHelper
    {
        public const string InternalVersion = "38.0";
        public const float InternalVersionInFloat = 38.0f;
        public const int BuildNumberInt = 1;
        public const string DefaultSimulatorInternalVersion = "38.0";
        public const string DefaultSimulatorExternalVersion = "V12.0";
    }
}
