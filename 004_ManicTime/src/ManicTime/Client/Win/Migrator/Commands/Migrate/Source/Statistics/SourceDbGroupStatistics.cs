/*
 * Mutable holder for one group-statistics entry: an id, an operator string and an optional date
 * span. Every member is a plain settable property with no checks, so either date may be null and
 * nothing here keeps MinDate before MaxDate. Alias lists column names, and its Id entry maps to
 * the "Key" column.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbGroupStatistics
    {
        private int groupStatisticsId;

        /// <summary>
        /// The @ prefix is needed because operator is a C# keyword.
        /// </summary>
        private string @operator;

        public int GroupStatisticsId
        {
            get
            {
                return groupStatisticsId;
            }
            set
            {
                groupStatisticsId = value;
            }
        }

        public string Operator
        {
            get
            {
                return @operator;
            }
            set
            {
                @operator = value;
            }
        }

        public static class Alias
        {
            public const string TimelineId = "TimelineId", Id = "Key", GroupType = "GroupType", GroupId = "GroupId", Period = "Period", Duration = "Duration";
        }

        public System.DateTime? MinDate { get; set; }
        public System.DateTime? MaxDate { get; set; }
    }
}
