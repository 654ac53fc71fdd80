/*
 * Stores tag combination lists as documents in a shared document database. The constructor
 * registers the type once: its name, a generated id, a unique key on Timestamp compared in lower
 * case, Timestamp as the foreign key, and a metadata hook. After each store, that hook writes the
 * stored id and timestamp back into the returned object. Saving simply creates the document with
 * that setup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagCombinationListDatabase
    {
        private readonly DocumentDatabase documentDatabase;

        public TagCombinationListDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;
            // Registration happens in the constructor, so every save through this instance follows
            // it.
            this.documentDatabase.Configure(DocumentConfiguration.Create<TagCombinationListDto>()
                .WithName(nameof(TagCombinationListDto))
                .WithId(i => i.TagCombinationListId, false)
                .WithGeneratedId()
                .WithUniqueKey(i => i.Timestamp, s => s.ToLower())
                .WithForeignKeyGetter(i => i.Timestamp)
                .WithMetadata((i, metadata) =>
                {
                    // The database's id comes back through metadata, replacing the default zero on
                    // the object.
                    i.TagCombinationListId = Convert.ToInt32(metadata.Id);
                    i.CacheTimestamp = metadata.Timestamp;

                    return i;
                })
            );
        }

        public async Task<TagCombinationListDto> SaveTagCombinationListAsync(
            TagCombinationListDto tagCombinationListDto,
            CancellationToken cancellationToken
        )
        {
            return await documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
        }
    }
}
