namespace AOLUtils
{
    // A row of table BadDataSliceTags: tag TID is bad during slice SliceID (BadDataSlices.AutoID)
    public class BadDataSliceTag : AOLRecord
    {
        public int SliceID, TID;
    }
}
