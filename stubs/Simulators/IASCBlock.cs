// Stands in for the IASCBlock interface of the Aspen Plus EO class library (ASCClassLib380).
namespace ASCClassLib380
{
    public interface IASCBlock
    {
        ASCBlockCollection Blocks { get; }
        ASCVariableCollection Variables { get; }
    }
}
