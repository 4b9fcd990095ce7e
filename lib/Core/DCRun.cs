namespace AOLUtils
{
    // A row of table DCRuns (data-conditioning runs)
    public class DCRun : AOLRecord
    {
        public int DCRunID;
        public AOLField Name, WhatIfParallelActiveOD, WhatIfEpsilonOD, WhatIfNPointsInDiskOD, WhatIfDataToIncludeOD,
            WhatIfParallelActiveSS, WhatIfEpsilonSS, WhatIfNPointsInDiskSS, WahtIfMaxNPoints, WhatIfDataToIncludeSS;
    }
}
