namespace AOLUtils
{
    // A row of table BadDataSlices: a time slice whose data are bad
    public class BadDataSlice : AOLRecord
    {
        public AOLField StartTime, EndTime;
    }
}
