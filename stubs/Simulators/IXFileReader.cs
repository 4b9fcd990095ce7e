// Stands in for the IXFileReader interface of the Aspen Plus EO X-file reader library (RTERTOCOMLib).
namespace RTERTOCOMLib
{
    public interface IXFileReader
    {
        void uom_init();
        double uom_si2uu(double dValue, ref long iVarCode, string sUnits);
        void ReleasePointers();
    }
}
