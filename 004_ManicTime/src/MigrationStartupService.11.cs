using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.AppSettings;
using Shared.Storage.QuickBooksSettings;

/// <summary>The call proxies of the migration steps, each joined to the one method that its arguments and result fit.</summary>
internal static class SharedInstanceHolder177
{
    public static IDisposable duf(string name, object data) => TraceScope.Begin(name, data);

    public static IDisposable StartScope(string name, object data) => TraceScope.Begin(name, data);
}

internal static class ConsoleWriter2
{
    public static void dgj(ConsoleEntry entry) => MigratorConsoleWriter.Write(entry);
}

internal partial class MigrationStartupService
{
    private static class SharedInstanceHolder162
    {
        public static ConsoleEntry dtb(string message) => new ConsoleEntry.Info(message);
    }

    private static class SharedInstanceHolder249
    {
        public static void dzt(Dictionary<int, int> map, int key, int value) => map[key] = value;
    }

    private static class SharedInstanceHolder441
    {
        public static RecentSearches eoo(SourceDatabaseReader reader, MigrationInfo info, CancellationToken ct) => RecentSearchMigrator.Migrate(reader, info, ct);
    }

    private static class SharedInstanceHolder442
    {
        public static Task eoq(RecentSearchesDatabase database, RecentSearches searches, CancellationToken ct) => database.SaveAsync(searches, ct);
    }

    private static class SharedInstanceHolder443
    {
        public static QuickBooksSettings eos(SourceDatabaseReader reader, CancellationToken ct) => QuickBooksSettingsMigrator.Migrate(reader, ct);
    }

    private static class SharedInstanceHolder444
    {
        public static Task eou(QuickBooksSettingsDatabase database, QuickBooksSettings settings, CancellationToken ct) => database.SaveAsync(settings, ct);
    }

    private static class SharedInstanceHolder449
    {
        public static void epe(MigrationStartupService service, MigrationInfo info, ref DynamicSettings settings, CancellationToken ct) =>
            service.MigrateSettingsValues(info, ref settings, ct);
    }

    private static class SharedInstanceHolder450
    {
        public static void epg(MigrationStartupService service, ref DynamicSettings settings, CancellationToken ct) => service.UpdateSourceSettings(ref settings, ct);
    }

    private static class SharedInstanceHolder451
    {
        public static void epi(MigrationStartupService service, ref DynamicSettings settings, CancellationToken ct) => service.LoadTagShortcuts(ref settings, ct);
    }

    private static class SharedInstanceHolder452
    {
        public static void epk(MigrationStartupService service, ref DynamicSettings settings, CancellationToken ct) => service.LoadPinnedTags(ref settings, ct);
    }

    private static class SharedInstanceHolder453
    {
        public static Task epm(SettingsDatabase database, DynamicSettings settings, CancellationToken ct) => database.SaveAsync(settings, ct);
    }

    private static class SharedInstanceHolder458
    {
        /// <summary>The tag sources with their old ids.</summary>
        public static IEnumerable<Tuple<int, TagSourceInstance>> epw(SourceDatabaseReader reader, MigrationInfo info, CancellationToken ct) =>
            reader.GetTagSourceInstanceDocuments(ct).Select(document => Tuple.Create(document.DocumentId, document.ToTagSourceInstance(info)));
    }

    private static class SharedInstanceHolder461
    {
        public static Task<TagSourceInstance> eqc(TagSourceInstanceDatabase database, TagSourceInstance instance, CancellationToken ct) => database.SaveAsync(instance, ct);
    }

    private static class SharedInstanceHolder466
    {
        public static int eqm(TagSourceInstance instance) => instance.TagSourceInstanceId;
    }

    private static class SharedInstanceHolder467
    {
        /// <summary>The tag combination lists of the migrated tag sources, each keyed to its new tag source.</summary>
        public static IEnumerable<TagCombinationListDto> eqo(SourceDatabaseReader reader, Dictionary<int, int> tagIdMap, CancellationToken ct) =>
            reader.GetTagSourceInstanceCacheDocuments(ct)
                .Where(cache => tagIdMap.ContainsKey(cache.TagSourceInstanceId))
                .Select(cache => cache.ToTagCombinationList(tagIdMap[cache.TagSourceInstanceId]));
    }

    private static class SharedInstanceHolder468
    {
        public static Task<TagCombinationListDto> eqq(TagCombinationListDatabase database, TagCombinationListDto list, CancellationToken ct) =>
            database.SaveTagCombinationListAsync(list, ct);
    }
}
