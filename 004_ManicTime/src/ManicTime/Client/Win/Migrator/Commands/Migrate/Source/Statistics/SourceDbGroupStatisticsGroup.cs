/*
 * Mutable entry that pairs a statistics id with an optional group id and an optional folder id. It
 * also carries a date span and two activity counts. The setters do no checks, so nothing here
 * requires exactly one of GroupId and FolderId to be set. Nor does anything keep
 * DistinctActivitiesCount at or below ActivityCount or MinDate before MaxDate. All values start at
 * zero or null.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbGroupStatisticsGroup
    {
        private int groupStatisticsGroupId;

        private int groupStatisticsId;

        private int? groupId;

        private int? folderId;

        public int GroupStatisticsGroupId
        {
            get
            {
                return groupStatisticsGroupId;
            }
            set
            {
                groupStatisticsGroupId = value;
            }
        }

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

        public int? GroupId
        {
            get
            {
                return groupId;
            }
            set
            {
                groupId = value;
            }
        }

        public int? FolderId
        {
            get
            {
                return folderId;
            }
            set
            {
                folderId = value;
            }
        }

        public static class Alias
        {
            /// <summary>
            /// Id maps to the GroupStatisticsGroupId column rather than "Id".
            /// </summary>
            public const string Id = "GroupStatisticsGroupId", Key = "Key", Attributes = "Attributes";
        }

        public System.DateTime? MinDate { get; set; }
        public System.DateTime? MaxDate { get; set; }
        public int ActivityCount { get; set; }
        public int DistinctActivitiesCount { get; set; }
    }
}
