namespace AOLUtils
{
    // The value (as text) and quality of a tag in one Excel dataset.
    public class TagValueQuality
    {
        public string ValueString = "";
        public string Quality = "";
    }
}
