/*
 * Rebuilds recent searches for the target from the source database. Each search's source timeline
 * id is mapped to a target timeline key through the migration info. Searches whose timeline has no
 * mapping are dropped instead of failing the migration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;

internal class RecentSearchMigrator
{
    public static RecentSearches Migrate(
        SourceDatabaseReader reader,
        MigrationInfo info,
        CancellationToken ct)
    {
        var recentSearchesDto = reader.GetRecentSearches(ct);

        // A missing source list gives null, unlike the empty array that results when every search
        // is dropped.
        if (recentSearchesDto == null) return null;

        return new RecentSearches(recentSearchesDto.RecentSearches
            .Select(s => ConvertRecentSearch(info, s))
            .Where(s => s != null)
            .ToArray());
    }

    private static RecentSearch ConvertRecentSearch(MigrationInfo info, SourceRecentSearch sourceRecentSearch)
    {
        // An unmapped timeline id yields null here, and the check below turns that into a skipped
        // search.
        var viewTimeline = ((IDictionary<int, ViewTimeline>)info.SourceTimelineIdToTargetTimelineMap)
            .GetValueOrDefault(sourceRecentSearch.TimelineId);

        if (viewTimeline == null) return null;

        return new RecentSearch(sourceRecentSearch.SearchText, viewTimeline.TimelineKey);
    }
}
