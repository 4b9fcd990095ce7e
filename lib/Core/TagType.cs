namespace AOLUtils
{
    // Tags.TagType values as the SSD compares them with TagInSsd.TagType / TagCVTB.TagType
    public static class TagType
    {
        public const short Formula = (short)TagTypeEnum.Formula;
        public const short DoNothing = (short)TagTypeEnum.DoNothing;
    }
}
