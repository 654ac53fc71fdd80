/*
 * Defines the fixed set of switches the migrator accepts as shared static instances; every switch
 * except the profiler flag takes the following argument as its value.
 */
namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public static class CommandLineParameters
    {
        public static readonly CommandLineParameter DataDir = new CommandLineParameter("data-dir", true);
        public static readonly CommandLineParameter LogsDir = new CommandLineParameter("logs-dir", true);
        public static readonly CommandLineParameter TempDir = new CommandLineParameter("temp-dir", true);
        public static readonly CommandLineParameter Profiler = new CommandLineParameter("profiler", false);
        public static readonly CommandLineParameter Password = new CommandLineParameter("password", true);
        public static readonly CommandLineParameter SourceDatabaseFile = new CommandLineParameter("source-database-file", true);

        /// <summary>
        /// Gathers all six switches so they can be passed together as the params list of
        /// CommandLineParser.Parse; a switch left out of the list that is passed is treated as an
        /// unknown argument and skipped.
        /// </summary>
        public static readonly CommandLineParameter[] All =
        {
            DataDir,
            LogsDir,
            TempDir,
            Profiler,
            Password,
            SourceDatabaseFile
        };
    }
}
