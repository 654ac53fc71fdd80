/*
 * Reads tag source instance caches and server records from tables in the schema named by
 * _localDocumentSchema. Both methods build their SQL by string concatenation and check
 * cancellation once before connecting. They open the connection with a using declaration and pass
 * an empty parameter array to Query. They yield one object per row and check cancellation only at
 * that first point.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceTagSourceInstanceCacheDocument> ReadTagSourceInstanceCacheDocument(
            CancellationToken cancellationToken
        )
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cached document is the JSON in Value at index 7. It is deserialized and then
            // passed the TagSourceUuid from index 0 through Set, whose result is what gets
            // yielded.
            var query = "SELECT " +
                "[TagSourceUuid], \n" +
                "[Uuid], \n" +
                "[Creation], \n" +
                "[Modified], \n" +
                "[ServerVerified], \n" +
                "[ServerDeleted], \n" +
                "[ServerModified], \n" +
                "[Value] \n" +
                "FROM [" + _localDocumentSchema + "].[TagSourceInstanceCache]";
            // A using declaration keeps the connection open until the iterator finishes or is
            // disposed. It is opened only on the first MoveNext, after the cancellation check.
            using var connection = OpenConnection(cancellationToken);
            foreach (var row in connection.Query(query, Array.Empty<KeyValuePair<string, object>>()))
                yield return JsonConvert
                    .DeserializeObject<SourceTagSourceInstanceCacheDocument>(row[7].AsString(), new JsonSerializerSettings())
                    .Set(row[0].AsGuid());
        }

        public IEnumerable<SourceServer> ReadServers(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Column order fixes the indexes used below: Uuid 0, Name 1, keys and identity 2 to 5,
            // ApproveServerTags 6.
            var query = "SELECT " +
                "[Uuid], \n" +
                "[Name], \n" +
                "[SecretKey], \n" +
                "[EncryptionKey], \n" +
                "[MachineIdentity], \n" +
                "[IdentityCreation], \n" +
                "[ApproveServerTags] \n" +
                "FROM [" + _localDocumentSchema + "].[Server]";
            using var connection = OpenConnection(cancellationToken);
            // ApproveServerTags is a plain integer cast, which C# does not validate. Stored values
            // 0 to 5 map to named members, and any other number passes through as an unnamed enum
            // value.
            foreach (var row in connection.Query(query, Array.Empty<KeyValuePair<string, object>>()))
                yield return new SourceServer
                {
                    Uuid = row[0].AsGuid(),
                    Name = row[1].AsString(),
                    SecretKey = row[2].AsStringOrNull(),
                    EncryptionKey = row[3].AsStringOrNull(),
                    MachineIdentity = row[4].AsStringOrNull(),
                    IdentityCreation = row[5].AsDateTimeOrNull(),
                    ApproveServerTags = (ApproveServerTagsType)row[6].AsInteger()
                };
        }
    }
}
