using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
	public partial class TargetCoreDatabase
	{
		private string databaseId;

		public TargetCoreDatabase(SqlDocumentDatabase docDb, ISqlTimelineDatabaseProvider sqlTimelineDatabases)
		{
			this.docDb = docDb;
			this.sqlTimelineDatabases = sqlTimelineDatabases;
			docDb.Configure(DocumentConfiguration.Create<ChangeLogDto>().WithUniqueKey(x => x.Id, key => key));
			docDb.Configure(DocumentConfiguration.Create<ViewTimeline>().WithUniqueKey(x => x.LastChangeLogKey, key => key));
		}

		/// <summary>Records the source's version and gives the migrated database its id.</summary>
		public async Task InitializeAsync(IDatabaseTransaction transaction, int databaseVersion, CancellationToken cancellationToken)
		{
			databaseId = Guid.NewGuid().ToString();
			foreach (var value in new Dictionary<string, object> { { "DatabaseId", databaseId }, { "SourceDatabaseVersion", databaseVersion } })
				await transaction.ExecuteNonQueryAsync("INSERT OR REPLACE INTO DatabaseInfo (Name, Value) VALUES (@Name, @Value)",
					new[] { DbQueryParameter.Create("Name", value.Key), DbQueryParameter.Create("Value", value.Value) }, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>A timeline's last content id, kept as its named sequence so that new content continues after it.</summary>
		public Task AddApplicationLogValue(IDatabaseTransaction transaction, string name, int value, CancellationToken cancellationToken) =>
			SetSequenceAsync(transaction, name, value, cancellationToken);

		/// <summary>The view timeline of a source timeline: a new id, the change log of its key, and where it came from.</summary>
		private bool EnsureStepConfiguration(SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo,
			out string uuid, out string changeLogKey, out string clientId, out Dictionary<string, object> additionalInfo)
		{
			uuid = Guid.NewGuid().ToString();
			changeLogKey = timelineKey;
			clientId = databaseId;
			additionalInfo = new Dictionary<string, object> { { "SourceTimelineId", sourceTimeline.TimelineId }, { "SourceKey", sourceTimeline.Key } };
			return true;
		}
	}
}
