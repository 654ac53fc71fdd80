/*
 * Stores typed documents as JSON rows of the Document table, keyed by name and id. A per-type
 * DocumentConfiguration decides the stored name, where ids come from, the search and foreign keys,
 * the update time and an optional version stamp. The public CreateAsync and UpdateAsync either run
 * in their own committed transaction or join a caller's. Both end in SaveAsync, which stamps fresh
 * metadata, serializes the document and writes one row. New ids come from SqliteSequence in the
 * same transaction, and GetAsync reads documents back by their normalized unique key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Sqlite;
using Shared.Storage.Sqlite.Sequences;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Handed to MetadataSetter on every save: the stored id, a new random stamp and the update
    /// time that is written.
    /// </summary>
    public class DocumentMetadata
    {
        public object Id { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
    }

    public enum DocumentQuery
    {
        All
    }

    public static class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>() => new DocumentConfiguration<T>();
    }

    /// <summary>How documents of one type are named, keyed and stamped in the document table.</summary>
    public class DocumentConfiguration<T>
    {
        /// <summary>
        /// Defaults to the type's name. It fills the Name column and also names the id sequence as
        /// "Document.&lt;Name&gt;".
        /// </summary>
        public string Name { get; private set; } = typeof(T).Name;
        /// <summary>
        /// When null, creates always take a sequence id and updates match rows by SearchKey instead
        /// of by id.
        /// </summary>
        public Func<T, int> IdGetter { get; private set; }
        public bool GeneratedId { get; private set; }
        public Func<T, string> UniqueKeyGetter { get; private set; }
        /// <summary>
        /// Applied both when saving and in GetAsync, so keys always compare in normalized form.
        /// With ToLowerInvariant, for example, "Work" is stored as "work" and GetAsync("WORK")
        /// finds it.
        /// </summary>
        public Func<string, string> UniqueKeyNormalizer { get; private set; } = key => key;
        public Func<T, string> ForeignKeyGetter { get; private set; }
        /// <summary>
        /// By default the document is returned unchanged, so no metadata is written back into it.
        /// </summary>
        public Func<T, DocumentMetadata, T> MetadataSetter { get; private set; } = (document, metadata) => document;
        public Func<T, DateTime> UpdatedUtcTimeGetter { get; private set; }
        public bool UpdatedUtcTimeRequired { get; private set; }
        public Func<T, string> TimestampGetter { get; private set; }

        public DocumentConfiguration<T> WithName(string name)
        {
            Name = name;
            return this;
        }

        /// <summary>
        /// With generated set to true, creates ignore the getter's value and take a sequence id,
        /// while updates still locate the row through the getter.
        /// </summary>
        public DocumentConfiguration<T> WithId(Func<T, int> idGetter, bool generated)
        {
            IdGetter = idGetter;
            GeneratedId = generated;
            return this;
        }

        public DocumentConfiguration<T> WithGeneratedId()
        {
            GeneratedId = true;
            return this;
        }

        public DocumentConfiguration<T> WithUniqueKey(Func<T, string> keyGetter, Func<string, string> normalizer)
        {
            UniqueKeyGetter = keyGetter;
            UniqueKeyNormalizer = normalizer;
            return this;
        }

        public DocumentConfiguration<T> WithForeignKeyGetter(Func<T, string> foreignKeyGetter)
        {
            ForeignKeyGetter = foreignKeyGetter;
            return this;
        }

        /// <summary>The document's own update time is stored; without one it is the time of saving, unless one is required.</summary>
        public DocumentConfiguration<T> WithUpdatedUtcTime(Func<T, DateTime> getter, bool required)
        {
            UpdatedUtcTimeGetter = getter;
            UpdatedUtcTimeRequired = required;
            return this;
        }

        /// <summary>An update is saved only over the stored version whose stamp the document carries.</summary>
        public DocumentConfiguration<T> WithTimestamp(Func<T, string> getter)
        {
            TimestampGetter = getter;
            return this;
        }

        public DocumentConfiguration<T> WithMetadata(Func<T, DocumentMetadata, T> metadataSetter)
        {
            MetadataSetter = metadataSetter;
            return this;
        }
    }

    /// <summary>Documents kept as JSON in the <c>Document</c> table of the target database.</summary>
    public class DocumentDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly SqliteSequence _sequence;
        /// <summary>
        /// Holds one configuration per document type. Types that were never configured get a new
        /// default configuration on each lookup.
        /// </summary>
        private readonly Dictionary<Type, object> _configurations = new Dictionary<Type, object>();

        public DocumentDatabase(ISqlDatabase database, SqliteSequence sequence)
        {
            _database = database;
            _sequence = sequence;
        }

        /// <summary>
        /// Replaces any earlier configuration for T. It affects only saves and reads made after it.
        /// </summary>
        public void Configure<T>(DocumentConfiguration<T> configuration) => _configurations[typeof(T)] = configuration;

        DocumentConfiguration<T> Configuration<T>() =>
            _configurations.TryGetValue(typeof(T), out var configuration) ? (DocumentConfiguration<T>)configuration : DocumentConfiguration.Create<T>();

        /// <summary>
        /// Commit is reached only when the action completes. If the action throws, the transaction
        /// is disposed without being committed.
        /// </summary>
        async Task<T> InTransactionAsync<T>(Func<IDatabaseTransaction, Task<T>> action, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await action(transaction).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken) =>
            InTransactionAsync(transaction => CreateAsync(transaction, document, cancellationToken), cancellationToken);

        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken) =>
            InTransactionAsync(transaction => UpdateAsync(transaction, document, cancellationToken), cancellationToken);

        public async Task<T> CreateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            var configuration = Configuration<T>();
            // A getter result of 0 also falls through to the sequence. The sequence starts at 0
            // and is incremented before it is read, so the first document of a name gets id 1.
            var id = configuration.IdGetter == null || configuration.GeneratedId ? 0 : configuration.IdGetter(document);
            if (id == 0)
                id = await _sequence.NextAsync(transaction, "Document." + configuration.Name, cancellationToken).ConfigureAwait(false);
            // The Document table's primary key on (Name, Id) makes a second create with the same
            // id fail.
            return await SaveAsync(transaction, configuration, id, document, "INSERT INTO Document (Name, Id, SearchKey, ForeignKey, Timestamp, UpdatedUtcTime, Value) VALUES (@Name, @Id, @SearchKey, @ForeignKey, @Timestamp, @UpdatedUtcTime, @Value)", cancellationToken).ConfigureAwait(false);
        }

        public Task<T> UpdateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            var configuration = Configuration<T>();
            // Without an id getter the update passes id 0, matches on Name and SearchKey, and
            // leaves SearchKey and ForeignKey as they were. Every row with that key is rewritten.
            if (configuration.IdGetter == null)
                return SaveAsync(transaction, configuration, 0, document, "UPDATE Document SET Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime, Value = @Value WHERE Name = @Name AND SearchKey = @SearchKey", cancellationToken);
            // With a stamp getter, the update matches only the row whose stored Timestamp IS the
            // stamp the document carries. IS also matches NULL to NULL, so a document without a
            // stamp matches a stored row without one.
            return SaveAsync(transaction, configuration, configuration.IdGetter(document), document, "UPDATE Document SET SearchKey = @SearchKey, ForeignKey = @ForeignKey, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime, Value = @Value WHERE Name = @Name AND Id = @Id" +
                (configuration.TimestampGetter == null ? "" : " AND Timestamp IS @StoredTimestamp"), cancellationToken);
        }

        async Task<T> SaveAsync<T>(IDatabaseTransaction transaction, DocumentConfiguration<T> configuration, int id, T document, string sql, CancellationToken cancellationToken)
        {
            // default(DateTime) means the document has no update time. It is then replaced by the
            // current UTC time, unless one is required, in which case the save throws.
            var updatedUtcTime = configuration.UpdatedUtcTimeGetter?.Invoke(document) ?? default;
            if (updatedUtcTime == default && configuration.UpdatedUtcTimeRequired)
                throw new InvalidOperationException($"A {configuration.Name} document needs its update time.");
            // The carried stamp is read before MetadataSetter runs, because the setter may
            // overwrite it with the new stamp.
            var storedTimestamp = configuration.TimestampGetter?.Invoke(document);
            // Every save gets a new 32-character hex stamp, which the next guarded update must
            // carry.
            var metadata = new DocumentMetadata { Id = id, Timestamp = Guid.NewGuid().ToString("N"), UpdatedUtcTime = updatedUtcTime == default ? DateTime.UtcNow : updatedUtcTime };
            document = configuration.MetadataSetter(document, metadata);
            // The search key is taken after MetadataSetter, so it reflects the document as it is
            // stored.
            var searchKey = configuration.UniqueKeyGetter == null ? null : configuration.UniqueKeyNormalizer(configuration.UniqueKeyGetter(document));
            // The update time is written as a round-trip "o" string, and the document as JSON in
            // Value.
            var saved = await transaction.ExecuteNonQueryAsync(sql, new[]
            {
                DbQueryParameter.Create("Name", configuration.Name), DbQueryParameter.Create("Id", id),
                DbQueryParameter.Create("SearchKey", searchKey), DbQueryParameter.Create("ForeignKey", configuration.ForeignKeyGetter?.Invoke(document)),
                DbQueryParameter.Create("Timestamp", metadata.Timestamp), DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime.ToString("o")),
                DbQueryParameter.Create("Value", JsonConvert.SerializeObject(document)), DbQueryParameter.Create("StoredTimestamp", storedTimestamp)
            }, cancellationToken).ConfigureAwait(false);
            // When a stamp is configured, zero affected rows means the stored stamp differed, and
            // the exception also keeps InTransactionAsync from committing. Without a stamp, an
            // update that matched nothing returns the document and writes nothing.
            if (saved == 0 && configuration.TimestampGetter != null)
                throw new System.Data.DBConcurrencyException($"The {configuration.Name} document {id} was changed since it was read.");
            return document;
        }

        /// <summary>The documents of a type whose unique key is <paramref name="key"/>.</summary>
        public async Task<T[]> GetAsync<T>(IDatabaseTransaction transaction, DocumentQuery query, string key)
        {
            var configuration = Configuration<T>();
            var rows = await transaction.QueryAsync("SELECT Value FROM Document WHERE Name = @Name AND SearchKey = @SearchKey",
                new[] { DbQueryParameter.Create("Name", configuration.Name), DbQueryParameter.Create("SearchKey", configuration.UniqueKeyNormalizer(key)) },
                CancellationToken.None).ConfigureAwait(false);
            // Each Value column is parsed back into T. When no row matches, the result is an empty
            // array.
            return rows.Select(row => JsonConvert.DeserializeObject<T>((string)row[0])).ToArray();
        }
    }

    /// <summary>
    /// Adds no members; TimelineService takes this type.
    /// </summary>
    public class SqlDocumentDatabase : DocumentDatabase
    {
        public SqlDocumentDatabase(ISqlDatabase database, SqliteSequence sequence) : base(database, sequence)
        {
        }
    }
}

namespace Shared.Storage.Sqlite.DocumentDb
{
    using Shared.Storage.DocumentDb;

    public class SqliteDocumentDatabaseProvider
    {
        private readonly ISqliteDatabaseProvider _databaseProvider;

        public SqliteDocumentDatabaseProvider(ISqliteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Each call builds a new database object over the same provider.
        /// </summary>
        public SqlDocumentDatabase CreateDatabase(SqliteSequence sequence) =>
            new SqlDocumentDatabase(Database.Create(_databaseProvider, DatabaseConnectionInfo.Create(null, null, null)), sequence);
    }
}

namespace Shared.Storage.Sqlite.Sequences
{
    /// <summary>Named sequences in the <c>Sequence</c> table.</summary>
    public class SqliteSequence
    {
        /// <summary>
        /// Creates the named row at 0 if it is missing, increments it, then reads it back, so
        /// successive calls return 1, 2, 3 and so on. All three steps run in the caller's
        /// transaction, so an uncommitted transaction hands out the same number again.
        /// </summary>
        public async Task<int> NextAsync(IDatabaseTransaction transaction, string name, CancellationToken cancellationToken)
        {
            var parameters = new[] { DbQueryParameter.Create("Name", name) };
            await transaction.ExecuteNonQueryAsync("INSERT OR IGNORE INTO Sequence (Name, Value) VALUES (@Name, 0)", parameters, cancellationToken).ConfigureAwait(false);
            await transaction.ExecuteNonQueryAsync("UPDATE Sequence SET Value = Value + 1 WHERE Name = @Name", parameters, cancellationToken).ConfigureAwait(false);
            return Convert.ToInt32(await transaction.ExecuteScalarAsync("SELECT Value FROM Sequence WHERE Name = @Name", parameters, cancellationToken).ConfigureAwait(false));
        }
    }
}
