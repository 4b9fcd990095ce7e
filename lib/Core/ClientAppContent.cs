namespace AOLUtils
{
    // The application content of a configuration client: its project password and its view of the project info.
    public class ClientAppContent : AppContentBase
    {
        public string Pw = "";
        public static ProjInfo TheProjInfo => m_TheStaticProjInfo;

        // a new content starts with no password and no cached project info
        public void Initialize()
        {
            Pw = "";
            m_TheStaticProjInfo.ClearCache();
        }
    }
}
