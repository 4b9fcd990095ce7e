namespace AOLUtils
{
    // A tag's definition line of a plant-data import: name;description;units;type;data source;low limit;upper limit.
    public class TagForPlantDataImport
    {
        public string TagName = "", Description = "", DcsImsUnits = "", TagType = "", DataSource = "", LowLimit = "", UpperLimit = "";
    }
}
