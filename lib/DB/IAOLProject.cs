namespace AOLUtils
{
    // The service's open project as the configuration service sees it.
    public interface IAOLProject
    {
        bool SSDLoaded { get; }
        void ClearCfgObject();
    }
}
