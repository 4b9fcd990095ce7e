namespace AOLUtils
{
    // The client's message box handed to ExecuteRunSequences.
    public interface IAOLMessageBox
    {
    }
}
