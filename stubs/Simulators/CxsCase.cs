// Stands in for a simulation case opened through the AspenTech Cxs automation layer (HYSYS, Aspen Plus, ACM, EDR,
// gPROMS cases). Not a simulator: it holds the variables read from the case file (ModelTextFile form); solving
// keeps the values as they are.
using System;
using System.Collections.Generic;
using AspenTech.CxSharp;

namespace AspenTech.AspenCxs
{
    public class CxsCase
    {
        public class CxsSolver
        {
            readonly CxsCase m_Case;
            public CxsSolver(CxsCase xCase) { m_Case = xCase; }
            public string RunMode { get { SimVariable v = m_Case.Find("Solver.RunMode"); return v == null || v.Value == "" ? "Steady State" : v.Value; } }
        }

        public readonly string FullName;
        readonly List<SimVariable> m_lstVariable;
        bool m_bClosed;

        public CxsCase(string sCaseFullName)
        {
            FullName = sCaseFullName;
            m_lstVariable = ModelTextFile.Read(sCaseFullName);
        }

        public List<SimVariable> Variables { get { Check(); return m_lstVariable; } }
        public CxsSolver Solver { get { Check(); return new CxsSolver(this); } }

        public SimVariable Find(string sPath)
        {
            Check();
            return m_lstVariable.Find(v => string.Equals(v.Name, sPath, StringComparison.OrdinalIgnoreCase));
        }

        // Values are kept: the stand-in has no equations to solve.
        public void Solve(string sParadigm) { Check(); }
        public void SynchronizeEO() { Check(); }
        public void Export(string sFilePathName) { Check(); ModelTextFile.Write(sFilePathName, m_lstVariable); }

        public void CloseCase() { m_bClosed = true; }
        public void KillCase() { m_bClosed = true; }

        void Check()
        {
            if (m_bClosed) throw new ObjectDisposedException(FullName, "The case is closed.");
        }
    }
}
