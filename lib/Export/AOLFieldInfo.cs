/*
 * Describes one column of a table: its SQL type, a numeric type code, key flags and the foreign
 * table it refers to.
 */
namespace AOLUtils
{
    public class AOLFieldInfo
    {
        public string Name = "";
        public string SqlType = "";
        public short DataType;
        public bool HasUserEnteredFlag;
        public bool IsKey;
        public string FKeyTable = "";
        public string FKeyIDField = "";
        public string FKeyNameField = "";

        public bool IsDecimal { get { return DataType == 2 || DataType == 8; } }
        /// <summary>
        /// An empty FKeyTable means the field is not a foreign key.
        /// </summary>
        public bool IsFKey { get { return FKeyTable != ""; } }
    }
}
