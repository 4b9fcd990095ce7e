using System;

namespace AOLUtils
{
    // Tag value qualities: "G" good = 0, "B" bad = 1, "S" suspect = 2 (a quality word counts by its first letter).
    public static class QualUtils
    {
        public const short QualGood = 0, QualBad = 1, QualSuspect = 2;

        public static short QualC2Int(string sQual)
        {
            string s = (sQual ?? "").Trim().ToUpperInvariant();
            if (s.StartsWith("G")) return QualGood;
            if (s.StartsWith("S") || s.StartsWith("Q")) return QualSuspect;
            return QualBad;
        }

        public static string QualInt2C(short iQual)
        {
            return iQual == QualGood ? "G" : iQual == QualSuspect ? "S" : "B";
        }

        // good, or suspect while the setup treats suspect values as good
        public static bool IsUsable(short iQual)
        {
            return iQual == QualGood || (iQual == QualSuspect && AppContentBase.m_TreatSuspectedAsGood != 0);
        }
    }
}
