/*
 * Turns source-database documents into the target's types and the field-value dictionaries of the
 * migrated folders, groups and activities. The methods of SourceConversions are extension methods
 * that copy fields one to one. Source ids are swapped for target ids through the MigrationInfo
 * maps or the dictionaries the caller passes in. Most of them drop or null an id that has no
 * target entry. ToEntityValues is different: it needs every id to be mapped. SourceEntityValues
 * builds EntityValues by field name, and FromActivity returns null for an activity whose group or
 * group list was not migrated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timesheets;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>Each source document as the target keeps it.</summary>
    public static class SourceConversions
    {
        /// <summary>
        /// Only the controller name is carried over.
        /// </summary>
        public static LastActiveTagController ToLastActiveTagController(this SourceLastActiveTagController source) =>
            new LastActiveTagController { ControllerName = source.ControllerName };

        public static LastStopwatchTag ToLastStopwatchTag(this SourceLastStopwatchTag source) =>
            new LastStopwatchTag(source.LastTags, source.LastNotes);

        /// <summary>
        /// A null source list becomes an empty one, so the target always gets a list. Each pair is
        /// copied by key and value, in the same order.
        /// </summary>
        public static LastTimerDurations ToLastTimerDurations(this SourceLastTimerDurations source) =>
            new LastTimerDurations((source.LastTimerDurationList ?? new List<SourceLastDurationKeyValuePair>())
                .Select(pair => new LastDurationKeyValuePair(pair.Key, pair.Value)).ToList());

        /// <summary>
        /// The work tags and notes form one TagNoteCombination and the break tags and notes form a
        /// second one.
        /// </summary>
        public static LastPomodoroTag ToLastPomodoroTag(this SourceLastPomodoroTag source) =>
            new LastPomodoroTag(new TagNoteCombination(source.LastWorkTags, source.LastWorkNotes), new TagNoteCombination(source.LastBreakTags, source.LastBreakNotes));

        /// <summary>
        /// The source's TagGroups become the target's Tags; notes and key are copied unchanged.
        /// </summary>
        public static TagShortcut ToTagShortcut(this SourceTagShortcut source) =>
            new TagShortcut { Tags = source.TagGroups, Notes = source.Notes, Key = source.Key };

        /// <summary>
        /// Groups become Tags. PinIndex is carried over so that the pinned tags keep their order.
        /// </summary>
        public static PinnedTag ToPinnedTag(this SourcePinnedTag source) =>
            new PinnedTag { Tags = source.Groups, Notes = source.Notes, IsBillable = source.IsBillable, IsApproved = source.IsApproved, PinIndex = source.PinIndex };

        /// <summary>A timesheet; its selected timelines (source ids) become the keys of the migrated timelines.</summary>
        public static Timesheet ToTimesheet(this SourceTimeSheet source, MigrationInfo info) => new Timesheet
        {
            Name = source.Name,
            Filter = source.Filter,
            UseTimeFormat = source.UseTimeFormat,
            DateRange = source.DateRangeViewSave?.DateRangeType.ToString(),
            Timelines = (source.TimelineSelectViewSave?.SelectedTimelines ?? new string[0])
                .Select(id => int.TryParse(id, out var sourceId) && info.SourceTimelineIdToTargetTimelineMap.TryGetValue(sourceId, out var view) ? view.TimelineKey : null)
                .Where(key => key != null).ToArray()
        };

        /// <summary>
        /// The name falls back to the key when it is null: Name null and Key "x" gives "x". A null
        /// Cls becomes 0. The display order comes from the caller, and the group starts with an
        /// empty statistics array.
        /// </summary>
        public static StatisticsGroupDto ToStatisticsGroup(this SourceDbStatisticsGroup source, int displayOrder) =>
            new StatisticsGroupDto(source.Name ?? source.Key, source.Cls ?? 0, displayOrder, null, null, new StatisticsDto[0]);

        /// <summary>
        /// ServerSettings is set only when the source names a server and that id is in
        /// SourceServerIdToTargetServerIdMap. For example, source server 3 mapped to 7 gives
        /// ServerTagSourceSettings(7). An unmapped server, or no server, leaves the setting null.
        /// </summary>
        public static TagSourceInstance ToTagSourceInstance(this SourceTagSourceInstanceDocument source, MigrationInfo info) => new TagSourceInstance
        {
            ServiceProviderId = source.ServiceProviderId,
            Name = source.Name,
            StartingTags = source.StartingTags,
            IsApprovedTagSource = source.IsApprovedTagSource,
            SerializedSettings = source.SerializedSettings,
            ServerSettings = source.ServerId.HasValue && info.SourceServerIdToTargetServerIdMap.TryGetValue(source.ServerId.Value, out var serverId)
                ? new ServerTagSourceSettings(serverId) : null
        };

        /// <summary>A tag source's cached tag combinations; the list is keyed to the migrated tag source.</summary>
        public static TagCombinationListDto ToTagCombinationList(this SourceTagSourceInstanceCacheDocument source, int tagSourceInstanceId) => new TagCombinationListDto
        {
            Timestamp = tagSourceInstanceId.ToString(),
            TagCombinations = (source.Tags ?? new SourceTagSourceItem[0]).Select(item => new TagCombinationDto(item.Tags, item.Notes)).ToArray()
        };

        /// <summary>
        /// Every id in source.GroupIds must already be in groupIds, because the indexer throws
        /// KeyNotFoundException for a missing one. The target ids keep the source's order.
        /// </summary>
        public static EntityValues ToEntityValues(this SourceGroupList source, Dictionary<int, int> groupIds) => new EntityValues
        {
            { "GroupIds", source.GroupIds.Select(id => groupIds[id]).ToArray() },
            { "Color", source.Color }
        };
    }

    /// <summary>The field values of the migrated folders, groups and activities.</summary>
    public static class SourceEntityValues
    {
        /// <summary>
        /// Copies the folder's display name, colour and key under the target field names.
        /// </summary>
        public static EntityValues FromFolder(string sourceServer, SourceFolder folder) => new EntityValues
        {
            { "Name", folder.DisplayName }, { "Color", folder.Color }, { "Key", folder.Key }
        };

        /// <summary>
        /// Key falls back to the display name when it is null. FolderId is null both when the group
        /// has no folder and when its folder is not in folderIds.
        /// </summary>
        public static EntityValues FromGroup(string sourceServer, SourceGroup group, Dictionary<int, int> folderIds) => new EntityValues
        {
            { "Name", group.DisplayName }, { "Color", group.Color }, { "Key", group.Key ?? group.DisplayName }, { "TextData", group.TextData },
            { "FolderId", group.FolderId.HasValue && folderIds.TryGetValue(group.FolderId.Value, out var folderId) ? folderId : (int?)null }
        };

        /// <summary>An activity with its group or group list, or null when that did not migrate.</summary>
        public static EntityValues FromActivity(string sourceServer, SourceActivity activity, Dictionary<int, string> titles,
            Dictionary<int, int> groupIds, Dictionary<int, int> groupListIds, Dictionary<int, int> activityIds)
        {
            // These defaults are read only when the matching source id has a value, so 0 is never
            // written as a real id.
            int groupId = 0, groupListId = 0;
            // && binds tighter than ||, so null is returned when a present group id is unmapped or
            // a present group list id is unmapped. An activity with neither id still migrates.
            if (activity.GroupId.HasValue && !groupIds.TryGetValue(activity.GroupId.Value, out groupId) ||
                activity.GroupListId.HasValue && !groupListIds.TryGetValue(activity.GroupListId.Value, out groupListId))
                return null;
            // A missing display name falls back to the title stored for the group.
            // GetValueOrDefault gives null when there is no title or no group.
            var values = new EntityValues
            {
                { "Name", activity.DisplayName ?? (activity.GroupId.HasValue ? titles.GetValueOrDefault(activity.GroupId.Value) : null) },
                { "StartTime", activity.StartTime }, { "EndTime", activity.EndTime },
                { "GroupId", activity.GroupId.HasValue ? groupId : (int?)null }, { "GroupListId", activity.GroupListId.HasValue ? groupListId : (int?)null }
            };
            // Values taken from the text data are applied last through the indexer, so they
            // replace any entry already set under the same key.
            foreach (var value in SourceEntityTextDataHelper.GetMappedValuesFromTextData(activity.TextData, activityIds))
                values[value.Key] = value.Value;
            return values;
        }
    }
}
