/*
 * Reads timelines, tags, groups, group lists, activities, statistics, timesheets, tag shortcuts
 * and JSON settings from the source database and returns them as typed objects. Every public
 * method opens its own connection from the stored connection string through OpenConnection, wraps
 * its work in a TraceScope, and checks cancellation once before querying. Methods that return
 * IEnumerable are iterators, so no connection is opened and no query runs until enumeration
 * starts, and the connection stays open until enumeration ends or the enumerator is disposed. Rows
 * are mapped either by Query<T> on column aliases taken from each type's Alias members, or by
 * passing the open reader to the type's constructor. The connection string is the only state the
 * methods share.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.Database;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Built once by the constructor and never changed; each method opens a fresh connection
        /// from it, and GetActivities hands it to SourceActivityBuilder so activities are read from
        /// the same database with the same password.
        /// </summary>
        private readonly string connectionString;

        /// <summary>
        /// Only builds the connection string; no connection is opened here, so a wrong path or
        /// password first fails when a query method or AssertPassword runs.
        /// </summary>
        public SourceDatabaseReader(string databasePath, string databasePassword)
        {
            // DbConnectionStringBuilder quotes values that contain separators such as ';', so the
            // whole path stays a single Data Source entry.
            var builder = new System.Data.Common.DbConnectionStringBuilder { ["Data Source"] = databasePath };
            // The Password key is added only for a non-null, non-empty password; otherwise the
            // string holds Data Source alone.
            if (!string.IsNullOrEmpty(databasePassword))
                builder["Password"] = databasePassword;
            connectionString = builder.ConnectionString;
        }

        /// <summary>
        /// Not an iterator, so it runs at the call and disposes the connection before returning;
        /// the settings row with id 1 holds JSON, and the result is null when the query yields no
        /// value.
        /// </summary>
        public SourceDatabaseSettings GetDatabaseSettings(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying settings");
            using var connection = OpenConnection(cancellationToken);

            // The check comes after the connection is opened, so a cancellation requested while
            // opening is observed here before any SQL runs.
            cancellationToken.ThrowIfCancellationRequested();

            var sql = @"SELECT value FROM settings WHERE id = 1";
            var value = connection.ExecuteScalar<string>(sql);
            return value == null ? null : JsonConvert.DeserializeObject<SourceDatabaseSettings>(value);
        }

        /// <summary>
        /// Returns only timelines joined to a view row with ISSELECTED = 1, ordered by id; a
        /// timeline with no selected view is skipped, and one with several selected views is
        /// yielded once per such row.
        /// </summary>
        public IEnumerable<SourceTimeline> GetTimelines(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying timelines");
            using var connection = OpenConnection(cancellationToken);

            // Inside an iterator this check runs on the first MoveNext, not when GetTimelines is
            // called; later rows are not checked again here.
            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
	                T0.ID AS {SourceTimeline.Alias.Id},
	                T0.COID AS {SourceTimeline.Alias.Key},
	                T1.NAME AS {SourceTimeline.Alias.Name},
	                T0.TIMEZONE AS {SourceTimeline.Alias.TimeZone}
                FROM TIMELINEBASE T0
                INNER JOIN TIMELINEVIEW T1 ON T1.T = T0.ID AND T1.ISSELECTED = 1
                ORDER BY {SourceTimeline.Alias.Id}
            ";

            foreach (var timeline in connection.Query<SourceTimeline>(sql))
            {
                yield return timeline;
            }
        }

        /// <summary>
        /// Lists the live tags of one timeline together with their group membership, ordered by
        /// group id and then by order within the group. Because of the join to GROUPITEMS, a tag in
        /// several groups is yielded once per group. Rows with STATUS other than 0 and TYPE 0 or 99
        /// are excluded; TYPE 99 rows are the ones GetTagShortcuts reads.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int timelineId, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying folders");

            cancellationToken.ThrowIfCancellationRequested();

            // Aliases are literal names here, unlike the other queries, so they must match the
            // property names of SourceFolder. Name falls back to GroupId joined with GroupsOrder
            // when the trimmed DATA is blank. GroupKey joins the group's KEY and TABLENAME.
            const string sql = @"
                    SELECT
                        T0.ID                                       AS Id,
                        T0.COID                                     AS [Key],
                        T0.ATTRIBUTES                               AS Attributes,
                        T0.DATA                                     AS Data,
                        T1.GROUPID                                  AS GroupId,
                        (''|| T2.KEY || '' || T2.TABLENAME  || '')  AS GroupKey,
                        T1.GROUPSORDER                              AS SortOrder,
                        CASE TRIM(T0.DATA)
                          WHEN '' THEN (''|| T1.GROUPID || '' || T1.GROUPSORDER )
                          ELSE TRIM(T0.DATA)
                        END AS Name
                    FROM ACTIVITYTAGS T0

                    INNER JOIN GROUPITEMS T1 on T1.T = T0.ID AND T1.T1 = ?
                    INNER JOIN GROUPBASE T2 ON T2.ID = T1.GROUPID

                    WHERE T0.STATUS = 0
                        AND NOT T0.TYPE IN (0,99)
                    ORDER BY T1.GROUPID, T1.GROUPSORDER
                ";

            // The anonymous object supplies timelineId as the value for the single ? placeholder
            // in the GROUPITEMS join.
            foreach (var folder in connection.Query<SourceFolder>(sql, new { timelineId }))
            {
                yield return folder;
            }
        }

        /// <summary>
        /// Looks up live tags by id. Ids with no matching row are simply absent, a repeated id
        /// yields one row because of IN, and results come back in id order whatever the input
        /// order. Columns the table does not supply are selected as NULL so SourceFolder(reader)
        /// finds every column it reads.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int[] folderIds, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            // folderIds.Length is read here, inside the iterator, so a null array throws on the
            // first MoveNext rather than at the call.
            using var progress = TraceScope.Begin($"Querying {folderIds.Length} folder(s)");

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
                    T0.ID AS {SourceFolder.Alias.Id},
                    T0.COID AS {SourceFolder.Alias.Key},
                    T0.ATTRIBUTES AS {SourceFolder.Alias.Attributes},
                    T0.DATA AS {SourceFolder.Alias.Data},
                    T0.TYPE AS {SourceFolder.Alias.Type},
                    NULL AS {SourceFolder.Alias.GroupList},
                    NULL AS {SourceFolder.Alias.Name},
                    NULL AS {SourceFolder.Alias.SortOrder},
                    NULL AS {SourceFolder.Alias.ParentKey},
                    NULL AS {SourceFolder.Alias.ParentName}
                FROM ACTIVITYTAGS T0
                WHERE T0.STATUS = 0
	                AND T0.ID IN ?
                    AND NOT T0.TYPE IN (0,99)
                ORDER BY T0.ID
            ";

            // The reader is declared after the connection, so it is disposed first when
            // enumeration ends.
            using var reader = connection.ExecuteReader(sql, new { folderIds });
            while (reader.Read())
            {
                yield return new SourceFolder(reader);
            }
        }

        /// <summary>
        /// Same columns and filters as the id overload, but matched on COID and ordered by COID, so
        /// the order follows the keys rather than the ids.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(string[] folderKeys, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin($"Querying {folderKeys.Length} folder(s)");

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
                    T0.ID AS {SourceFolder.Alias.Id},
                    T0.COID AS {SourceFolder.Alias.Key},
                    T0.ATTRIBUTES AS {SourceFolder.Alias.Attributes},
                    T0.DATA AS {SourceFolder.Alias.Data},
                    T0.TYPE AS {SourceFolder.Alias.Type},
                    NULL AS {SourceFolder.Alias.GroupList},
                    NULL AS {SourceFolder.Alias.Name},
                    NULL AS {SourceFolder.Alias.SortOrder},
                    NULL AS {SourceFolder.Alias.ParentKey},
                    NULL AS {SourceFolder.Alias.ParentName}
                FROM ACTIVITYTAGS T0
                WHERE T0.STATUS = 0
                    AND T0.COID IN ?
                    AND NOT T0.TYPE IN (0,99)
                ORDER BY T0.COID
            ";

            using var reader = connection.ExecuteReader(sql, new { folderKeys });
            while (reader.Read())
            {
                yield return new SourceFolder(reader);
            }
        }

        /// <summary>
        /// Looks up groups by id, skipping the group whose KEY is 'EMPTY' even when its id is
        /// requested. GroupList and ParentKey are selected as NULL so SourceGroup(reader) has those
        /// columns.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin($"Querying {groupIds.Length} group(s)");

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
                    T0.ID AS {SourceGroup.Alias.Id},
                    T0.KEY AS {SourceGroup.Alias.Key},
                    T0.ATTRIBUTES AS {SourceGroup.Alias.Attributes},
                    T0.CLASSCONFIG AS {SourceGroup.Alias.ClassConfig},
                    T0.PLUGIN AS {SourceGroup.Alias.Plugin},
                    NULL AS {SourceGroup.Alias.GroupList},
                    NULL AS {SourceGroup.Alias.ParentKey}
                FROM GROUPBASE T0
	                WHERE T0.ID IN ?
                    AND T0.KEY <> 'EMPTY'
                ORDER BY T0.ID
            ";

            using var reader = connection.ExecuteReader(sql, new { groupIds });
            while (reader.Read())
            {
                yield return new SourceGroup(reader);
            }
        }

        /// <summary>
        /// Key-based version of the group lookup, ordered by KEY; passing 'EMPTY' among the keys
        /// yields nothing for it.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin($"Querying {groupKeys.Length} group(s)");

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
                    T0.ID AS {SourceGroup.Alias.Id},
                    T0.KEY AS {SourceGroup.Alias.Key},
                    T0.ATTRIBUTES AS {SourceGroup.Alias.Attributes},
                    T0.CLASSCONFIG AS {SourceGroup.Alias.ClassConfig},
                    T0.PLUGIN AS {SourceGroup.Alias.Plugin},
                    NULL AS {SourceGroup.Alias.GroupList},
                    NULL AS {SourceGroup.Alias.ParentKey}
                FROM GROUPBASE T0
                WHERE T0.KEY IN ?
                    AND T0.KEY <> 'EMPTY'
                ORDER BY T0.KEY
            ";

            using var reader = connection.ExecuteReader(sql, new { groupKeys });
            while (reader.Read())
            {
                yield return new SourceGroup(reader);
            }
        }

        /// <summary>
        /// Reads group lists by id in id order; unlike the group queries no key is excluded, and
        /// ids with no row are just missing from the result.
        /// </summary>
        public IEnumerable<SourceGroupList> GetGroupLists(int[] groupListIds, CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin($"Querying {groupListIds.Length} grouplist(s)");

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"
                SELECT
                    T0.ID AS {SourceGroupList.Alias.Id},
                    T0.KEY AS {SourceGroupList.Alias.Key},
                    T0.ATTRIBUTES AS {SourceGroupList.Alias.Attributes},
                    T0.CLASSCONFIG AS {SourceGroupList.Alias.ClassConfig}
                FROM GROUPLISTBASE T0
                WHERE T0.ID IN ?
                ORDER BY T0.ID
            ";

            using var reader = connection.ExecuteReader(sql, new { groupListIds });
            while (reader.Read())
            {
                yield return new SourceGroupList(reader);
            }
        }

        /// <summary>
        /// Runs at the call, not lazily. Each timeline has its own activity table named from the
        /// id, so timelineId 7 counts rows of ACTIVITY_TL7; being an int, the id only puts digits
        /// or a minus sign into the SQL text.
        /// </summary>
        public int CountActivities(int timelineId, CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying activities count");
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"SELECT COUNT(*) FROM ACTIVITY_TL{timelineId}";

            return connection.ExecuteScalar<int>(sql);
        }

        /// <summary>
        /// SourceActivityBuilder owns both the query and the row parsing; this method only drives
        /// the reader. The token goes to Parse as well, so cancellation can be observed per row,
        /// and the reader is disposed when enumeration ends.
        /// </summary>
        public IEnumerable<SourceActivity> GetActivities(int timelineId, CancellationToken cancellationToken)
        {
            var builder = new SourceActivityBuilder(timelineId, connectionString);
            using var reader = builder.CreateReader(cancellationToken);
            while (reader.Read())
            {
                yield return builder.Parse(reader, cancellationToken);
            }
        }

        /// <summary>
        /// Opens and immediately disposes a connection; it returns normally only when
        /// OpenConnection and the cancellation check both complete without throwing.
        /// </summary>
        public void AssertPassword(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Streams every GROUPSTATISTICS row ordered by timeline, group type, group id and period.
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GetGroupStatistics(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying statistics");

            cancellationToken.ThrowIfCancellationRequested();

            // A const interpolated string needs every Alias member used here to be a string
            // constant. Id joins timelineid, grouptype and groupid as text with no separator, then
            // '-' and the period; timeline 1, type 2 and group 34 give '1234-' followed by the
            // period.
            const string sql = $@"
                SELECT g.timelineid AS {SourceDbGroupStatistics.Alias.TimelineId}
                     , (CAST(g.timelineid AS text) || CAST(g.groupType AS text) || CAST(g.groupId AS text) || '-' || (g.period)) AS {SourceDbGroupStatistics.Alias.Id}
                     , g.grouptype AS {SourceDbGroupStatistics.Alias.GroupType}
                     , g.groupid AS {SourceDbGroupStatistics.Alias.GroupId}
                     , g.period As {SourceDbGroupStatistics.Alias.Period}
                     , g.duration AS {SourceDbGroupStatistics.Alias.Duration}

                FROM GROUPSTATISTICS g
                ORDER BY g.timelineId ASC, g.grouptype ASC, g.groupid ASC, g.period ASC
            ";

            foreach (var statistics in connection.Query<SourceDbGroupStatistics>(sql))
            {
                yield return statistics;
            }

        }

        /// <summary>
        /// Runs the same STATISTICS query as GetStatistics, mapped to SourceDbTopStatistics through
        /// its Alias constants instead of literal names.
        /// </summary>
        public IEnumerable<SourceDbTopStatistics> GetTopStatistics(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying statistics");

            cancellationToken.ThrowIfCancellationRequested();

            const string sql = $@"
                SELECT s.statisticsId As {SourceDbTopStatistics.Alias.Id}
                     , s.type AS {SourceDbTopStatistics.Alias.Type}
                     , s.period as {SourceDbTopStatistics.Alias.Period}
                     , s.value AS {SourceDbTopStatistics.Alias.Value}

                FROM STATISTICS s
                ORDER BY s.statisticsId ASC
            ";

            foreach (var statistics in connection.Query<SourceDbTopStatistics>(sql))
            {
                yield return statistics;
            }
        }

        /// <summary>
        /// Reads every GROUPBASE row ordered by key; unlike GetGroups it does not skip the 'EMPTY'
        /// group.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> GetGroupStatisticsGroup(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying groups");

            cancellationToken.ThrowIfCancellationRequested();

            const string sql = $@"
                SELECT g.id AS {SourceDbGroupStatisticsGroup.Alias.Id}
                     , g.key AS {SourceDbGroupStatisticsGroup.Alias.Key}
                     , g.attributes AS {SourceDbGroupStatisticsGroup.Alias.Attributes}
                FROM GROUPBASE g
                ORDER BY g.key ASC
            ";

            foreach (var group in connection.Query<SourceDbGroupStatisticsGroup>(sql))
            {
                yield return group;
            }
        }

        /// <summary>
        /// Aliases are literal here, so Id, Type, Period and Value must match the property names of
        /// SourceDbStatistics.
        /// </summary>
        public IEnumerable<SourceDbStatistics> GetStatistics(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying statistics");

            cancellationToken.ThrowIfCancellationRequested();

            const string sql = @"
                SELECT s.statisticsId AS Id
                     , s.type AS Type
                     , s.period AS Period
                     , s.value AS Value
                FROM STATISTICS s
                ORDER BY s.statisticsId ASC";

            foreach (var statistics in connection.Query<SourceDbStatistics>(sql))
            {
                yield return statistics;
            }
        }

        /// <summary>
        /// Same GROUPBASE query as GetGroupStatisticsGroup, mapped to SourceDbStatisticsGroup.
        /// </summary>
        public IEnumerable<SourceDbStatisticsGroup> GetStatisticsGroups(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying groups");

            cancellationToken.ThrowIfCancellationRequested();

            const string sql = $@"
                SELECT g.id AS {SourceDbStatisticsGroup.Alias.Id}
                     , g.key AS {SourceDbStatisticsGroup.Alias.Key}
                     , g.attributes AS {SourceDbStatisticsGroup.Alias.Attributes}
                FROM GROUPBASE g
                ORDER BY g.key ASC
            ";

            foreach (var group in connection.Query<SourceDbStatisticsGroup>(sql))
            {
                yield return group;
            }
        }

        /// <summary>
        /// Unlike GetTimelines there is no ISSELECTED filter, so a timeline is yielded once per
        /// view row, carrying its attributes and data dictionary.
        /// </summary>
        public IEnumerable<SourceTimeSheet> GetTimesheets(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying timesheet entries");

            cancellationToken.ThrowIfCancellationRequested();

            const string sql = $@"
                SELECT
                    tb.ID AS {SourceTimeSheet.Alias.Id},
                    tb.COID AS {SourceTimeSheet.Alias.Key},
                    tv.NAME AS {SourceTimeSheet.Alias.Name},
                    tb.TIMEZONE AS {SourceTimeSheet.Alias.TimeZone},
                    tb.ATTRIBUTES as {SourceTimeSheet.Alias.Attributes},
                    tb.DATADICT as {SourceTimeSheet.Alias.DataDictionary}
                FROM TIMELINEBASE tb
                INNER JOIN TIMELINEVIEW tv ON tv.T = tb.ID
                ORDER BY {SourceTimeSheet.Alias.Id}
            ";

            foreach (var timeSheet in connection.Query<SourceTimeSheet>(sql))
            {
                yield return timeSheet;
            }
        }

        /// <summary>
        /// Reads TYPE 99 tag rows, the ones every GetFolders overload excludes, ordered by key; no
        /// STATUS filter is applied here.
        /// </summary>
        public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
        {
            using var connection = OpenConnection(cancellationToken);
            using var progress = TraceScope.Begin("Querying tag shortcuts");

            cancellationToken.ThrowIfCancellationRequested();


            const string sql = $@"
                SELECT
	                tb.COID as {SourceTagShortcut.Alias.Key},
	                tb.DATA as {SourceTagShortcut.Alias.Data}
                FROM ACTIVITYTAGS tb
                WHERE TYPE=99
                ORDER BY {SourceTagShortcut.Alias.Key}
            ";

            foreach (var sourceTagShortcut in connection.Query<SourceTagShortcut>(sql))
            {
                yield return sourceTagShortcut;
            }
        }

        /// <summary>
        /// The 'pinboard' settings row holds a JSON document that is turned into an array by
        /// ToPinnedTags; the result is null when the query yields no value.
        /// </summary>
        public SourcePinnedTag[] GetPinnedTags(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying pinned tags");
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"SELECT value FROM settings WHERE id = 'pinboard'";
            var value = connection.ExecuteScalar<string>(sql);

            return value == null ? null : JsonConvert.DeserializeObject<SourcePinnedTagsDocument>(value).ToPinnedTags();
        }

        /// <summary>
        /// Reads the 'clock_control_setting' JSON row; runs at the call and returns null when the
        /// query yields no value.
        /// </summary>
        public SourceLastActiveTagController GetLastActiveTagController(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying active tag");
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"SELECT value FROM settings WHERE id = 'clock_control_setting'";
            var value = connection.ExecuteScalar<string>(sql);

            return value == null ? null : JsonConvert.DeserializeObject<SourceLastActiveTagController>(value);
        }

        /// <summary>
        /// Same pattern for the 'stopwatch_control_setting' row, deserialized into
        /// SourceLastStopwatchTag.
        /// </summary>
        public SourceLastStopwatchTag GetLastStopwatchTag(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying stopwatch tag");
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"SELECT value FROM settings WHERE id = 'stopwatch_control_setting'";
            var value = connection.ExecuteScalar<string>(sql);

            return value == null ? null : JsonConvert.DeserializeObject<SourceLastStopwatchTag>(value);
        }

        /// <summary>
        /// Same pattern for the 'timer_list' row, deserialized into SourceLastTimerDurations.
        /// </summary>
        public SourceLastTimerDurations GetLastTimerDurations(CancellationToken cancellationToken)
        {
            using var progress = TraceScope.Begin("Querying timer durations");
            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = $@"SELECT value FROM settings WHERE id = 'timer_list'";
            var value = connection.ExecuteScalar<string>(sql);

            return value == null ? null : JsonConvert.DeserializeObject<SourceLastTimerDurations>(value);
        }
    }
}
