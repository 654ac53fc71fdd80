/*
 * Registers statistics groups as a document type in a document database and saves them through it.
 * The constructor sets up the mapping: the name comes from the string table, plus the id, a
 * normalized unique key on Name, the updated time and the timestamp. A metadata callback then
 * rebuilds the immutable group with the stored values. SaveAsync relies on this mapping and picks
 * create or update from the group's id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsDatabase
    {
        private readonly DocumentDatabase documentDatabase;

        public StatisticsDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;

            // Names that differ only in case or outer spaces share one unique key, e.g. " Work "
            // and "WORK" both become "work". The stored id is converted to int before SetMetadata
            // copies it into a new group instance.
            documentDatabase.Configure<StatisticsGroupDto>(
                DocumentConfiguration.Create<StatisticsGroupDto>()
                    .WithName(StringTable.Get(26798))
                    .WithId(x => x.StatisticsGroupId, false)
                    .WithUniqueKey(x => x.Name, name => name.Trim().ToLowerInvariant())
                    .WithUpdatedUtcTime(x => x.UpdatedUtcTime, false)
                    .WithTimestamp(x => x.Timestamp)
                    .WithMetadata((entity, metadata) => entity.SetMetadata(
                        Convert.ToInt32(metadata.Id),
                        metadata.Timestamp,
                        metadata.UpdatedUtcTime
                    ))
            );
        }

        public async Task<StatisticsGroupDto> SaveAsync(StatisticsGroupDto statisticsGroup, CancellationToken cancellationToken)
        {
            // Id 0 is what the new-group constructor leaves, so such groups are created. Any other
            // id is updated. The DTO is immutable, so the instance the database returns replaces
            // the argument.
            if (statisticsGroup.StatisticsGroupId == 0)
                statisticsGroup = await documentDatabase.CreateAsync(statisticsGroup, cancellationToken).ConfigureAwait(false);
            else
                statisticsGroup = await documentDatabase.UpdateAsync(statisticsGroup, cancellationToken).ConfigureAwait(false);

            return statisticsGroup;
        }
    }
}
