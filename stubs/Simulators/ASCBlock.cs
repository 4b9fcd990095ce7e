// Stands in for ASCBlock of the Aspen Plus EO class library (ASCClassLib380): a block, its sub-blocks and the
// variables beneath it.
namespace ASCClassLib380
{
    public class ASCBlock : IASCBlock
    {
        public string Name { get; }
        public ASCBlockCollection Blocks { get; } = new ASCBlockCollection();
        public ASCVariableCollection Variables { get; } = new ASCVariableCollection();
    }
}
