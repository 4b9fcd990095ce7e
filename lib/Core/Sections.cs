namespace AOLUtils
{
    // A row of table Sections
    public class Sections : AOLRecord
    {
        public int ID;
        public AOLField Name, Description, SwitchTag, RampSSD, SSMaxBadTags;
    }
}
