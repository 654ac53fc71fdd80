/*
 * Holds an immutable statistics group: its content (name, type, display order, chart and grouping
 * options, statistics) plus the storage fields id, timestamp and updated time. Changes never
 * modify an instance. Update swaps the content but keeps the storage fields, and SetMetadata swaps
 * the storage fields but keeps the content. The storage fields decide whether StatisticsDatabase
 * creates or updates the group.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsGroupDto
    {
        private readonly int statisticsGroupId;
        private readonly string name;
        private readonly int displayOrder;
        private readonly int statisticsGroupType;
        private readonly int? chartType;
        private readonly int? groupBy;
        private readonly string timestamp;
        private readonly DateTime updatedUtcTime;
        private readonly IReadOnlyList<StatisticsDto> statistics;

        public int StatisticsGroupId => statisticsGroupId;

        public string Name => name;

        public int DisplayOrder => displayOrder;

        public int StatisticsGroupType => statisticsGroupType;

        public int? ChartType => chartType;

        public int? GroupBy => groupBy;

        public string Timestamp => timestamp;

        public DateTime UpdatedUtcTime => updatedUtcTime;

        public IReadOnlyList<StatisticsDto> Statistics => statistics;

        /// <summary>
        /// Used for deserialization and by Update and SetMetadata. Here statisticsGroupType comes
        /// before displayOrder, the reverse of the field order, so positional callers must keep
        /// that order.
        /// </summary>
        [JsonConstructor]
        public StatisticsGroupDto(int statisticsGroupId,
            string name,
            int statisticsGroupType,
            int displayOrder,
            int? chartType,
            int? groupBy,
            string timestamp,
            DateTime updatedUtcTime,
            IReadOnlyList<StatisticsDto> statistics)
        {
            this.statisticsGroupId = statisticsGroupId;
            this.name = name;
            this.displayOrder = displayOrder;
            this.statisticsGroupType = statisticsGroupType;
            this.chartType = chartType;
            this.groupBy = groupBy;
            this.timestamp = timestamp;
            this.updatedUtcTime = updatedUtcTime;
            this.statistics = statistics;
        }

        /// <summary>
        /// Builds a group not yet stored: the id stays 0, the timestamp null and updatedUtcTime
        /// default. An id of 0 makes StatisticsDatabase.SaveAsync create the group rather than
        /// update it.
        /// </summary>
        public StatisticsGroupDto(
            string name,
            int statisticsGroupType,
            int displayOrder,
            int? chartType,
            int? groupBy,
            IReadOnlyList<StatisticsDto> statistics)
        {
            this.name = name;
            this.statisticsGroupType = statisticsGroupType;
            this.displayOrder = displayOrder;
            this.chartType = chartType;
            this.groupBy = groupBy;
            this.statistics = statistics;
        }

        /// <summary>
        /// Returns a copy with new content but the same id, timestamp and updated time. A stored
        /// group therefore stays on the update path when saved again.
        /// </summary>
        public StatisticsGroupDto Update(string name,
            int statisticsGroupType,
            int displayOrder,
            int? chartType,
            int? groupBy,
            IReadOnlyList<StatisticsDto> statistics)
            => new StatisticsGroupDto(StatisticsGroupId, name, statisticsGroupType, displayOrder, chartType, groupBy, Timestamp,
                UpdatedUtcTime, statistics);

        /// <summary>
        /// Called by the database's metadata callback to return a copy carrying the stored id,
        /// timestamp and updated time, with the content unchanged.
        /// </summary>
        public StatisticsGroupDto SetMetadata(int statisticsGroupId, string timestamp, DateTime updatedUtcTime)
            => new StatisticsGroupDto(
                statisticsGroupId,
                Name,
                StatisticsGroupType,
                DisplayOrder,
                ChartType,
                GroupBy,
                timestamp,
                updatedUtcTime,
                Statistics);
    }
}
