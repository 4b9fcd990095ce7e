using System.Collections.Generic;

namespace AOLUtils
{
    // Datasets imported from Excel: their headings and, per tag, a row of values (one per dataset).
    public class ExcelDatasets
    {
        public List<ExcelDatasetHeading> m_lstExcelDatasetHeading = new List<ExcelDatasetHeading>();
        public List<ExcelDataRow> m_lstExcelDataRow = new List<ExcelDataRow>();
    }
}
