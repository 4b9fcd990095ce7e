namespace AOLUtils
{
    // Values of Tags.TagType beside the plant types of eTagType (1..7): an MV is a set-point output; formula and
    // do-nothing tags are not read from the plant
    public enum TagTypeEnum : short { MV = (short)eTagType.PIDOutSP, Formula = 8, DoNothing = 9 }
}
