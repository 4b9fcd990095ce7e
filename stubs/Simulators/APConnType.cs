// Stands in for the APConnType enum of the Aspen Plus engine connection library (APConnect).
namespace APConnect
{
    public enum APConnType { APCONNTYPE_POINTERS = 1 }
}
