namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbGroupStatistics
    {
        private int groupStatisticsId;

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
    }
}
