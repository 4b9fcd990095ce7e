namespace AOLUtils
{
    // Progress messages from a long task back to the client; the client sets StopTask to cancel.
    public interface ICallBackAgent
    {
        bool StopTask { get; }
        void SendMessage(string sMessage);
        void SendMessageBack(string sMessage);
    }
}
