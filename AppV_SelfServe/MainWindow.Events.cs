namespace AppV_SelfServe
{
    // the UserState of the rationalizing worker's progress: the main grid's status line (see BG_ProgressChanged)
    public enum ReportThisProgress
    {
        MainGrid = 4
    }

    public partial class MainWindow
    {
        // levels for DumpToEventlog, numbered as System.Diagnostics.EventLogEntryType
        public static class EventLogEntryType
        {
            public const int Error = 1;
            public const int Information = 4;
        }
    }
}
