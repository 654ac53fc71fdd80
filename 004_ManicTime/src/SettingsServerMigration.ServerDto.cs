using System;
using System.Linq;
using System.Security.Cryptography;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;

internal static partial class SettingsServerMigration
{
    /// <summary>
    /// A server of the source as the settings keep it: its address, user, the timelines shared with it, and its
    /// password, decrypted from the source's form and protected again for the current user.
    /// </summary>
    private static SettingsServerDto CreateServerDto(SourceServer server, SourceServerDocument document, SourceTimeline[] timelines, bool isDefault, IStringProtector protector)
    {
        return new SettingsServerDto
        {
            Id = server.Uuid == Guid.Empty ? Guid.NewGuid().ToString() : server.Uuid.ToString(),
            Url = new UriBuilder(Uri.UriSchemeHttp, server.IpAddress, server.Port).Uri.ToString(),
            Username = document?.Username,
            Password = ProtectPassword(document?.PasswordEncryptedBase64, protector),
            IsSyncPaused = !server.IsEnabled && !isDefault,
            ApproveTagsType = SettingsServerDto.ApproveServerTagsTypeMap.FirstOrDefault(pair => pair.Value == server.ApproveServerTags).Key,
            Timelines = timelines.Select(timeline => new SettingsServerTimelineDto { SchemaName = timeline.GenericTypeName, Home = timeline.Key }).ToArray()
        };
    }

    private static string ProtectPassword(string encryptedPassword, IStringProtector protector)
    {
        if (string.IsNullOrEmpty(encryptedPassword))
            return null;
        try
        {
            return protector.ProtectString(TripleDesStringCrypto.TripleDesDecrypt(encryptedPassword));
        }
        catch (CryptographicException e)
        {
            Log.Error("SettingsServerMigration", e);
            return null;
        }
    }
}

/// <summary>The key and vector of the source's password encryption: kept hidden, each stands as its name.</summary>
internal static class Constants
{
    internal const string CryptoUnique = nameof(CryptoUnique);
    internal const string PasswordS = nameof(PasswordS);
}
