namespace AOLUtils
{
    // The executable hosting the configuration service; ended at shutdown.
    public interface IAOLExeAgent
    {
        void EndExe();
    }
}
