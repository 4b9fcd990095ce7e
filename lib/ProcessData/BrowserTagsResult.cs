using System.Collections.Generic;

namespace AOLUtils
{
    // The tag names a browse found.
    public class BrowserTagsResult
    {
        public List<string> MatchedTagsNames = new List<string>();
    }
}
