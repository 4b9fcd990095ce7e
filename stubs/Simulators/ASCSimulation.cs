// Stands in for ASCSimulation of the Aspen Plus EO class library (ASCClassLib380): the EO view of a loaded problem,
// built from the variables the engine stand-in read from the problem file (AspenTech.CxSharp.ModelTextFile form).
using System;
using System.Collections.Generic;
using AspenTech.CxSharp;

namespace ASCClassLib380
{
    public class ASCSimulation : IASCSimulation2
    {
        public ASCBlock Flowsheet { get; }

        public ASCSimulation(List<SimVariable> lstVariable)
        {
            Flowsheet = new ASCBlock("Flowsheet");
            foreach (SimVariable v in lstVariable)
            {
                ASCBlock xBlock = Flowsheet;
                Flowsheet.Variables.Add(v);
                if (v.Block == "") continue;
                foreach (string sPart in v.Block.Split('.'))
                {
                    ASCBlock xChild = xBlock.Blocks.Find(sPart);
                    if (xChild == null) xBlock.Blocks.Add(xChild = new ASCBlock(sPart));
                    xBlock = xChild;
                    if (xBlock != Flowsheet) xBlock.Variables.Add(v);
                }
            }
        }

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
