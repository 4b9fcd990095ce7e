using System.IO;
using System.Security.Cryptography;

namespace AOLUtils
{
    public static class EncryptUtils
    {
        public static byte[] m_FormulaProtectionKey;

        // Loads the key that protects formulas, making it (random, 256 bits) in the system work folder on first use.
        public static void FormulaProtectionInit()
        {
            string sFile = Path.Combine(AppContentBase.AOLSysWorkDir, "FormulaProtection.key");
            if (!File.Exists(sFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                File.WriteAllBytes(sFile, RandomNumberGenerator.GetBytes(32));
            }
            m_FormulaProtectionKey = File.ReadAllBytes(sFile);
        }
    }
}
