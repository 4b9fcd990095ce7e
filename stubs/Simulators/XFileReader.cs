// Stands in for XFileReader of the Aspen Plus EO X-file reader library (RTERTOCOMLib). The real one is a COM class
// created by ProgID "Rtertocom.XFileReader.<version>" (Type.GetTypeFromProgID gives null off Windows). It reads an
// X file written in the ModelTextFile form (values in SI) one variable per ReadXFile call, and converts SI values
// to the named units (a table of common units; a unit it does not know is left in SI).
using System;
using System.Collections.Generic;
using AspenTech.CxSharp;

namespace RTERTOCOMLib
{
    public class XFileReader : IXFileReader
    {
        // Mask/value slots of the RTE record: 2 lower, 3 value, 4 upper, 7 spec, 8 step.
        static readonly int[] m_arrSlot = { 2, 3, 4, 7, 8 };
        readonly Dictionary<long, List<SimVariable>> m_dicOpen = new Dictionary<long, List<SimVariable>>();
        readonly Dictionary<long, int> m_dicPos = new Dictionary<long, int>();
        Dictionary<string, double[]> m_dicUnit;
        long m_NextIoc;

        public void getioc(ref long ic, ref long xfileio)
        {
            ic = ++m_NextIoc;
            m_dicPos[ic] = 0;
            xfileio = 0;
        }

        public void OpenReadXFile(long ic, string sFName, ref object arrChgdFlg, ref object arrMask, ref long nVarFrom, ref long nVarTo, ref long xfileio)
        {
            if (!m_dicPos.ContainsKey(ic)) { xfileio = 1; return; }
            try { m_dicOpen[ic] = ModelTextFile.Read(sFName); }
            catch (Exception) { xfileio = 2; return; }
            long[] arr = arrMask as long[];
            foreach (int i in m_arrSlot) if (arr != null && i < arr.Length) arr[i] = 1;
            m_dicPos[ic] = 0;
            nVarFrom = 1;
            nVarTo = m_dicOpen[ic].Count;
            xfileio = 0;
        }

        public void ReadXFile(long ic, ref object arrChgdFlg, ref object arrMask, ref long nVarsRead, ref string sName, ref object arrM, ref object arrD, ref long iEnd, ref long xfileio)
        {
            if (!m_dicOpen.TryGetValue(ic, out List<SimVariable> lst)) { xfileio = 1; return; }
            xfileio = 0;
            int iPos = m_dicPos[ic];
            if (iPos >= lst.Count) { iEnd = 1; return; }
            SimVariable v = lst[iPos];
            m_dicPos[ic] = iPos + 1;
            long[] arrLong = (long[])arrM;
            double[] arrDouble = (double[])arrD;
            arrLong[7] = v.Spec;
            arrDouble[2] = v.Lower;
            arrDouble[3] = v.NumericValue;
            arrDouble[4] = v.Upper;
            arrDouble[8] = v.Step;
            sName = v.Name;
            nVarsRead = iPos + 1;
            iEnd = 0;
        }

        public void close_xfile(long ic, ref long xfileio) { xfileio = m_dicOpen.Remove(ic) ? 0 : 1; }
        public void freioc(long ic) { m_dicOpen.Remove(ic); m_dicPos.Remove(ic); }
        public void ReleasePointers() { m_dicOpen.Clear(); m_dicPos.Clear(); m_dicUnit = null; }

        // user value = SI value * factor + offset
        public void uom_init()
        {
            m_dicUnit = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "K", new[] { 1.0, 0 } }, { "C", new[] { 1.0, -273.15 } }, { "F", new[] { 1.8, -459.67 } }, { "R", new[] { 1.8, 0 } },
                { "PA", new[] { 1.0, 0 } }, { "KPA", new[] { 1e-3, 0 } }, { "MPA", new[] { 1e-6, 0 } }, { "BAR", new[] { 1e-5, 0 } },
                { "ATM", new[] { 1 / 101325.0, 0 } }, { "PSI", new[] { 1 / 6894.757, 0 } }, { "PSIA", new[] { 1 / 6894.757, 0 } },
                { "KG/SEC", new[] { 1.0, 0 } }, { "KG/S", new[] { 1.0, 0 } }, { "KG/HR", new[] { 3600.0, 0 } }, { "KG/H", new[] { 3600.0, 0 } },
                { "TONNE/HR", new[] { 3.6, 0 } }, { "LB/HR", new[] { 7936.641, 0 } }, { "KMOL/SEC", new[] { 1.0, 0 } }, { "KMOL/HR", new[] { 3600.0, 0 } },
                { "W", new[] { 1.0, 0 } }, { "KW", new[] { 1e-3, 0 } }, { "MW", new[] { 1e-6, 0 } }, { "J/SEC", new[] { 1.0, 0 } },
                { "M", new[] { 1.0, 0 } }, { "MM", new[] { 1e3, 0 } }, { "FT", new[] { 1 / 0.3048, 0 } },
                { "CUM/SEC", new[] { 1.0, 0 } }, { "CUM/HR", new[] { 3600.0, 0 } }, { "KG/CUM", new[] { 1.0, 0 } },
            };
        }

        public double uom_si2uu(double dValue, ref long iVarCode, string sUnits)
        {
            if (m_dicUnit == null) throw new InvalidOperationException("uom_init has not been called.");
            if (!m_dicUnit.TryGetValue((sUnits ?? "").Trim(), out double[] arr)) return dValue;
            return dValue * arr[0] + arr[1];
        }
    }
}
