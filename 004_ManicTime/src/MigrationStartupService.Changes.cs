/*
 * Turns source activities into change records for a target change log, adding group lists and
 * groups on demand so that each is handled before the activity change that uses it. Referenced
 * entities that have no target id yet are loaded in batches first. The Try helpers then emit
 * changes, record source-to-target ids in the shared dictionaries and remove processed entries
 * from the loaded sets, so an entity handled earlier is recognised through its id map on a later
 * call. The random sequence and the id counter are passed by ref, so numbering continues across
 * all helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.EntityHashes;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal partial class MigrationStartupService : IStartupService
{
    private Change[] CollectChanges(
        string sourceServer,
        ChangeLogSchema schema,
        SourceActivity[] sourceActivities,
        Dictionary<int, int> folderIds,
        Dictionary<int, int> groupIds,
        Dictionary<int, int> groupListIds,
        Dictionary<int, string> titles,
        Dictionary<string, int> groupHashes,
        Dictionary<string, int> groupListHashes,
        Dictionary<int, int> activityIds,
        RandomSequence randomSequence,
        int maxInitId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only group lists that are not yet mapped are fetched. Ids the reader does not return are
        // logged as failures, and activities that use them are skipped later, because
        // TryProcessActivity finds neither a loaded list nor a mapped one.
        var activityGroupListIds = sourceActivities.Where(x => x.GroupListId.HasValue)
            .Select(x => x.GroupListId.Value).Distinct()
            .Where(x => !groupListIds.ContainsKey(x)).ToArray();
        var groupLists = new Dictionary<int, SourceGroupList>();
        if (activityGroupListIds.Any())
        {
            databaseReader.GetGroupLists(activityGroupListIds, cancellationToken)
                .Each(groupList => groupLists.Add(groupList.GroupListId, groupList));
            var missingIds = activityGroupListIds.Where(x => !groupLists.ContainsKey(x)).ToArray();
            if (missingIds.Any())
            {
                Log.Fail(
                    $"SourceTimelineMigrator.ReadEntities, Unable to find appications {string.Join(", ", missingIds)} from group list");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Groups are gathered both from the activities and from the members of the group lists
        // just loaded, so that list processing finds its groups already loaded.
        var activityGroupIds = sourceActivities.Where(x => x.GroupId.HasValue).Select(x => x.GroupId.Value)
            .Concat(groupLists.Values.SelectMany(item => item.GroupIds)).Distinct()
            .Where(x => !groupIds.ContainsKey(x)).ToArray();
        var sourceGroups = new Dictionary<int, SourceGroup>();
        if (activityGroupIds.Any())
        {
            databaseReader.GetGroups(activityGroupIds, cancellationToken)
                .Each(group => sourceGroups.Add(group.GroupId, group));
            var missingIds = activityGroupIds.Where(x => !sourceGroups.ContainsKey(x)).ToArray();
            if (missingIds.Any())
            {
                Log.Fail(
                    $"SourceTimelineMigrator.ReadEntities, Unable to find groups {string.Join(", ", missingIds)}");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Folders are taken only from newly loaded groups; groups that are already mapped need no
        // folder lookup.
        var groupFolderIds = sourceGroups.Values.Where(x => x.FolderId.HasValue).Select(x => x.FolderId.Value)
            .Distinct().Where(x => !folderIds.ContainsKey(x)).ToArray();
        var sourceFolders = new Dictionary<int, SourceFolder>();
        if (groupFolderIds.Any())
        {
            databaseReader.GetFolders(groupFolderIds, cancellationToken)
                .Each(folder => sourceFolders.Add(folder.FolderId, folder));
            var missingIds = groupFolderIds.Where(x => !sourceFolders.ContainsKey(x)).ToArray();
            if (missingIds.Any())
            {
                Log.Fail(
                    $"SourceTimelineMigrator.ReadEntities, Unable to find folders {string.Join(", ", missingIds)}");
            }
        }

        var changes = new List<Change>();
        foreach (var sourceActivity in sourceActivities)
        {
            // An activity whose group or group list cannot be resolved gets no change of its own.
            if (sourceActivity.GroupId.HasValue &&
                !TryProcessGroup(sourceServer, schema, sourceActivity.GroupId.Value, folderIds, groupIds, titles,
                    sourceGroups, sourceFolders, changes, groupHashes, ref randomSequence, ref maxInitId))
            {
                continue;
            }

            if (sourceActivity.GroupListId.HasValue &&
                !TryProcessActivity(sourceServer, schema, sourceActivity.GroupListId.Value, folderIds, groupIds,
                    groupListIds, titles, groupLists, sourceGroups, sourceFolders, changes, groupHashes,
                    groupListHashes, ref randomSequence, ref maxInitId))
            {
                continue;
            }

            // FromActivity may return null; the activity then produces no change, while any group
            // and list changes already added for it remain.
            var entityValues = SourceEntityValues.FromActivity(sourceServer, sourceActivity, titles, groupIds,
                groupListIds, activityIds);
            if (entityValues == null)
            {
                continue;
            }

            // Each change takes the next random sequence value and the next id after maxInitId;
            // for example, maxInitId 40 gives id 41.
            randomSequence = randomSequence.Next();
            var change = Change.Create(randomSequence, EntityTypes.Activity, ++maxInitId, entityValues);
            changes.Add(change);
            // Source-to-target activity ids are recorded only for the Application schema.
            if (schema.Info.Name == ChangeLogSchemas.Application.Info.Name)
            {
                activityIds[sourceActivity.ActivityId] = change.EntityId;
            }
        }

        return changes.ToArray();
    }

    /// <summary>
    /// Resolves one source group list to a target id. It processes the list's member groups first,
    /// then reuses an existing target list with the same members instead of creating a duplicate.
    /// </summary>
    private bool TryProcessActivity(
        string sourceServer,
        ChangeLogSchema schema,
        int sourceId,
        Dictionary<int, int> folderIds,
        Dictionary<int, int> groupIds,
        Dictionary<int, int> groupListIds,
        Dictionary<int, string> titles,
        Dictionary<int, SourceGroupList> groupLists,
        Dictionary<int, SourceGroup> groups,
        Dictionary<int, SourceFolder> folders,
        List<Change> list,
        Dictionary<string, int> groupHashes,
        Dictionary<string, int> groupListHashes,
        ref RandomSequence randomSequence,
        ref int maxId)
    {
        // A list that is not loaded was either processed earlier and removed, or was missing from
        // the source; only the first case counts as success.
        if (!groupLists.TryGetValue(sourceId, out var sourceGroupList))
        {
            return groupListIds.ContainsKey(sourceId);
        }

        // A failing member group stops the list and no list change is added, but changes already
        // added for earlier members stay in the list.
        foreach (var groupId in sourceGroupList.GroupIds)
        {
            if (!TryProcessGroup(sourceServer, schema, groupId, folderIds, groupIds, titles, groups, folders, list,
                    groupHashes, ref randomSequence, ref maxId))
            {
                return false;
            }
        }

        var entityValues = sourceGroupList.ToEntityValues(groupIds);
        // The key is the int array from the schema's GroupList key field joined with commas, so
        // [5, 9] gives "5,9". A match in groupListHashes maps this list to the existing target id.
        var groupListKey = string.Join(",",
            entityValues.GetValue<int[]>(schema.Entities[EntityTypes.GroupList].KeyField));
        if (groupListHashes.ContainsKey(groupListKey))
        {
            var value = groupListHashes[groupListKey];
            groupLists.Remove(sourceGroupList.GroupListId);
            groupListIds[sourceGroupList.GroupListId] = value;
            return true;
        }

        randomSequence = randomSequence.Next();
        var groupListChange = Change.Create(randomSequence, EntityTypes.GroupList, ++maxId, entityValues);
        list.Add(groupListChange);
        // Registering the key lets a later list with the same groups reuse this one.
        groupListHashes[groupListKey] = groupListChange.EntityId;
        groupLists.Remove(sourceGroupList.GroupListId);
        groupListIds[sourceGroupList.GroupListId] = groupListChange.EntityId;
        return true;
    }

    /// <summary>
    /// Emits one change for a loaded folder and maps its source id to the new entity id. A folder
    /// that is not loaded succeeds only if it is already mapped.
    /// </summary>
    private static bool TryProcessFolder(
        string sourceServer,
        int sourceId,
        Dictionary<int, int> folderIds,
        Dictionary<int, SourceFolder> folders,
        List<Change> list,
        ref RandomSequence randomSequence,
        ref int maxId)
    {
        if (!folders.TryGetValue(sourceId, out var sourceFolder))
        {
            return folderIds.ContainsKey(sourceId);
        }

        randomSequence = randomSequence.Next();
        var folderChange = Change.Create(randomSequence, EntityTypes.Folder, ++maxId,
            SourceEntityValues.FromFolder(sourceServer, sourceFolder));
        list.Add(folderChange);
        // Removing the folder makes a repeat call for the same folder take the already-mapped
        // branch.
        folders.Remove(sourceFolder.FolderId);
        folderIds[sourceFolder.FolderId] = folderChange.EntityId;
        return true;
    }

    /// <summary>
    /// Builds an index entry from the value of the entity type's key field, or returns null when
    /// that type has no key field.
    /// </summary>
    public static EntityKeyItem BuildEntityKey(Change entity, ChangeLogSchema schema)
    {
        var keyField = schema.Entities[entity.EntityType].KeyField;
        if (keyField != null)
        {
            return new EntityKeyItem(entity.EntityType, FormatValue(entity.Values.GetValue<object>(keyField)),
                entity.Uid.ToString(), entity.EntityId);
        }

        return null;
    }

    /// <summary>
    /// Converts a key value to text through its client hash value.
    /// </summary>
    private static string FormatValue(object value)
    {
        return value.ToClientHashValue().ToString();
    }
}
