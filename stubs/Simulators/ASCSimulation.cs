// Stands in for ASCSimulation of the Aspen Plus EO class library (ASCClassLib380): the EO view of a loaded problem.
using System;
using AspenTech.CxSharp;

namespace ASCClassLib380
{
    public class ASCSimulation : IASCSimulation2
    {
        public ASCBlock Flowsheet { get; }

        // The variable with this full name (path) or null.
        public SimVariable Find(string sPath)
        {
            for (int i = 1; i <= Flowsheet.Variables.Count; i++)
            {
                SimVariable v = ((ASCVariable)Flowsheet.Variables[i]).Source;
                if (string.Equals(v.Name, sPath, StringComparison.OrdinalIgnoreCase)) return v;
            }
            return null;
        }
    }
}
