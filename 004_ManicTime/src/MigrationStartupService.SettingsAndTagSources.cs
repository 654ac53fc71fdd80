/*
 * Migrates settings, recent searches, QuickBooks settings and tag sources from the source database
 * into their target stores. Each step opens a trace scope and writes a console message before it
 * reads anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.AppSettings;

internal partial class MigrationStartupService : IStartupService
{
    private async Task MigrateRecentSearches(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.GetString(26617), null))
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Info(StringTable.GetString(26606)));
            var recentSearches = RecentSearchMigrator.Migrate(databaseReader, info, cancellationToken);
            // Null means there is nothing to migrate, so the store is left untouched; the
            // QuickBooks step below follows the same rule.
            if (recentSearches == null)
                return;
            await recentSearchesDatabase.SaveAsync(recentSearches, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MigrateQuickBooksSettings(CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.GetString(26569), null))
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Info(StringTable.GetString(26402)));
            var quickBooksSettings = QuickBooksSettingsMigrator.Migrate(databaseReader, cancellationToken);
            if (quickBooksSettings is null)
                return;
            await quickBooksSettingsDatabase.SaveAsync(quickBooksSettings, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// All settings are collected into one DynamicSettings and saved once at the end.
    /// MigrateSettingsValues runs first and may set the primary server on info.
    /// </summary>
    private async Task MigrateSettings(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.GetString(26369), null))
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Info(StringTable.GetString(26380)));
            var settings = new DynamicSettings();
            MigrateSettingsValues(info, ref settings, cancellationToken);
            UpdateSourceSettings(ref settings, cancellationToken);
            LoadTagShortcuts(ref settings, cancellationToken);
            LoadPinnedTags(ref settings, cancellationToken);
            await settingsDatabase.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tag source instances are saved first so that their new ids exist; the combination lists are
    /// then attached to those ids.
    /// </summary>
    private async Task MigrateTagSources(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (TraceScope.Begin(StringTable.GetString(26470), null))
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Info(StringTable.GetString(26455)));
            var tagSourceDocuments = ReadTagSourceInstances(info, cancellationToken);
            var tagIdMap = new Dictionary<int, int>();
            // Saves run one at a time in source order. tagIdMap maps each old document id to the
            // saved instance id, and a repeated old id keeps the last one saved.
            foreach (var tagSourceDocument in tagSourceDocuments)
            {
                var currentTagId = tagSourceDocument.Item1;
                var document = tagSourceDocument.Item2;
                var savedDocument = await tagSourceInstanceDatabase.SaveAsync(document, cancellationToken).ConfigureAwait(false);
                tagIdMap[currentTagId] = savedDocument.TagSourceInstanceId;
            }

            // Only caches whose tag source was migrated here are kept; all others are dropped.
            var combinationLists = ReadTagCombinationLists(tagIdMap, cancellationToken);
            foreach (var combinationList in combinationLists)
            {
                await tagCombinationListDatabase.SaveTagCombinationListAsync(combinationList, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The tag sources with their old ids.</summary>
    private IEnumerable<Tuple<int, TagSourceInstance>> ReadTagSourceInstances(MigrationInfo info, CancellationToken cancellationToken) =>
        databaseReader.GetTagSourceInstanceDocuments(cancellationToken).Select(document => Tuple.Create(document.DocumentId, document.ToTagSourceInstance(info)));

    /// <summary>The tag combination lists of the migrated tag sources, each keyed to its new tag source.</summary>
    private IEnumerable<TagCombinationListDto> ReadTagCombinationLists(Dictionary<int, int> tagIdMap, CancellationToken cancellationToken) =>
        databaseReader.GetTagSourceInstanceCacheDocuments(cancellationToken)
            .Where(cache => tagIdMap.ContainsKey(cache.TagSourceInstanceId))
            .Select(cache => cache.ToTagCombinationList(tagIdMap[cache.TagSourceInstanceId]));
}
