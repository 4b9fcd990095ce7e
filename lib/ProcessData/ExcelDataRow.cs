using System.Collections.Generic;

namespace AOLUtils
{
    // A tag's row of an Excel import: definition and its value/quality in each dataset.
    public class ExcelDataRow
    {
        public string TagName = "", Description = "", UOM = "", TagType = "", Formula = "";
        public List<TagValueQuality> m_lstTagValueQuality = new List<TagValueQuality>();
    }
}
