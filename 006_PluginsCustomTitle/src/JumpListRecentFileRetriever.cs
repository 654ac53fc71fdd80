/*
 * Finds the most recently used file lying directly inside a folder by reading the Windows
 * automatic jump list files, and returns that file's name. Parsed jump lists are kept in a
 * dictionary keyed by jump list file name. A jump list is reparsed only when its file was written
 * after the cached copy was loaded, and copies older than thirty minutes are evicted. A second
 * cache maps each process id to the jump list that last answered for it, so later calls parse that
 * one file first and scan the whole folder only when it has no match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Thirty-minute window used both to skip jump list files not written recently and to evict
        /// parsed ones from the cache.
        /// </summary>
        private readonly TimeSpan _maxFileAge;
        private readonly TimeSpan _postAmpWait;
        /// <summary>
        /// Compared case-insensitively in IsUpdated against the extension of each jump list file
        /// name; a match keeps the file out of the full scan.
        /// </summary>
        private readonly string[] _ignoredFileNames;
        /// <summary>
        /// Parsed jump lists keyed by jump list file name without directory, each stored with the
        /// write time it was loaded at.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinationsCache;
        /// <summary>
        /// Maps a process id to the jump list file name that last answered for it, which is a key
        /// into _automaticDestinationsCache.
        /// </summary>
        private readonly LruCache<int, string> _recentFileCache;

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            private set => _isEnabled = value;
        }

        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }

        public JumpListRecentFileRetriever()
        {
            _maxFileAge = TimeSpan.FromMinutes(30);
            _postAmpWait = TimeSpan.FromMilliseconds(750);
            _ignoredFileNames = new[] {".docx", ".sln"};
            _automaticDestinationsCache = new Dictionary<string, AutomaticDestinationWithTimestamp>();
            _recentFileCache = new LruCache<int, string>(10, TimeSpan.FromMinutes(15));
        }

        /// <summary>
        /// The name of the file most recently used in the given folder, as the jump lists record it.
        /// The process is remembered with the jump list that answered, which is asked first next
        /// time. Found is false only when collection is on and no jump list knows the folder yet,
        /// so the caller tries again later; with collection off nothing better is looked for.
        /// </summary>
        public (string Name, bool Found) GetBetterNameFromFile(string folderPath, int processId)
        {
            if (!IsEnabled)
                return (null, true);
            try
            {
                // The hint only helps while its jump list is still in the dictionary; after
                // eviction this gives null and the full scan runs.
                var cached = GetCachedDestination(processId);
                var result = cached != null ? GetRecentFilePath(cached, folderPath) : GetRecentFilePath(folderPath);
                if (result.LastUsedFilePath == null)
                    return (null, false);
                _recentFileCache.Add(processId, result.LastUsedApp);
                return (Path.GetFileName(result.LastUsedFilePath), true);
            }
            catch (Exception e)
            {
                // Any failure, such as an unreadable jump list or a missing Recent folder, is
                // logged and reported as not found, so the caller retries.
                ExceptionLogger.Log(e);
                return (null, false);
            }
        }

        private (string LastUsedFilePath, string LastUsedApp, DateTimeOffset? Timestamp) GetRecentFilePath(string folderPath)
        {
            // Reloads recently written jump lists, then searches every cached one, including
            // unexpired ones loaded on earlier calls.
            RefreshDestinationsCache();
            return GetRecentFilePathFromAppenedDestination(folderPath,
                _automaticDestinationsCache.Values.ToArray());
        }

        private (string LastUsedFilePath, string LastUsedApp, DateTimeOffset? Timestamp) GetRecentFilePath(
            AutomaticDestinationWithTimestamp amp, string folderPath)
        {
            RefreshDestinationsCache(amp);
            var result = GetRecentFilePathFromAppenedDestination(folderPath, amp);
            // A hinted jump list with no entry for the folder falls back to the full scan, so a
            // stale hint costs one extra lookup.
            if (result.LastUsedFilePath == null)
                return GetRecentFilePath(folderPath);
            return result;
        }

        private AutomaticDestinationWithTimestamp GetCachedDestination(int id)
        {
            var key = _recentFileCache.Get(id);
            if (key == null)
                return null;
            return _automaticDestinationsCache.GetValueOrDefault(key);
        }

        private (string LastUsedFilePath, string LastUsedApp, DateTimeOffset? Timestamp)
            GetRecentFilePathFromAppenedDestination(string folderPath, params AutomaticDestinationWithTimestamp[] items)
        {
            // Tags each entry with its jump list name and keeps paths starting with the folder. It
            // drops entries where PathResolver.pz throws, sorts newest LastModified first, and
            // takes the first path lying directly in the folder. With C:\Work\a.txt at 10:00 and
            // C:\Work\sub\b.txt at 10:05, b sorts first but sits in a subfolder, so a is returned.
            var lastUsedFile = items.SelectMany(amp => amp.Destination.DestListEntries.Select(
                    x => new
                    {
                        Entry = x,
                        App = Path.GetFileName(amp.Destination.SourceFile)
                    }))
                .Where(x => x.Entry.Path.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                .Select(x =>
                {
                    try
                    {
                        return new
                        {
                            Path = x.Entry.Path,
                            Name = PathResolver.pz(x.Entry.Path),
                            Timestamp = x.Entry.LastModified,
                            x.App
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(x => x != null)
                .OrderByDescending(x => x.Timestamp).ToArray()
                .FirstOrDefault(x => PathsMatch(x.Path, folderPath));
            var lastUsedFilePath = lastUsedFile != null ? lastUsedFile.Path : null;
            var lastUsedApp = lastUsedFile != null ? lastUsedFile.App : null;
            DateTimeOffset? timestamp = lastUsedFile != null ? lastUsedFile.Timestamp : default(DateTimeOffset?);
            return (lastUsedFilePath, lastUsedApp, timestamp);
        }

        private void RefreshDestinationsCache(AutomaticDestinationWithTimestamp amp = null)
        {
            // A hinted jump list has only its own file checked, without the age and extension
            // filter; otherwise the whole Recent folder is scanned.
            foreach (var file in GetRecentFiles(amp != null ? amp.Destination.SourceFile : null))
            {
                var cached = _automaticDestinationsCache.GetValueOrDefault(file.DisplayName);
                // Parsing is skipped unless the file is new to the cache or was written since it
                // was loaded.
                if (cached == null || file.LastUsed > cached.LastAccessTime)
                {
                    var destination = JumpList.JumpList.LoadAutoJumplist(file.FilePath);
                    _automaticDestinationsCache[file.DisplayName] =
                        new AutomaticDestinationWithTimestamp(destination, file.LastUsed);
                }
            }

            // Eviction runs after loading, so a hinted file written over thirty minutes ago is
            // dropped again within the same call. Keys are collected first because the dictionary
            // cannot change while enumerated.
            var expiredKeys = _automaticDestinationsCache.Values
                .Where(IsExpired)
                .Select(x => Path.GetFileName(x.Destination.SourceFile))
                .ToArray();
            foreach (var key in expiredKeys)
                _automaticDestinationsCache.Remove(key);
        }

        private RecentFileEntry[] GetRecentFiles(string filePath = null)
        {
            if (filePath != null)
            {
                var fileInfo = new FileInfo(filePath);
                var file = RecentFileEntry.Create(filePath, fileInfo.LastWriteTimeUtc);
                return new[] { file };
            }

            return new DirectoryInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Microsoft\Windows\Recent\AutomaticDestinations"))
                .GetFiles("*.automaticDestinations-ms")
                .Select(x => RecentFileEntry.Create(x.FullName, x.LastWriteTimeUtc)).Where(IsUpdated)
                .ToArray();
        }

        /// <summary>
        /// True when value is the folder itself or a file directly inside it. With condition
        /// C:\Docs, C:\Docs\a.txt leaves \a.txt with one backslash and gives true.
        /// C:\Docs\sub\a.txt leaves two backslashes and gives false. C:\Docs2\a.txt leaves 2\a.txt
        /// and gives false. A condition ending in a backslash matches only the exact path.
        /// </summary>
        internal static bool PathsMatch(string value, string condition)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            if (!value.StartsWith(condition, StringComparison.OrdinalIgnoreCase))
                return false;
            var remainder = value.Substring(condition.Length);
            if (remainder.StartsWith("\\") && remainder.IndexOf('\\') == remainder.LastIndexOf('\\'))
                return true;
            return remainder == string.Empty;
        }

        /// <summary>
        /// Stale when the stored timestamp is more than thirty minutes before the current UTC time.
        /// </summary>
        private bool IsExpired(AutomaticDestinationWithTimestamp amp) =>
            amp.LastAccessTime < DateTime.UtcNow.Subtract(_maxFileAge);

        private bool IsUpdated(RecentFileEntry file) =>
            file.LastUsed > DateTime.UtcNow.Subtract(_maxFileAge) &&
            !_ignoredFileNames.Contains(Path.GetExtension(file.DisplayName), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Immutable record of one jump list file: its full path, its file name used as the cache
        /// key, and its UTC write time.
        /// </summary>
        internal class RecentFileEntry
        {
            private readonly string _filePath;
            private readonly string _displayName;
            private readonly DateTime _lastUsed;

            public string FilePath
            {
                get => _filePath;
            }

            public string DisplayName
            {
                get => _displayName;
            }

            public DateTime LastUsed
            {
                get => _lastUsed;
            }

            public RecentFileEntry(string filePath, string displayName, DateTime lastUsed)
            {
                _filePath = filePath;
                _displayName = displayName;
                _lastUsed = lastUsed;
            }

            public static RecentFileEntry Create(string filePath, DateTime lastUsed)
            {
                var displayName = Path.GetFileName(filePath);
                return new RecentFileEntry(filePath, displayName, lastUsed);
            }
        }
    }
}
