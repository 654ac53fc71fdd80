/*
 * Carries one server's migrated settings: connection data, sync options, request headers and the
 * server's timelines, with tag approval kept as a string.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public class SettingsServerDto
    {
        /// <summary>
        /// Two-way map between approval strings and ApproveServerTagsType values; for example,
        /// "Yes" pairs with AddAllTagsAndSync.
        /// </summary>
        public static readonly BiDictionary<string, ApproveServerTagsType> ApproveServerTagsTypeMap =
            new BiDictionary<string, ApproveServerTagsType>
            {
                {"Yes", ApproveServerTagsType.AddAllTagsAndSync},
                {"AllTagsAdded", ApproveServerTagsType.AddAllTags},
                {"DidntReplyToRequest", ApproveServerTagsType.DidntReplyToRequest}
            };

        public string Id { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
        /// <summary>
        /// Nullable, so a missing interval stays distinct from zero.
        /// </summary>
        public int? SyncInterval { get; set; }
        public bool IsSyncPaused { get; set; }
        public string ApproveTagsType { get; set; }
        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }
        public SettingsServerTimelineDto[] Timelines { get; set; }
    }
}
