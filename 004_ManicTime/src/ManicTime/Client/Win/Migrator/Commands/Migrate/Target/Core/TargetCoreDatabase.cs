/*
 * Writes migrated timeline data into a target store that combines a document database with
 * per-change-log SQL tables, with every method working inside a transaction the caller supplies.
 * Change logs are read and updated as documents, while environment references and view timelines
 * are created as new documents. Content bytes and change entries go into tables chosen by the
 * change log key, and named sequence counters are upserted. Each method wraps its work in a trace
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;
using Autofac;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using Newtonsoft.Json.Linq;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
	public partial class TargetCoreDatabase
	{
		/// <summary>
		/// Holds the change log, environment and view timeline documents.
		/// </summary>
		private readonly SqlDocumentDatabase docDb;
		/// <summary>
		/// Resolves the content table that belongs to a given change log key.
		/// </summary>
		private readonly ISqlTimelineDatabaseProvider sqlTimelineDatabases;

		public async Task<SqlChangeLog> GetChangeLogAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				// Queries documents by the change log key; SingleOrDefault gives null when nothing
				// matches and throws if more than one document matches.
				var fs = (await docDb.GetAsync<ChangeLogDto>(transaction, DocumentQuery.All, changeLogKey).ConfigureAwait(false)).SingleOrDefault();
				// Maps the document back to the caller's shape, with the document Id becoming Key;
				// a missing document yields null rather than an empty change log.
				SqlChangeLog v = fs == null ? null : new SqlChangeLog {Key = fs.Id, Uid = fs.Uid, ChangeLog = fs.ChangeLog};
				return v;
			}
		}

		public async Task<SqlChangeLog> UpdateChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				var fs = await docDb.UpdateAsync(transaction, new ChangeLogDto
				{
					Id = changeLog.Key,
					Uid = changeLog.Uid,
					ChangeLog = changeLog.ChangeLog
				}, cancellationToken).ConfigureAwait(false);
				// A null result from the update is passed on as null, so callers must check it
				// just as they do for GetChangeLogAsync.
				SqlChangeLog v = fs == null ? null : new SqlChangeLog {Key = fs.Id, Uid = fs.Uid, ChangeLog = fs.ChangeLog};
				return v;
			}
		}

		public Task CreateEnvironmentDocumentAsync(IDatabaseTransaction transaction, string environmentId, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				return docDb.CreateAsync(transaction, new TimelineRef
				{
					EnvironmentId = environmentId
				}, cancellationToken);
			}
		}

		public Task<ViewTimeline> CreateViewTimelineAsync(IDatabaseTransaction transaction, SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, CancellationToken cancellationToken)
		{
			string uuid;
			string databaseId ;
			string changeLogkey;
			Dictionary<string, object> additionalInfo;
			// When the step configuration cannot be resolved, no document is written and the
			// caller gets a completed task holding null instead of an exception.
			if (!EnsureStepConfiguration(sourceTimeline, timelineKey, migrationInfo, out uuid, out changeLogkey, out databaseId, out additionalInfo))
				return Task.FromResult<ViewTimeline>(null);;

			using (TraceScope.Begin())
			{
				// Null or empty TextData is stored as null CustomData, and both timestamps come
				// from the source timeline's create and last-write times.
				var viewTimeline = new ViewTimeline
				{
					Name = sourceTimeline.DisplayName,
					Uuid = uuid,
					ClientId = databaseId,
					ClientPriority = sourceTimeline.DisplayOrder,
					CustomData = string.IsNullOrEmpty(sourceTimeline.TextData) ? null : sourceTimeline.TextData,
					IsDeleted = sourceTimeline.IsDeleted,
					FirstTimestamp = sourceTimeline.CreateTime,
					LastChangeLogKey = changeLogkey,
					LastTimestamp = sourceTimeline.LastWriteTime,
					MigrationInfo = additionalInfo
				};

				return docDb.CreateAsync(transaction, viewTimeline, cancellationToken);
			}
		}

		public Task CreateContentRowAsync(IDatabaseTransaction transaction, string changeLogKey, int contentId, byte[] content, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				// Each change log key has its own content table, so rows for different change logs
				// never share a table.
				var table = sqlTimelineDatabases.GetTimelineContentTable(changeLogKey);
				return transaction.InsertAsync(table, new[]
				{
					new DbRow(contentId, content)
				}, cancellationToken);
			}
		}

		public Task CreateChangeRowAsync(IDatabaseTransaction transaction, string changeLogkey, int lastSequence, int contentId, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				// The key is spliced into the table name because table names cannot be bound as
				// parameters, while Sequence and ContentId are bound; JoinCutType is always 0 and
				// CreateTime comes from SQLite's datetime('now'), which is UTC.
				string sql = $"INSERT INTO Change_{changeLogkey} (Sequence, CreateTime, JoinCutType, ContentId) VALUES (@Sequence, datetime('now'), 0, @ContentId)";
				return transaction.ExecuteNonQueryAsync(sql, new[] {DbQueryParameter.Create("Sequence", lastSequence), DbQueryParameter.Create("ContentId", contentId)}, cancellationToken);
			}
		}

		public async Task SetSequenceAsync(IDatabaseTransaction transaction, string name, int value, CancellationToken cancellationToken)
		{
			using (TraceScope.Begin())
			{
				// Upserts the counter: the update runs first, and a count of zero means no row has
				// that name yet. For example, setting "x" to 5 when "x" is absent updates nothing,
				// so the insert adds (x, 5); if "x" already exists, only its value changes.
				if (0 == await transaction.ExecuteNonQueryAsync("UPDATE Sequence SET Value = @Value WHERE Name = @Name", new[] {DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value)}, cancellationToken).ConfigureAwait(false))
				{
					await transaction.ExecuteNonQueryAsync("INSERT INTO Sequence (Name, Value) VALUES (@Name, @Value)", new[] {DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value)}, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
