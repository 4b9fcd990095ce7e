// Stands in for a tag as a plant data source (CIM-IO device or ADSA historian) holds it; read from the plant data file (see PlantDataFile).
namespace PlantData
{
    public class PlantTag
    {
        public string Units = "";
        public string Description = "";
        public string Value = "";
        public string Quality = "";
    }
}
