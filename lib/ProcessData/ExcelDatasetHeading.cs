using System;

namespace AOLUtils
{
    // Heading of an Excel dataset: name, time range, average period (hours), notes and import flags.
    public class ExcelDatasetHeading
    {
        public string DatasetName = "", Note1 = "", Note2 = "", Note3 = "";
        public DateTime StartDateTime, EndDateTime;
        public double AveragePeriod;
        public bool IsImport, HasData;
    }
}
