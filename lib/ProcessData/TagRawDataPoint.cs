using System;

namespace AOLUtils
{
    // One record of a raw-data file RawData\TagValues\<tag>.txt: "TimeStamp\tOnPlot\tQuality\tValue".
    public class TagRawDataPoint
    {
        public DateTime TimeStamp;
        public bool OnPlot;
        public string Qual = "B";
        public double TheValue;
        public string ValueString = "";
    }
}
