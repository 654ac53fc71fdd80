using System;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.DataTypesConvertors;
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
            using var connection = CreateLocalDocumentDbConnection(cancellationToken);
            foreach (var row in ExecuteQuery(connection, query, Array.Empty<KeyValuePair<string, object>>()))
                yield return JsonConvert
                    .DeserializeObject<SourceTagSourceInstanceCacheDocument>(ToSe.String(row[7]), new JsonSerializerSettings())
                    .Set(ToSe.GuidFromBytes(row[0]));
        }

        public IEnumerable<SourceServer> ReadServers(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = "SELECT " +
                "[Uuid], \n" +
                "[Name], \n" +
                "[SecretKey], \n" +
                "[EncryptionKey], \n" +
                "[MachineIdentity], \n" +
                "[IdentityCreation], \n" +
                "[ApproveServerTags] \n" +
                "FROM [" + _localDocumentSchema + "].[Server]";
            using var connection = CreateLocalDocumentDbConnection(cancellationToken);
            foreach (var row in ExecuteQuery(connection, query, Array.Empty<KeyValuePair<string, object>>()))
                yield return new SourceServer
                {
                    Uuid = ToSe.GuidFromBytes(row[0]),
                    Name = ToSe.String(row[1]),
                    SecretKey = ToSe.NullableString(row[2]),
                    EncryptionKey = ToSe.NullableString(row[3]),
                    MachineIdentity = ToSe.NullableString(row[4]),
                    IdentityCreation = ToSe.NullableDateTime(row[5]),
                    ApproveServerTags = (ApproveServerTagsType)ToSe.Int(row[6])
                };
        }
    }
}
