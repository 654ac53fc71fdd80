/*
 * Creates timelines in the target database. Inside the caller's transaction, TimelineService makes
 * sure the Timeline table and the per-key Change_ and Content_ tables exist, inserts the timeline
 * row, reads its row id and stores a ChangeLogDto document through SqlDocumentDatabase.
 * ChangeLogEntityKeyIndexDatabase writes entity keys for a timeline into the EntityKey table.
 * AutofacServiceLocator resolves services from an Autofac container.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>A timeline of the target database: its id, its key and the schema of its change log.</summary>
    public class Timeline
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string TimelineKey => Key;
    }

    public interface ITimelineService
    {
        Task<Timeline> CreateTimelineAsync(IDatabaseTransaction transaction, string timelineKey, ChangeLogSchema schema, CancellationToken cancellationToken);
    }
}

namespace Shared.Storage.Databases.Sql.Timelines
{
    using Shared.Storage.DocumentDb;
    using Shared.Storage.Timelines;

    /// <summary>A stored change log: the change log and its row id, kept in the tables named after its key.</summary>
    public class SqlChangeLog
    {
        public SqlChangeLog()
        {
        }

        /// <summary>
        /// Key is copied from the change log's TimelineKey here, so later changes to that key are
        /// not reflected.
        /// </summary>
        public SqlChangeLog(ChangeLog changeLog, int id)
        {
            ChangeLog = changeLog;
            Id = id;
            Key = changeLog.TimelineKey;
        }

        public int Id { get; set; }
        public string Key { get; set; }
        public string Uid { get; set; }
        public ChangeLog ChangeLog { get; set; }

    }

    public interface ISqlTimelineDatabaseProvider
    {
        string GetTimelineContentTable(string changeLogKey);
    }

    public class SqlTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
    {
        /// <summary>
        /// Matches the content table that CreateTimelineAsync creates; key "abc" gives
        /// "Content_abc".
        /// </summary>
        public string GetTimelineContentTable(string changeLogKey) => "Content_" + changeLogKey;
    }

    /// <summary>Creates a timeline with its change-log tables and its change-log document.</summary>
    public class TimelineService : ITimelineService
    {
        private readonly SqlDocumentDatabase docDb;

        public TimelineService(SqlDocumentDatabase docDb)
        {
            this.docDb = docDb;
        }

        public async Task<Timeline> CreateTimelineAsync(IDatabaseTransaction transaction, string timelineKey, ChangeLogSchema schema, CancellationToken cancellationToken)
        {
            // The key is inserted into table names, so it must form a valid SQLite identifier. The
            // insert fails on a repeated key because Timeline.Key is UNIQUE, while existing tables
            // are left as they are.
            await transaction.ExecuteNonQueryAsync($@"
CREATE TABLE IF NOT EXISTS Timeline (Id INTEGER PRIMARY KEY AUTOINCREMENT, Key TEXT NOT NULL UNIQUE, SchemaName TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Change_{timelineKey} (Sequence INTEGER PRIMARY KEY, CreateTime TEXT, JoinCutType INTEGER, ContentId INTEGER);
CREATE TABLE IF NOT EXISTS Content_{timelineKey} (ContentId INTEGER PRIMARY KEY, Content BLOB);
INSERT INTO Timeline (Key, SchemaName) VALUES (@Key, @SchemaName);", new[] { DbQueryParameter.Create("Key", timelineKey), DbQueryParameter.Create("SchemaName", schema.Name) }, cancellationToken).ConfigureAwait(false);
            // Must run right after the INSERT, on the same connection, because the document insert
            // below would change last_insert_rowid.
            var id = await transaction.ExecuteScalarAsync("SELECT last_insert_rowid()", null, cancellationToken).ConfigureAwait(false);
            // Each creation gets a new Uid. Unless ChangeLogDto is configured elsewhere, the
            // document is stored under the name "ChangeLogDto" with a sequence id, and its
            // returned copy is not used.
            await docDb.CreateAsync(transaction, new Dto.ChangeLogDto { Id = timelineKey, Uid = Guid.NewGuid().ToString(), ChangeLog = new ChangeLog { TimelineKey = timelineKey } }, cancellationToken).ConfigureAwait(false);
            return new Timeline { Id = Convert.ToInt32(id), Key = timelineKey };
        }
    }
}

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class ChangeLogDto
    {
        public string Id { get; set; }
        public string Uid { get; set; }
        public Shared.Storage.Timelines.ChangeLogs.ChangeLog ChangeLog { get; set; }
    }

    public class TimelineRef
    {
        public string EnvironmentId { get; set; }
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task SaveAsync(IDatabaseTransaction transaction, string timelineKey, EntityKeyItem[] items, CancellationToken cancellationToken);
    }

    /// <summary>The entity keys of each timeline, in the <c>EntityKey</c> table.</summary>
    public class ChangeLogEntityKeyIndexDatabase : IChangeLogEntityKeyIndexDatabase
    {
        public async Task SaveAsync(IDatabaseTransaction transaction, string timelineKey, EntityKeyItem[] items, CancellationToken cancellationToken)
        {
            // Creates the table on first use. It has no key, so repeated items are stored again.
            // With an empty items array only the table check runs.
            await transaction.ExecuteNonQueryAsync("CREATE TABLE IF NOT EXISTS EntityKey (TimelineKey TEXT, EntityType INTEGER, Key TEXT, Uid TEXT, EntityId INTEGER)", null, cancellationToken).ConfigureAwait(false);
            foreach (var item in items)
                await transaction.ExecuteNonQueryAsync("INSERT INTO EntityKey VALUES (@TimelineKey, @EntityType, @Key, @Uid, @EntityId)", new[]
                {
                    DbQueryParameter.Create("TimelineKey", timelineKey), DbQueryParameter.Create("EntityType", (int)item.EntityType),
                    DbQueryParameter.Create("Key", item.Key), DbQueryParameter.Create("Uid", item.Uid), DbQueryParameter.Create("EntityId", item.EntityId)
                }, cancellationToken).ConfigureAwait(false);
        }
    }
}

namespace Finkit.ManicTime.Shared.DeviceInformation
{
    /// <summary>What the migration knows of this device: nothing that its steps read (the service only takes the reader).</summary>
    public class DeviceInfo
    {
    }

    public interface IDeviceInfoReader
    {
    }

    public class DeviceInfoReader : IDeviceInfoReader
    {
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    /// <summary>
    /// Every Resolve call goes straight to the container, so resolution failures surface as
    /// Autofac's exceptions.
    /// </summary>
    public class AutofacServiceLocator : IServiceLocator
    {
        private readonly IContainer _container;

        public AutofacServiceLocator(IContainer container)
        {
            _container = container;
        }

        public T Resolve<T>() => _container.Resolve<T>();

        public object Resolve(Type type) => _container.Resolve(type);
    }
}
