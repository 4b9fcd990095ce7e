namespace AOLConfigDLL
{
    // Holder of the configuration-log handling that ConfigDLLAppContent imports with "using static"; the log file name
    // itself is ConfigDLLAppContent.m_fnConfigLog.
    public static class ModuleConfigLogHandling
    {
    }
}
