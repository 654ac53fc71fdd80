/*
 * Defines the change-log model used by the migration: ordered stamps, changes and their serialised
 * forms, change logs with their sequence range, schemas naming the key field per entity type, and
 * entity-key index items. A RandomSequence starts from the current UTC tick count and advances by
 * one per change. Change.Create uses the entity id as the change id. A ChangeLog records the first
 * and last stamp as strings and the highest change id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>The order stamp of a change: each change takes the next one.</summary>
    public class RandomSequence
    {
        public long Value { get; }

        public RandomSequence(long value)
        {
            Value = value;
        }

        /// <summary>
        /// The current UTC tick count is the base, so sequences started at different times begin at
        /// different values.
        /// </summary>
        public static RandomSequence Start() => new RandomSequence(DateTime.UtcNow.Ticks);

        public override string ToString() => Value.ToString();
    }

    public static class RandomSequenceExtensions
    {
        /// <summary>The next stamp; a log without stamps yet starts a new sequence.</summary>
        public static RandomSequence Next(this RandomSequence sequence) => sequence == null ? RandomSequence.Start() : new RandomSequence(sequence.Value + 1);
    }

    /// <summary>A change as it is serialised in binary form.</summary>
    public class ChangeDto
    {
        public Guid Uid { get; set; }
        public EntityTypes EntityType { get; set; }
        public int EntityId { get; set; }
        public EntityValues Values { get; set; }

        public static ChangeDto CreateFrom(Change change) =>
            new ChangeDto { Uid = change.Uid, EntityType = change.EntityType, EntityId = change.EntityId, Values = change.Values };
    }

    public static class ChangeDtoSerialization
    {
        public static byte[] SerializeToBinaryBson(this ChangeDto[] changes)
        {
            using (var stream = new MemoryStream())
            {
                // The writer is disposed before ToArray so that all BSON is flushed. The array is
                // wrapped in an object with a Changes property because a BSON root must be a
                // document.
                using (var writer = new Newtonsoft.Json.Bson.BsonWriter(stream))
                    JsonSerializer.CreateDefault().Serialize(writer, new { Changes = changes });
                return stream.ToArray();
            }
        }
    }

    public enum EntityTypes
    {
        Activity,
        Group,
        GroupList,
        Folder
    }

    /// <summary>The field values of one entity, by field name.</summary>
    public class EntityValues : Dictionary<string, object>
    {
        /// <summary>
        /// A missing field yields default(T). A value of another type throws InvalidCastException
        /// at the cast.
        /// </summary>
        public T GetValue<T>(string field) => TryGetValue(field, out var value) ? (T)value : default(T);
    }

    public class Change
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public RandomSequence Sequence { get; set; }
        public EntityTypes EntityType { get; set; }
        public int EntityId { get; set; }
        public EntityValues Values { get; set; }
        public bool? Ignored { get; set; }

        public int SequenceNumber => Id;

        /// <summary>
        /// The change id and the entity id are set to the same value, so SequenceNumber equals
        /// EntityId for changes made here.
        /// </summary>
        public static Change Create(RandomSequence sequence, EntityTypes entityType, int entityId, EntityValues values) =>
            new Change { Id = entityId, Uid = Guid.NewGuid(), Sequence = sequence, EntityType = entityType, EntityId = entityId, Values = values };

        /// <summary>
        /// Returns the change's sequence stamp, which Migrate uses for the log's first and last
        /// range.
        /// </summary>
        public RandomSequence GetHashcode() => Sequence;
    }

    /// <summary>Serialised change-log entries: JSON of the changes, gzip-compressed when stored.</summary>
    public static class ChangeLogEntriesSerializer
    {
        public static byte[] Serialize(Change[] changes) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes));
    }

    public static class BinaryGZipCompressor
    {
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream is disposed before the output is read, so its trailer is
                // written.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }
    }

    /// <summary>A timeline's change log: its key and the range of sequences and change ids it holds.</summary>
    public class ChangeLog
    {
        public string TimelineKey { get; set; }
        public string FirstSequence { get; set; }
        public string LastSequence { get; set; }
        public int MaxChangeId { get; set; }

        /// <summary>
        /// The third argument is ignored. Null stamps give null strings, and MaxChangeId is carried
        /// over.
        /// </summary>
        public ChangeLog WithSequence(RandomSequence first, RandomSequence last, object unused) =>
            new ChangeLog { TimelineKey = TimelineKey, FirstSequence = first?.ToString(), LastSequence = last?.ToString(), MaxChangeId = MaxChangeId };

        public ChangeLog WithMaxChangeId(int maxChangeId) =>
            new ChangeLog { TimelineKey = TimelineKey, FirstSequence = FirstSequence, LastSequence = LastSequence, MaxChangeId = maxChangeId };
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class EntitySchema
    {
        public string KeyField { get; }

        public EntitySchema(string keyField)
        {
            KeyField = keyField;
        }
    }

    public class ChangeLogSchemaInfo
    {
        public string Name { get; }

        public ChangeLogSchemaInfo(string name)
        {
            Name = name;
        }
    }

    /// <summary>The kinds of timeline and, per entity type, the field that keys an entity.</summary>
    public class ChangeLogSchema
    {
        public int Id { get; }
        public string Name { get; }
        public ChangeLogSchemaInfo Info => new ChangeLogSchemaInfo(Name);
        public ChangeLogSchema Schema => this;
        public Dictionary<EntityTypes, EntitySchema> Entities { get; }

        public ChangeLogSchema(int id, string name, string groupKeyField, string folderKeyField)
        {
            Id = id;
            Name = name;
            // Activities have no key field, and group lists are keyed by their GroupIds field.
            Entities = new Dictionary<EntityTypes, EntitySchema>
            {
                { EntityTypes.Activity, new EntitySchema(null) },
                { EntityTypes.Group, new EntitySchema(groupKeyField) },
                { EntityTypes.GroupList, new EntitySchema("GroupIds") },
                { EntityTypes.Folder, new EntitySchema(folderKeyField) }
            };
        }
    }

    public static class ChangeLogSchemas
    {
        /// <summary>
        /// Generic timelines key groups and folders by Name; the other three use Key.
        /// </summary>
        public static readonly ChangeLogSchema ComputerUsage = new ChangeLogSchema(1, "ComputerUsage", "Key", "Key");
        public static readonly ChangeLogSchema Application = new ChangeLogSchema(2, "Application", "Key", "Key");
        public static readonly ChangeLogSchema Document = new ChangeLogSchema(3, "Document", "Key", "Key");
        public static readonly ChangeLogSchema Generic = new ChangeLogSchema(4, "Generic", "Name", "Name");

        public static readonly ChangeLogSchema[] All = { ComputerUsage, Application, Document, Generic };
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    /// <summary>An entity of a timeline found by its key.</summary>
    public class EntityKeyItem
    {
        public EntityTypes EntityType { get; }
        public string Key { get; }
        public string Uid { get; }
        public int EntityId { get; }

        public EntityKeyItem(EntityTypes entityType, string key, string uid, int entityId)
        {
            EntityType = entityType;
            Key = key;
            Uid = uid;
            EntityId = entityId;
        }

        /// <summary>
        /// Key takes the timeline key passed in, not a value from the change.
        /// </summary>
        public EntityKeyItem(Change change, string timelineKey) : this(change.EntityType, timelineKey, change.Uid.ToString(), change.EntityId)
        {
        }
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    /// <summary>A change log's index (the timeline state machine keeps one; no step reads it).</summary>
    public class ChangeLogIndex
    {
    }
}
