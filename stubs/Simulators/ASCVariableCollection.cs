// Stands in for ASCVariableCollection of the Aspen Plus EO class library (ASCClassLib380): 1-based like the COM one.
using System;
using System.Collections.Generic;

namespace ASCClassLib380
{
    public class ASCVariableCollection
    {
        readonly List<ASCVariable> m_lst = new List<ASCVariable>();

        public int Count { get { return m_lst.Count; } }
        public object this[int i] { get { return m_lst[i - 1]; } }

        // Attributes arrNames[k] of variables iFirst..iFirst+iCount-1, as result[i, k+1] with i from 1.
        public object GetAttributes(string[] arrNames, int iFirst, int iCount)
        {
            object[,] arr = new object[iCount + 1, arrNames.Length + 1];
            for (int i = 1; i <= iCount; i++)
            {
                ASCVariable x = m_lst[iFirst + i - 2];
                for (int k = 0; k < arrNames.Length; k++)
                {
                    switch ((arrNames[k] ?? "").ToUpperInvariant())
                    {
                        case "": break;
                        case "NAME": arr[i, k + 1] = x.Name; break;
                        case "VALUE%S": arr[i, k + 1] = x.Source.Value; break;
                        case "SPEC": arr[i, k + 1] = x.Spec; break;
                        case "UPPER": arr[i, k + 1] = x.UpperBound; break;
                        case "LOWER": arr[i, k + 1] = x.LowerBound; break;
                        case "STEP": arr[i, k + 1] = x.Step; break;
                        case "UOM": arr[i, k + 1] = x.UOM; break;
                        case "BOUND": arr[i, k + 1] = x.BoundType; break;
                        case "PHYSICAL_TYPE": arr[i, k + 1] = x.PhysicalType; break;
                        default: throw new ArgumentException("Unknown variable attribute " + arrNames[k]);
                    }
                }
            }
            return arr;
        }
    }
}
