/*
 * Maps named query keys to their SQL text and gives positional constants for reading each query's
 * result columns and its parameter names. GetSql resolves a key to its SQL and returns any other
 * string unchanged, so callers can pass either a key or raw SQL. The Results ordinals must stay in
 * step with the column order of the matching SELECT.
 */
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>The SQL of the reader's named queries and the columns of their results.</summary>
    public static class SourceDatabaseReaderConstants
    {
        /// <summary>
        /// Every key is this prefix plus the query name, for example Prefix + "_SelectServers".
        /// </summary>
        private const string Prefix = "ManicTime/Api/SourceDatabaseReader/";

        /// <summary>
        /// Uses the default ordinal comparer, so lookups are case sensitive. A repeated key in the
        /// initializer would throw ArgumentException when the class is first used. The sequence
        /// entry builds its parameter as "@" plus Params.SequenceName and returns the stored value
        /// plus one. It returns no row when the name is absent.
        /// </summary>
        private static readonly Dictionary<string, string> Queries = new Dictionary<string, string>
        {
            { Prefix + "_SelectLastPomodoroTag", "SELECT [value] FROM [settings] WHERE [id] = 'pomodoro_control_setting'" },
            { Prefix + "_SelectRecentSearches", "SELECT [value] FROM [settings] WHERE [id] = 'recent_searches'" },
            { Prefix + "_SelectQuickBooksExportSettings", "SELECT [value] FROM [settings] WHERE [id] = 'quickbooks_export'" },
            { Prefix + "_SelectTagSourceInstances", "SELECT [Id], [ServerId], [IsApproved], [ServiceProviderId], [DisplayOrder], [Document] FROM [TagSourceInstances] ORDER BY [DisplayOrder]" },
            { Prefix + "_SelectTagSourceCaches", "SELECT [Id], [TagSourceInstanceId], [Timestamp], [Document] FROM [TagSourceCaches]" },
            { Prefix + "_SelectServers", "SELECT [Id], [IpAddress], [Port], [UserId] FROM [Servers] ORDER BY [Id]" },
            { Prefix + "_SelectServerDocuments", "SELECT [ServerId], [FriendlyName], [Username], [InitVector], [Password] FROM [ServerDocuments]" },
            { Prefix + "_SelectTimelineShares", "SELECT [ServerId], [TimelineId], [ServerUri], [TimelineKey], [Username] FROM [TimelineShares]" },
            { Prefix + "_SelectFreshBooksDailyTimeEntryPerProject", "SELECT [Id], [AccessToken], [RefreshToken], [ExpirationUtc], [ExportAccountName], [ClientEmail], [CreateInvoice] FROM [FreshBooksDailyTimeEntryPerProject]" },
            { Prefix + "_GetNextSequenceValue", "SELECT [Value] + 1 FROM [Sequences] WHERE [Name] = @" + _GetNextSequenceValue.Params.SequenceName }
        };

        /// <summary>
        /// A known key returns its SQL; anything else is returned as it came in. So GetSql(Prefix +
        /// "_SelectServers") gives the Servers SELECT, while GetSql("SELECT 1") gives "SELECT 1".
        /// </summary>
        public static string GetSql(string sql) => Queries.TryGetValue(sql, out var text) ? text : sql;

        public static class _SelectServers
        {
            public static class Results
            {
                /// <summary>
                /// The ordinals follow the SELECT order Id, IpAddress, Port, UserId.
                /// </summary>
                public const int Id = 0, IpAddress = 1, Port = 2, UserId = 3;
            }
        }

        public static class _SelectServerDocuments
        {
            public static class Results
            {
                /// <summary>
                /// Id reads column 0, which the query names ServerId.
                /// </summary>
                public const int Id = 0, FriendlyName = 1, Username = 2, InitVectorBase64 = 3, PasswordEncryptedBase64 = 4;
            }
        }

        public static class _SelectTimelineShares
        {
            public static class Results
            {
                /// <summary>
                /// The names differ from the SQL: TimelineShortId reads the TimelineId column at
                /// index 1, and TimelineId reads the TimelineKey column at index 3.
                /// </summary>
                public const int Id = 0, TimelineShortId = 1, ServerUri = 2, TimelineId = 3, Username = 4;
            }
        }

        public static class _SelectFreshBooksDailyTimeEntryPerProject
        {
            public static class Results
            {
                /// <summary>
                /// The ordinals follow the seven columns of the FreshBooks SELECT in order, ending
                /// with CreateInvoice at 6.
                /// </summary>
                public const int Id = 0, AccessToken = 1, RefreshToken = 2, ExpirationUtc = 3, ExportAccountName = 4, ClientEmail = 5, CreateInvoice = 6;
            }
        }

        public static class _GetNextSequenceValue
        {
            public static class Params
            {
                /// <summary>
                /// Holds the bare name; the query text adds the "@" prefix itself.
                /// </summary>
                public const string SequenceName = "SequenceName";
            }
        }
    }
}
