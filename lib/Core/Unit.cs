namespace AOLUtils
{
    // A row of table Units
    public class Unit : AOLRecord
    {
        public int UID, TypeID;
        public AOLField Name, Factor, Offset, Removable, UsedInAPlus;
    }
}
