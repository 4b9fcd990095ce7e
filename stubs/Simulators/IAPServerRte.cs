// Stands in for the IAPServerRte interface of the Aspen Plus server library (APSERVERDLLLib).
namespace APSERVERDLLLib
{
    public interface IAPServerRte
    {
        void ExecuteCommand(string sCommand);
    }
}
