/*
 * Holds the project-wide steady-state and run settings, each read from the Setup column of the
 * same name.
 */
namespace AOLUtils
{
    // The row of table Setup
    public class Setup : AOLRecord
    {
        public AOLField SSMaxBadValues, SSMaxBadTags, SSDevStatFlag, SSFlatLineCount, ODActive, SSActive, NormalizationThreshold,
            AbsoluteTolerance, RelativeTolerance, ParallelActive, EpsilonOD, NPointsInDiskOD, DataToIncludeOD, EpsilonSS,
            NPointsInDiskSS, MaxNPoints, DataToIncludeSS;
    }
}
