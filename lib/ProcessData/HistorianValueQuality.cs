using System;

namespace AOLUtils
{
    // A value read from a plant historian: time, value, quality text and status code.
    public class HistorianValueQuality
    {
        public DateTime Time;
        public double Value;
        public string Quality = "";
        public int Status;
    }
}
