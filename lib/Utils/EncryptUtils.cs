namespace AOLUtils
{
    /// <summary>
    /// Only a no-op initializer lives here, so calling it changes nothing.
    /// </summary>
    public static class EncryptUtils
    {
        // Formula protection needs no key here: nothing reads one.
        public static void FormulaProtectionInit() { }
    }
}
