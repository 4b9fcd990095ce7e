namespace AOLUtils
{
    // Brought in by `using static AOLUtils.Debug`; the files use none of its members.
    public static class Debug
    {
    }
}
