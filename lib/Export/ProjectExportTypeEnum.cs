namespace AOLUtils
{
    // What a dump holds: the whole project, a data-conditioning run's input, or a model run's input.
    public enum ProjectExportTypeEnum
    {
        Project = 0,
        Cd = 1,
        ModelRun = 2
    }
}
