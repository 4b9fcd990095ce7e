// Stands in for the Aspen Plus run-time server object of APSERVERDLLLib. It runs script commands of the form
// "variable path = value" on the loaded EO problem; a line starting with '#', ';' or '!' is a comment.
using System.IO;
using AspenTech.CxSharp;

namespace APSERVERDLLLib
{
    public class APServerRte : IAPServerRte
    {
        readonly ASCClassLib380.ASCSimulation m_Simulation;
        public APServerRte(ASCClassLib380.ASCSimulation xSimulation) { m_Simulation = xSimulation; }

        public void ExecuteCommand(string sCommand)
        {
            string s = (sCommand ?? "").Trim();
            if (s == "" || "#;!".IndexOf(s[0]) >= 0) return;
            int i = s.IndexOf('=');
            if (i <= 0) throw new InvalidDataException("Unrecognized script command: " + s);
            SimVariable v = m_Simulation.Find(s.Substring(0, i).Trim());
            if (v == null) throw new InvalidDataException("Unknown variable in script command: " + s);
            v.Value = s.Substring(i + 1).Trim();
        }
    }
}
