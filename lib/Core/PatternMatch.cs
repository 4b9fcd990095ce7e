namespace AOLUtils
{
    // A row of table PatternMatchs: a match of pattern PatternID found in the data of tag TID
    public class PatternMatch : AOLRecord
    {
        public int TID;
        public AOLField StartTime, EndTime;
    }
}
