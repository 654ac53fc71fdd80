using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;

internal partial class MigrationStartupService : IStartupService
{
    private async Task MigrateRecentSearches(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (SharedInstanceHolder177.duf(StringTable.dam(26617), null))
        {
            ConsoleWriter2.dgj(SharedInstanceHolder162.dtb(StringTable.dam(26606)));
            var recentSearches = SharedInstanceHolder441.eoo(databaseReader, info, cancellationToken);
            if (recentSearches == null)
                return;
            await SharedInstanceHolder442.eoq(recentSearchesDatabase, recentSearches, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MigrateQuickBooksSettings(CancellationToken cancellationToken)
    {
        using (SharedInstanceHolder177.duf(StringTable.dam(26569), null))
        {
            ConsoleWriter2.dgj(SharedInstanceHolder162.dtb(StringTable.dam(26402)));
            var quickBooksSettings = SharedInstanceHolder443.eos(databaseReader, cancellationToken);
            if (quickBooksSettings is null)
                return;
            await SharedInstanceHolder444.eou(quickBooksSettingsDatabase, quickBooksSettings, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MigrateSettings(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (SharedInstanceHolder177.duf(StringTable.dam(26369), null))
        {
            ConsoleWriter2.dgj(SharedInstanceHolder162.dtb(StringTable.dam(26380)));
            var settings = new DynamicSettings();
            SharedInstanceHolder449.epe(this, info, ref settings, cancellationToken);
            SharedInstanceHolder450.epg(this, ref settings, cancellationToken);
            SharedInstanceHolder451.epi(this, ref settings, cancellationToken);
            SharedInstanceHolder452.epk(this, ref settings, cancellationToken);
            await SharedInstanceHolder453.epm(settingsDatabase, settings, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MigrateTagSources(MigrationInfo info, CancellationToken cancellationToken)
    {
        using (SharedInstanceHolder177.duf(StringTable.dam(26470), null))
        {
            ConsoleWriter2.dgj(SharedInstanceHolder162.dtb(StringTable.dam(26455)));
            var tagSourceDocuments = SharedInstanceHolder458.epw(databaseReader, info, cancellationToken);
            var tagIdMap = new Dictionary<int, int>();
            foreach (var tagSourceDocument in tagSourceDocuments)
            {
                var currentTagId = tagSourceDocument.Item1;
                var document = tagSourceDocument.Item2;
                var savedDocument = await SharedInstanceHolder461.eqc(tagSourceInstanceDatabase, document, cancellationToken).ConfigureAwait(false);
                SharedInstanceHolder249.dzt(tagIdMap, currentTagId, SharedInstanceHolder466.eqm(savedDocument));
            }

            var combinationLists = SharedInstanceHolder467.eqo(databaseReader, tagIdMap, cancellationToken);
            foreach (var combinationList in combinationLists)
            {
                await SharedInstanceHolder468.eqq(tagCombinationListDatabase, combinationList, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
