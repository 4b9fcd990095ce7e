// Stands in for the IASCSimulation2 interface of the Aspen Plus EO class library (ASCClassLib380).
namespace ASCClassLib380
{
    public interface IASCSimulation2
    {
        ASCBlock Flowsheet { get; }
    }
}
