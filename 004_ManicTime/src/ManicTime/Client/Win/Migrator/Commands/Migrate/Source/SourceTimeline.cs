/*
 * Describes one timeline from the source data. The nine-value constructor stores every field. The
 * four-value constructor also keeps the key and fills GenericTypeName from it. Schema looks up
 * GenericTypeName among the known change-log schemas and falls back to the generic schema;
 * IsDefault is derived from that lookup. IsDeleted, CreateTime and LastWriteTime are plain
 * settable values that construction leaves at their defaults.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceTimeline
    {
        private readonly int timelineId;

        private readonly string typeName;

        private readonly string displayName;

        private readonly int displayOrder;

        private readonly string genericTypeName;

        private readonly string sourceTypeName;

        private readonly string sourceAddress;

        private readonly int updateInterval;

        private readonly string textData;

        public int TimelineId
        {
            get
            {
                return timelineId;
            }
        }

        public string TypeName
        {
            get
            {
                return typeName;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
        }

        public int DisplayOrder
        {
            get
            {
                return displayOrder;
            }
        }

        public string GenericTypeName
        {
            get
            {
                return genericTypeName;
            }
        }

        public string SourceTypeName
        {
            get
            {
                return sourceTypeName;
            }
        }

        public string SourceAddress
        {
            get
            {
                return sourceAddress;
            }
        }

        public int UpdateInterval
        {
            get
            {
                return updateInterval;
            }
        }

        public string TextData
        {
            get
            {
                return textData;
            }
        }

        public SourceTimeline(int timelineId, string typeName, string displayName, int displayOrder, string genericTypeName, string sourceTypeName, string sourceAddress, int updateInterval, string textData)
        {
            this.timelineId = timelineId;
            this.typeName = typeName;
            this.displayName = displayName;
            this.displayOrder = displayOrder;
            this.genericTypeName = genericTypeName;
            this.sourceTypeName = sourceTypeName;
            this.sourceAddress = sourceAddress;
            this.updateInterval = updateInterval;
            this.textData = textData;
        }

        public static class Alias
        {
            public const string Id = "id", Key = "key", Name = "name", TimeZone = "timeZone";
        }

        /// <summary>A timeline as the timeline table lists it. Its key starts with the name of its schema, then an underscore.</summary>
        public SourceTimeline(int id, string key, string name, string timeZone)
            : this(id, key, name, 0, key?.Split('_')[0], null, null, 0, null)
        {
            // Key is a get-only auto-property, so only a constructor can assign it; the nine-value
            // constructor leaves it null. As an example, key "abc_12" gives GenericTypeName "abc".
            // A key with no underscore gives the whole key, and a null key gives a null
            // GenericTypeName.
            Key = key;
        }

        /// <summary>
        /// Null unless the four-value constructor was used.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Each read rescans ChangeLogSchemas.All for the first schema whose Name equals
        /// GenericTypeName by case-sensitive string equality. A null or unmatched name returns
        /// Generic, so an unknown type still gets a schema.
        /// </summary>
        public Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchema Schema =>
            System.Linq.Enumerable.FirstOrDefault(Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemas.All, schema => schema.Name == GenericTypeName)
            ?? Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemas.Generic;

        /// <summary>The computer usage timeline is the default one.</summary>
        public bool IsDefault => Schema == Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemas.ComputerUsage;

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Both times are kept as unparsed strings.
        /// </summary>
        public string CreateTime { get; set; }

        public string LastWriteTime { get; set; }
    }
}
