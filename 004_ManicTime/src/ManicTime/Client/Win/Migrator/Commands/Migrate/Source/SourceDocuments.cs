/*
 * Plain data classes that the source reader fills, one namespace per feature. Most have a
 * parameterless constructor for JSON deserialization and object initializers. Several also take a
 * positional constructor whose parameters follow the matching Results ordinals in
 * SourceDatabaseReaderConstants. The statistics classes carry the table name and column list from
 * which the reader builds its SELECT.
 */
using System;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    /// <summary>
    /// Holds two shapes of server record: Id, IpAddress, Port and UserId from the positional
    /// constructor, and Uuid through ApproveServerTags as filled by ReadServers. Fields from the
    /// other shape keep their defaults.
    /// </summary>
    public class SourceServer
    {
        public SourceServer()
        {
        }

        /// <summary>
        /// Argument order matches _SelectServers.Results: Id 0, IpAddress 1, Port 2, UserId 3.
        /// </summary>
        public SourceServer(int id, string ipAddress, int port, int userId)
        {
            Id = id;
            IpAddress = ipAddress;
            Port = port;
            UserId = userId;
        }

        public int Id { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int UserId { get; set; }
        public int ServerType { get; set; }
        /// <summary>
        /// Defaults to true, so a server stays enabled unless an initializer or JSON explicitly
        /// sets false.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public string SecretKey { get; set; }
        public string EncryptionKey { get; set; }
        public string MachineIdentity { get; set; }
        public DateTime? IdentityCreation { get; set; }
        /// <summary>
        /// Defaults to None (0) when not set.
        /// </summary>
        public ApproveServerTagsType ApproveServerTags { get; set; }

        /// <summary>The hash under which the old database keeps an activity key.</summary>
        public static string GetHashFromActivityKey(string key) => StringHasher.ComputeHash(key).ToString("x8");
    }

    /// <summary>
    /// ServerDocuments deserializes this from JSON and then sets only Id from the key column, so
    /// ServerId stays as the JSON gave it.
    /// </summary>
    public class SourceServerDocument
    {
        public SourceServerDocument()
        {
        }

        /// <summary>
        /// Column 0 of _SelectServerDocuments is ServerId, so the single id fills both Id and
        /// ServerId.
        /// </summary>
        public SourceServerDocument(int id, string friendlyName, string username, string initVectorBase64, string passwordEncryptedBase64)
        {
            Id = id;
            ServerId = id;
            FriendlyName = friendlyName;
            Username = username;
            InitVectorBase64 = initVectorBase64;
            PasswordEncryptedBase64 = passwordEncryptedBase64;
        }

        public int Id { get; set; }
        public int ServerId { get; set; }
        public string FriendlyName { get; set; }
        public string Username { get; set; }
        public string InitVectorBase64 { get; set; }
        public string PasswordEncryptedBase64 { get; set; }
    }

    /// <summary>
    /// Holds two shapes of share: the positional constructor fills server, key and user fields,
    /// while TimelineShares fills year, week and the owner and granted ids.
    /// </summary>
    public class SourceTimelineShare
    {
        public SourceTimelineShare()
        {
        }

        public SourceTimelineShare(int serverId, int? timelineId, string serverUri, string timelineKey, string username)
        {
            ServerId = serverId;
            // A null timeline id is stored as 0; for example, passing null gives TimelineId 0.
            TimelineId = timelineId ?? 0;
            ServerUri = serverUri;
            TimelineKey = timelineKey;
            Username = username;
        }

        public int ServerId { get; set; }
        public int TimelineId { get; set; }
        public string ServerUri { get; set; }
        public string TimelineKey { get; set; }
        public string Username { get; set; }
        public int YearCreated { get; set; }
        public int WeekNumber { get; set; }
        public string OwnerTimelineId { get; set; }
        public string GrantedTimelineId { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    /// <summary>
    /// The token and export fields come from the JSON value. Key and RangeStart are set afterwards
    /// by the reader from their own columns.
    /// </summary>
    public class SourceFreshBooksDailyTimeEntryPerProjectDocument
    {
        public SourceFreshBooksDailyTimeEntryPerProjectDocument()
        {
        }

        public SourceFreshBooksDailyTimeEntryPerProjectDocument(int id, string accessToken, string refreshToken, DateTimeOffset expirationUtc,
            string exportAccountName, string clientEmail, bool createInvoice)
        {
            Id = id;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpirationUtc = expirationUtc;
            ExportAccountName = exportAccountName;
            ClientEmail = clientEmail;
            CreateInvoice = createInvoice;
        }

        public int Id { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset ExpirationUtc { get; set; }
        public string ExportAccountName { get; set; }
        public string ClientEmail { get; set; }
        public bool CreateInvoice { get; set; }
        public string Key { get; set; }
        public string RangeStart { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
    public class SourceRecentSearch
    {
        public string SearchText { get; set; }
        public int TimelineId { get; set; }
    }

    public class SourceRecentSearches
    {
        /// <summary>
        /// Left null when the JSON has no RecentSearches property.
        /// </summary>
        public SourceRecentSearch[] RecentSearches { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport
{
    /// <summary>
    /// Property names match QuickBooksSettings in the target, so the values can be copied name for
    /// name.
    /// </summary>
    public class SourceQuickBooksExportSettings
    {
        public string ApplicationServerId { get; set; }
        public string AppId { get; set; }
        public string AppName { get; set; }
        public string CompanyFilePath { get; set; }
        public string CompanyFileGuid { get; set; }
        public string ServiceEmployeeId { get; set; }
        public string ServiceItemId { get; set; }
        public string ShortDescriptionItemId { get; set; }
        public string LongDescriptionItemId { get; set; }
        public string OwnerTypeItemId { get; set; }
        public string UrlItemId { get; set; }
        public string PathItemId { get; set; }
        public string ClassId { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    /// <summary>
    /// TableName and Columns drive the reader's SELECT. Property names differ from column names:
    /// type fills Cls, period fills Text, and value fills Name.
    /// </summary>
    public class SourceDbStatistics
    {
        public const string TableName = "STATISTICS";
        /// <summary>
        /// Entry order is the contract with the reader's row indexes; for example, index 6 is
        /// isDisabled and fills IsDisabled.
        /// </summary>
        public static readonly string[] Columns = { "statisticsId", "type", "period", "value", "priority", "icon", "isDisabled" };

        public string Id { get; set; }
        public int? Cls { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public int? Priority { get; set; }
        public string Icon { get; set; }
        public bool IsDisabled { get; set; }
    }

    /// <summary>
    /// Filled by GetStatisticsByTopLevel. The dates and ActivityCount cover records without a
    /// group, and ChildActivityCount counts records with one.
    /// </summary>
    public class SourceDbTopStatistics
    {
        public static class Alias
        {
            public const string Id = "Id", Type = "Type", Period = "Period", Value = "Value";
        }

        public DateTime? MinDate { get; set; }
        public DateTime? MaxDate { get; set; }
        public int ActivityCount { get; set; }
        public int ChildActivityCount { get; set; }
    }

    public class SourceDbStatisticsGroup
    {
        public const string TableName = "GROUPBASE";
        /// <summary>
        /// The key column at index 3 fills Name; the Key property is not set by the reader.
        /// </summary>
        public static readonly string[] Columns = { "id", "cls", "text", "key", "isDisabled", "icon", "parentId", "isSecondaryLocation" };

        public static class Alias
        {
            public const string Id = "Id", Key = "Key", Attributes = "Attributes";
        }

        public string Id { get; set; }
        public int? Cls { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public bool IsDisabled { get; set; }
        public string Icon { get; set; }
        public string ParentId { get; set; }
        public bool IsSecondaryLocation { get; set; }
    }
}
