/*
 * Reads settings and fixed keyed entities from the source database for migration. The settings
 * steps update a DynamicSettings passed by ref, because Set returns a new value that must replace
 * the caller's copy. Keyed changes cover two schemas: the Document schema's two standard folders
 * and the ComputerUsage schema's four standard groups, all of which must exist. A further helper
 * emits changes for the folders returned for a folder id that have no target id yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal partial class MigrationStartupService : IStartupService
{
    /// <summary>
    /// A missing or zero sequence value leaves the settings unchanged.
    /// </summary>
    private void UpdateSourceSettings(ref DynamicSettings settings, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.Get(25633), null))
        {
            var filesEndTime = databaseReader.GetSequenceValue(StringTable.Get(25623), cancellationToken);
            if (filesEndTime.HasValue && filesEndTime != 0)
            {
                settings = settings.Set(StringTable.Get(25601), filesEndTime.Value);
            }
        }
    }

    /// <summary>
    /// Returns without touching the settings when no servers are migrated. Otherwise it records the
    /// primary server on migrationInfo and stores the primary apart from the other servers.
    /// </summary>
    private void MigrateSettingsValues(MigrationInfo migrationInfo, ref DynamicSettings settings, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.Get(25723), null))
        {
            var tuple = SettingsServerMigration.MigrateSettings(databaseReader, stringProtector, migrationInfo, cancellationToken);
            var primaryServerId = tuple.Item1;
            SettingsServerDto[] values = tuple.Item2;
            if (!values.Any())
            {
                return;
            }

            migrationInfo.SetPrimaryServer(primaryServerId);
            // The primary server is found by mapping its source id to a target id; First throws if
            // no returned server has that id.
            var primaryServer = values.First(x => x.Id == migrationInfo.SourceServerIdToTargetServerIdMap[primaryServerId.Value]);
            var otherServers = values.Except(new[] { primaryServer }).ToArray();
            settings = settings.Set(StringTable.Get(25693), primaryServer);
            settings = settings.Set(StringTable.Get(25704), otherServers);
        }
    }

    /// <summary>
    /// Builds changes for the fixed entities that a schema requires, and returns an empty array for
    /// any other schema. A required key with no source row stops the whole migration with an
    /// exception that names the missing keys.
    /// </summary>
    private Change[] CollectKeyedChanges(string schemaName, ChangeLogSchema schema, Dictionary<int, int> targetIdBySourceId, Dictionary<int, int> groupIdMap, Dictionary<int, string> groupNames, Dictionary<string, int> groupIdsByName, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.Get(25670), null))
        {
            if (schemaName == ChangeLogSchemas.Document.Id.ToString())
            {
                var folderKeys = new[]
                {
                    DocumentFolderKeys.WebSites.ToString(), DocumentFolderKeys.Files.ToString()
                };
                var foldersById = databaseReader.GetFolders(folderKeys, cancellationToken)
                    .ToDictionary(x => x.FolderId);
                var keysWithoutData = folderKeys
                    .Where(key => foldersById.Values.All(x => x.Key != key))
                    .Select(DocumentFolderKeys.GetDisplayKeyFromKeyHash).ToArray();
                if (keysWithoutData.Any())
                {
                    throw new ManicTimeMigratorStopMigrateException(
                        StringTable.Get(26017) + string.Join(StringTable.Get(26024), keysWithoutData) + StringTable.Get(26029));
                }
                var result = new List<Change>();
                // The sequence and the counter start fresh here, so the ids of these changes count
                // up from 1 regardless of other calls.
                RandomSequence syncTag = null;
                var syncCount = 0;
                // Folders are emitted in the fixed key order, not in the order the reader returned
                // them.
                foreach (var folder in folderKeys.Select(key => foldersById.Values.First(x => x.Key == key)))
                {
                    TryProcessFolder(schemaName, folder.FolderId, targetIdBySourceId, foldersById, result, ref syncTag, ref syncCount);
                }
                return result.ToArray();
            }
            if (schemaName == ChangeLogSchemas.ComputerUsage.Id.ToString())
            {
                var groupKeys = new[]
                {
                    ComputerUsageKeys.Active.ToString(), ComputerUsageKeys.Away.ToString(), ComputerUsageKeys.SessionLocked.ToString(), ComputerUsageKeys.PowerOff.ToString()
                };
                var groupsById = databaseReader.GetGroups(groupKeys, cancellationToken)
                    .ToDictionary(x => x.GroupId);
                var keysWithoutData = groupKeys
                    .Where(key => groupsById.Values.All(x => x.Key != key))
                    .Select(ComputerUsageKeys.GetDisplayKeyFromKeyHash)
                    .ToArray();
                if (keysWithoutData.Any())
                {
                    throw new ManicTimeMigratorStopMigrateException(
                        StringTable.Get(26009) + string.Join(StringTable.Get(26024), keysWithoutData) + StringTable.Get(26029));
                }
                var result = new List<Change>();
                RandomSequence syncTag = null;
                var syncCount = 0;
                // Folders of the required groups are loaded only when they are not already mapped,
                // so they are available to TryProcessGroup.
                var newTargetFolderIds = groupsById.Values.Where(x => x.FolderId.HasValue)
                    .Select(x => x.FolderId.Value)
                    .Distinct()
                    .Where(x => !targetIdBySourceId.ContainsKey(x))
                    .ToArray();
                var foldersById = new Dictionary<int, SourceFolder>();
                if (newTargetFolderIds.Any())
                {
                    foldersById.AddRange(databaseReader.GetFolders(newTargetFolderIds, cancellationToken)
                        .ToDictionary(x => x.FolderId));
                }
                foreach (var group in groupKeys.Select(key => groupsById.Values.First(x => x.Key == key)))
                {
                    TryProcessGroup(schemaName, schema, group.GroupId, targetIdBySourceId, groupIdMap, groupNames,
                        groupsById, foldersById, result, groupIdsByName, ref syncTag, ref syncCount);
                }
                return result.ToArray();
            }
            return new Change[0];
        }
    }

    /// <summary>
    /// Emits folder changes for the folders returned for folderId that have no target id yet, and
    /// returns an empty array when all are mapped. syncTag and syncCount are passed by value, so
    /// the caller does not see how far they advanced.
    /// </summary>
    private Change[] CollectFolderTreeChanges(string schemaName, int folderId, Dictionary<int, int> targetIdBySourceId, RandomSequence syncTag, int syncCount, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.Get(25985), null))
        {
            var sourceFolders = databaseReader.GetFolders(folderId, cancellationToken)
                .ToArray();
            var newFolderIds = sourceFolders.Select(x => x.FolderId).Distinct().Where(x => !targetIdBySourceId.ContainsKey(x)).ToArray();
            if (!newFolderIds.Any())
            {
                return new Change[0];
            }
            var result = new List<Change>();
            foreach (var sourceFolder in sourceFolders)
            {
                // The lookup is rebuilt for each folder from the folders still unmapped, keeping
                // the first entry for a repeated id. A folder mapped by an earlier step is
                // therefore not emitted again.
                TryProcessFolder(schemaName, sourceFolder.FolderId, targetIdBySourceId,
                    sourceFolders.Where(x => !targetIdBySourceId.ContainsKey(x.FolderId)).GroupBy(x => x.FolderId).ToDictionary(x => x.Key, x => x.First()), result, ref syncTag, ref syncCount);
            }
            return result.ToArray();
        }
    }
}
