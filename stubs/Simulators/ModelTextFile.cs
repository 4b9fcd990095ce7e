// Stands in for the simulators' own model-file formats (HYSYS/Aspen Plus/ACM/EDR/gPROMS cases, .bkp/.apw, .inp,
// .appdf, .x files): the one plain text form that every simulator stand-in here reads (and exports).
//
// Model text form (UTF-8), one line per variable, fields separated by ';' (only the name is required):
//   Block.SubBlock.Variable;value;UOM;physical type;spec;lower;upper;step;bound type
//   - name: a '.'-separated path; every part but the last is a block (nested), the last is the variable;
//     a name without '.' is a variable of the flowsheet itself.
//   - value: a number, or text for settings. spec: integer or CALC/CONST/MEAS/PARAM/OPTIM/RECON (0/1/3/4/5/6).
//   - lower/upper/step/bound type: numbers (defaults -1e30/1e30/3.6e38/0). Empty lines and '#' lines are skipped.
// Settings are ordinary lines: Solver.RunMode;Dynamic (default Steady State), Solver.RefSYSReactorForCalibration;1,
// Data.Setup.Global.Input.PARADIGM;EO (or SM, Aspen Plus). HYSYS: the top blocks are the case's EO subflowsheets.
// A variable named AIBlockCfgXML marks its block as an AI block (value: the xml). Blocks named Calculator*,
// PerformanceTable*, Component* hold what the model's include flags can leave out. X files hold values in SI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AspenTech.CxSharp
{
    public class SimVariable
    {
        public string Name = "", Value = "", UOM = "", PhysicalType = "";
        public int Spec, BoundType;
        public double Lower = -1e30, Upper = 1e30, Step = 3.6e38;

        public string Block { get { int i = Name.LastIndexOf('.'); return i < 0 ? "" : Name.Substring(0, i); } }
        public string ShortName { get { return Name.Substring(Name.LastIndexOf('.') + 1); } }
        public double NumericValue { get { double d; return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0; } }
    }

    public static class ModelTextFile
    {
        static readonly string[] m_Specs = { "CALC", "CONST", "", "MEAS", "PARAM", "OPTIM", "RECON" };

        public static List<SimVariable> Read(string sPath)
        {
            if (!File.Exists(sPath))
                throw new FileNotFoundException("Model file not found: " + sPath, sPath);
            List<SimVariable> lst = new List<SimVariable>();
            int iLine = 0;
            foreach (string sRaw in File.ReadAllLines(sPath))
            {
                iLine++;
                string s = sRaw.Trim();
                if (s.Length == 0 || s.StartsWith("#")) continue;
                string[] f = s.Split(';');
                if (f[0].Trim().Length == 0 || f[0].EndsWith(".") || f[0].StartsWith("."))
                    throw new InvalidDataException(sPath + " line " + iLine + ": bad variable name '" + f[0] + "'");
                SimVariable v = new SimVariable { Name = f[0].Trim() };
                try
                {
                    v.Value = F(f, 1);
                    v.UOM = F(f, 2);
                    v.PhysicalType = F(f, 3);
                    string sSpec = F(f, 4);
                    if (sSpec != "") v.Spec = int.TryParse(sSpec, out int iSpec) ? iSpec : Array.IndexOf(m_Specs, sSpec.ToUpperInvariant());
                    if (v.Spec < 0) throw new FormatException("unknown spec '" + sSpec + "'");
                    if (F(f, 5) != "") v.Lower = D(F(f, 5));
                    if (F(f, 6) != "") v.Upper = D(F(f, 6));
                    if (F(f, 7) != "") v.Step = D(F(f, 7));
                    if (F(f, 8) != "") v.BoundType = int.Parse(F(f, 8), CultureInfo.InvariantCulture);
                }
                catch (FormatException ex)
                {
                    throw new InvalidDataException(sPath + " line " + iLine + ": " + ex.Message);
                }
                lst.Add(v);
            }
            return lst;
        }

        public static void Write(string sPath, List<SimVariable> lst)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SimVariable v in lst)
                sb.Append(string.Join(";", v.Name, v.Value, v.UOM, v.PhysicalType, v.Spec.ToString(CultureInfo.InvariantCulture),
                    v.Lower.ToString("R", CultureInfo.InvariantCulture), v.Upper.ToString("R", CultureInfo.InvariantCulture),
                    v.Step.ToString("R", CultureInfo.InvariantCulture), v.BoundType.ToString(CultureInfo.InvariantCulture))).Append("\r\n");
            File.WriteAllText(sPath, sb.ToString());
        }

        static string F(string[] f, int i) { return i < f.Length ? f[i].Trim() : ""; }
        static double D(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }
}
