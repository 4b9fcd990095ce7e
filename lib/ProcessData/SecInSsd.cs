namespace AOLUtils
{
    // A section of the steady-state detection: its switch tag and how many bad SSD tags it tolerates.
    public class SecInSsd
    {
        public int ID, SwitchTag, RampSSD, SSMaxBadTags;
        public string Name = "", Description = "";
    }
}
