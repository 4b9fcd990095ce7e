namespace AOLUtils
{
    // ConditionedDataSetList.txt of a data-conditioning run: one line of 9 fields per conditioned dataset.
    public static class ConditionedDataSet
    {
        public static string ConditionedDataSetHeading()
        {
            return "DatasetName;TimeStamp;AtSteadyState;GoodQualityToRun;LastSSAndGoodPerHour;LastSSAndGoodPerDay;OutlierDetection;SmartSampling;Explanation";
        }
    }
}
