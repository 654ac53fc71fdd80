/*
 * Holds one immutable statistic definition inside a statistics group, filled from JSON or by one
 * of two factories. A group statistic carries group keys, folder keys, an operator and a
 * visibility flag. A top statistic carries a count, a type and one folder key. Each factory leaves
 * the other kind's fields null, so the nullable fields show which kind an instance is.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsDto
    {
        private readonly string key;
        private readonly string name;
        private readonly int color;
        private readonly string schemaName;
        private readonly string statisticsType;
        private readonly int? topCount;
        private readonly int? topType;
        /// <summary>
        /// Both lists are the arrays given to the constructor, stored as read-only views.
        /// </summary>
        private readonly IReadOnlyList<StatisticsGroupKeyDto> groupKeys;
        private readonly IReadOnlyList<string> folderKeys;
        private readonly string folderKey;
        private readonly string @operator;
        /// <summary>
        /// Nullable because only group statistics set it; top statistics leave it null.
        /// </summary>
        private readonly bool? isVisible;

        public string Key => key;

        public string Name => name;

        public int Color => color;

        public string SchemaName => schemaName;

        public string StatisticsType => statisticsType;

        public int? TopCount => topCount;

        public int? TopType => topType;

        public IReadOnlyList<StatisticsGroupKeyDto> GroupKeys => groupKeys;
        public IReadOnlyList<string> FolderKeys => folderKeys;
        public string FolderKey => folderKey;

        public string Operator => @operator;

        public bool? IsVisible => isVisible;

        /// <summary>
        /// Newtonsoft.Json uses this constructor to deserialize, matching JSON properties to
        /// parameters by name, so renaming a parameter changes what gets bound.
        /// </summary>
        [JsonConstructor]
        public StatisticsDto(
        string key,
            string name,
            int color,
            string schemaName,
            string statisticsType,
            int? topCount,
            int? topType,
            StatisticsGroupKeyDto[] groupKeys,
            string[] folderKeys,
            string folderKey,
            string @operator,
            bool? isVisible)
        {
            this.key = key;
            this.name = name;
            this.color = color;
            this.schemaName = schemaName;
            this.statisticsType = statisticsType;
            this.topCount = topCount;
            this.topType = topType;
            this.groupKeys = groupKeys;
            this.folderKeys = folderKeys;
            this.folderKey = folderKey;
            this.@operator = @operator;
            this.isVisible = isVisible;
        }

        /// <summary>
        /// Builds a group statistic: topCount, topType and folderKey are passed as null.
        /// </summary>
        public static StatisticsDto CreateGroupStatisticsDto(string key, string name, int color, string schemaName,
            string statisticsType, StatisticsGroupKeyDto[] groupKeys, string[] folderKeys, string @operator, bool isVisible)
        {
            return new StatisticsDto(key, name, color, schemaName, statisticsType, null, null, groupKeys, folderKeys, null, @operator, isVisible);
        }

        /// <summary>
        /// Builds a top statistic: key, groupKeys, folderKeys, operator and isVisible are passed as
        /// null, and one folderKey replaces the folder list.
        /// </summary>
        public static StatisticsDto CreateTopStatisticsDto(string name, int color, string schemaName,
            string statisticsType, int topCount, int topType, string folderKey)
        {
            return new StatisticsDto(null, name, color, schemaName, statisticsType, topCount, topType, null, null, folderKey, null, null);
        }
    }
}
