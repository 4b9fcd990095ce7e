// Stands in for APEngConnect of the Aspen Plus engine connection library (APConnect). The real one is a COM class
// created by ProgID "APConnect.APEngConnect.<version>" (Type.GetTypeFromProgID gives null off Windows); it runs in-process
// here, so ProcessHandle is 0 (no engine process). Loading a problem file needs the engine's licence, which this stand-in
// cannot check: it always refuses (InitFromPDFFile gives 1) whatever licence attribute it is given, so nothing is ever
// loaded and the caller ends with its own "failed to load" message.
using System.IO;

namespace APConnect
{
    public class APEngConnect
    {
        public int ProcessHandle { get { return 0; } }
        public void SetClientWorkingDirectory(string sDir) { }
        public void SetCommandAttribute(string sAttribute) { }

        // 0 = loaded; 1 = the licence is refused.
        public int InitFromPDFFile(ref string sPdfFile, APConnType eConnType) { return 1; }

        public void SynchronizeEO() { throw NotLoaded(); }
        public object GetEngineSimulation() { throw NotLoaded(); }
        public object GetAPServer() { throw NotLoaded(); }

        static InvalidDataException NotLoaded() { return new InvalidDataException("No problem file is loaded."); }
    }
}
