namespace AOLUtils
{
    // Partial squared distance between two data points: Value sums the tags 0..IDXCalculated.
    public class Distance
    {
        public float Value;
        public int IDXCalculated;

        public Distance(float fValue, int iIDXCalculated)
        {
            Value = fValue;
            IDXCalculated = iIDXCalculated;
        }
    }
}
