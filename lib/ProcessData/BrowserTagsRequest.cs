namespace AOLUtils
{
    // A tag browse of a data source: the filter (wildcards * and ?) and whether the whole name must match.
    public class BrowserTagsRequest
    {
        public bool IsMatchAll;
        public string TagFilter = "";
    }
}
