namespace AOLUtils
{
    // A row of table UnitsTypes: Name is the system (physical type) name, UnitsType the name shown
    public class UnitType : AOLRecord
    {
        public int ID;
        public AOLField Name, UnitsType;
        public string DisplayName => UnitsType.GetStringValue();
    }
}
