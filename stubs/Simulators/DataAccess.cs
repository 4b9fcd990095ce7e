// Stands in for AspenTech.DataAccess (the AspenTech physical-dimension library): the dimension ids of unit types.
// Dimensionless is the unit type the product also uses for untyped Aspen Plus variables (44).
namespace AspenTech
{
    public static class DataAccess
    {
        public enum PhysicalDimensionType { Dimensionless = 44 }
    }
}
