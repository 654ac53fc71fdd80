/*
 * Maps the four computer-usage activity keys (active, away, session locked, power off) between
 * their raw form, their hash from SourceServer.GetHashFromActivityKey and a readable name. Each
 * raw key is hashed once, when the class is initialized. A hash is turned back into its raw key
 * through a copy of the hash map whose keys are lowercased. GetDisplayNameFromKeyHash chains two
 * lookups: hash to raw key, then raw key to display name.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class ComputerUsageKeys
    {
        private const string Prefix = "ManicTime/";
        private const string ActiveRaw = Prefix + "Active";
        private const string AwayRaw = Prefix + "Away";
        private const string SessionLockedRaw = Prefix + "SessionLocked";
        private const string PowerOffRaw = Prefix + "PowerOff";

        /// <summary>
        /// Static fields are initialized in textual order, so these hashes must stay above the maps
        /// that use them as keys; otherwise they would still be null when the maps are built and
        /// Dictionary would throw.
        /// </summary>
        public static readonly string Active = GetKeyHashFromKey(ActiveRaw);
        public static readonly string Away = GetKeyHashFromKey(AwayRaw);
        public static readonly string SessionLocked = GetKeyHashFromKey(SessionLockedRaw);
        public static readonly string PowerOff = GetKeyHashFromKey(PowerOffRaw);

        private static readonly Dictionary<string, string> KeyHashToDisplayKeyMap = new Dictionary<string, string>
        {
            {Active, ActiveRaw},
            {Away, AwayRaw},
            {SessionLocked, SessionLockedRaw},
            {PowerOff, PowerOffRaw}
        };
        private static readonly Dictionary<string, string> DisplayKeyToDisplayNameMap = new Dictionary<string, string>
        {
            {ActiveRaw, "Active"},
            {AwayRaw, "Away"},
            {SessionLockedRaw, "Session locked"},
            {PowerOffRaw, "Power off"},
        };
        /// <summary>
        /// The keys are lowercased here, but lookups below use keyHash as given, so only a
        /// lowercase hash finds a match.
        /// </summary>
        private static readonly Dictionary<string, string> NormalizedKeyHashToDisplayKeyMap = KeyHashToDisplayKeyMap
            .ToDictionary(pair => pair.Key.ToLowerInvariant(), pair => pair.Value);

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            // On a miss TryGetValue leaves displayKey null, so an unknown hash returns null; a
            // null keyHash throws ArgumentNullException.
            NormalizedKeyHashToDisplayKeyMap.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            string displayKey = GetDisplayKeyFromKeyHash(keyHash);
            if (displayKey == null)
                return null;
            // Every raw key in KeyHashToDisplayKeyMap also has an entry in
            // DisplayKeyToDisplayNameMap, so a hash that resolves here also gets a name.
            return DisplayKeyToDisplayNameMap.GetValueOrDefault(displayKey);
        }

        public static string GetKeyHashFromKey(string key)
        {
            // The static fields above are built with this same call, so a hash computed here can
            // be compared directly with Active, Away and the others.
            return SourceServer.GetHashFromActivityKey(key);
        }
    }
}
