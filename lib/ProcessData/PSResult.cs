using System;

namespace AOLUtils
{
    // A match of a pattern search: its span (points and times) and its similarities to the pattern (0..1).
    public class PSResult
    {
        public int StartIndex, EndIndex;
        public DateTime StartTime, EndTime;
        public float HorizontalScaleSimilarity, VerticalScaleSimilarity, QualitativeSimilarity, QuantitativeSimilarity, OverallSimilarity;
    }
}
