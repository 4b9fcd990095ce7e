// Stands in for ASCBlockCollection of the Aspen Plus EO class library (ASCClassLib380).
using System;
using System.Collections;
using System.Collections.Generic;

namespace ASCClassLib380
{
    public class ASCBlockCollection : IEnumerable
    {
        readonly List<ASCBlock> m_lst = new List<ASCBlock>();

        public int Count { get { return m_lst.Count; } }
        public IEnumerator GetEnumerator() { return m_lst.GetEnumerator(); }
        public void Add(ASCBlock xBlock) { m_lst.Add(xBlock); }
        public ASCBlock Find(string sName) { return m_lst.Find(b => string.Equals(b.Name, sName, StringComparison.OrdinalIgnoreCase)); }
    }
}
