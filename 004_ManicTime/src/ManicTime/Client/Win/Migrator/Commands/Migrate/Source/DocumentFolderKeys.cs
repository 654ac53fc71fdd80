/*
 * Maps the two document folder keys, web sites and files, between their raw DocumentTypes values,
 * their hashes from SourceServer.GetHashFromActivityKey and a readable name. A hash is resolved to
 * its raw key through a lowercased copy of the hash map, and GetDisplayNameFromKeyHash then turns
 * that raw key into its name.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class DocumentFolderKeys
    {
        private static readonly string WebSitesRaw = DocumentTypes.WebSite;
        private static readonly string FilesRaw = DocumentTypes.File;

        private static readonly Dictionary<string, string> DisplayKeyToDisplayNameMap = new Dictionary
            <string, string>
        {
            {WebSitesRaw, "Web sites"},
            {FilesRaw, "Files"}
        };

        /// <summary>
        /// These must be initialized after the raw values they hash and before
        /// KeyHashToDisplayKeyMap, which uses them as keys. Static initializers run in textual
        /// order.
        /// </summary>
        public static readonly string WebSites = GetKeyHashFromKey(WebSitesRaw);
        public static readonly string Files = GetKeyHashFromKey(FilesRaw);

        private static readonly Dictionary<string, string> KeyHashToDisplayKeyMap = new Dictionary<string, string>
        {
            {WebSites, WebSitesRaw},
            {Files, FilesRaw}
        };

        /// <summary>
        /// Only lowercase hashes match, because GetDisplayKeyFromKeyHash passes keyHash through
        /// unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> NormalizedKeyHashToDisplayKeyMap = KeyHashToDisplayKeyMap
            .ToDictionary(pair => pair.Key.ToLowerInvariant(), pair => pair.Value);

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            // A miss leaves displayKey null, which GetDisplayNameFromKeyHash checks before the
            // second lookup.
            NormalizedKeyHashToDisplayKeyMap.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            string displayKey = GetDisplayKeyFromKeyHash(keyHash);
            if (displayKey == null)
                return null;
            return DisplayKeyToDisplayNameMap.GetValueOrDefault(displayKey);
        }

        public static string GetKeyHashFromKey(string key)
        {
            return SourceServer.GetHashFromActivityKey(key);
        }
    }
}
