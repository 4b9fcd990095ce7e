// Stands in for ASCBlockCollection of the Aspen Plus EO class library (ASCClassLib380).
using System.Collections;
using System.Collections.Generic;

namespace ASCClassLib380
{
    public class ASCBlockCollection : IEnumerable
    {
        readonly List<ASCBlock> m_lst = new List<ASCBlock>();

        public int Count { get { return m_lst.Count; } }
        public IEnumerator GetEnumerator() { return m_lst.GetEnumerator(); }
    }
}
