// Stands in for ASCVariable of the Aspen Plus EO class library (ASCClassLib380): one EO variable. Its Name is
// "<block>.<variable>" relative to the block that holds it directly.
using AspenTech.CxSharp;

namespace ASCClassLib380
{
    public class ASCVariable
    {
        public readonly SimVariable Source;

        public string Name { get { return Source.Block == "" ? Source.Name : Source.Block.Substring(Source.Block.LastIndexOf('.') + 1) + "." + Source.ShortName; } }
        public object Value { get { return Source.NumericValue; } }
        public string UOM { get { return Source.UOM; } }
        public string PhysicalType { get { return Source.PhysicalType; } }
        public int Spec { get { return Source.Spec; } }
        public int BoundType { get { return Source.BoundType; } }
        public double UpperBound { get { return Source.Upper; } }
        public double LowerBound { get { return Source.Lower; } }
        public double Step { get { return Source.Step; } }
    }
}
