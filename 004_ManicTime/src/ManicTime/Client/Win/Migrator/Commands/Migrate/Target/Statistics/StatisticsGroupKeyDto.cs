/*
 * Holds an immutable pairing of a key with an integer report group type, one entry of
 * StatisticsDto.GroupKeys for group statistics.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsGroupKeyDto
    {
        private readonly string key;
        private readonly int reportGroupType;

        public string Key => key;

        public int ReportGroupType => reportGroupType;

        public StatisticsGroupKeyDto(string key, int reportGroupType)
        {
            this.key = key;
            this.reportGroupType = reportGroupType;
        }
    }
}
