// Stands in for APEngConnect of the Aspen Plus engine connection library (APConnect). The real one is a COM class
// created by ProgID "APConnect.APEngConnect.<version>" (Type.GetTypeFromProgID gives null off Windows). This one loads
// the problem file (.appdf) in the ModelTextFile form; it runs in-process, so ProcessHandle is 0 (no engine process).
// The licence attribute the caller reads for the simulator must be given before loading: without it loading fails.
using System.Collections.Generic;
using System.IO;
using AspenTech.CxSharp;

namespace APConnect
{
    public class APEngConnect
    {
        string m_sWorkDir = "", m_sLicenceAttribute = "";
        List<SimVariable> m_lstVariable;
        ASCClassLib380.ASCSimulation m_Simulation;

        public int ProcessHandle { get { return 0; } }
        public void SetClientWorkingDirectory(string sDir) { m_sWorkDir = sDir; }
        public void SetCommandAttribute(string sAttribute) { m_sLicenceAttribute = sAttribute ?? ""; }

        // 0 = loaded.
        public int InitFromPDFFile(ref string sPdfFile, APConnType eConnType)
        {
            if (m_sLicenceAttribute.Trim() == "") return 1;
            string sPath = Path.Combine(m_sWorkDir, sPdfFile);
            if (!File.Exists(sPath)) return 2;
            m_lstVariable = ModelTextFile.Read(sPath);
            m_Simulation = null;
            return 0;
        }

        // The EO variables are those of the loaded problem; values are kept as loaded.
        public void SynchronizeEO() { m_Simulation = new ASCClassLib380.ASCSimulation(Loaded()); }
        public object GetEngineSimulation() { return m_Simulation ?? (m_Simulation = new ASCClassLib380.ASCSimulation(Loaded())); }
        public object GetAPServer() { return new APSERVERDLLLib.APServerRte((ASCClassLib380.ASCSimulation)GetEngineSimulation()); }

        List<SimVariable> Loaded()
        {
            if (m_lstVariable == null) throw new InvalidDataException("No problem file is loaded.");
            return m_lstVariable;
        }
    }
}
