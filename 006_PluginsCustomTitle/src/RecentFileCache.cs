/*
 * Holds one cached document together with the process handle of the application it came from. A
 * lookup returns it only while the same process is asked about. A mismatch clears it and resets
 * the retry count. Each counted jump-list retry adds 4 and drops the cached document. The limit is
 * passed once the count exceeds 7, that is, on the second counted call (4, then 8).
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        CachedDocument _recentFileCache;
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo) =>
            _recentFileCache = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.CheckProcess);

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_recentFileCache == null)
                return null;

            // Both the process-handle check and the base check must pass.
            if (!_recentFileCache.IsValidFor(applicationInfo))
                _recentFileCache = null;
            else
                return _recentFileCache.DocumentInfo;

            _retryCount = 0;
            return null;
        }

        /// <summary>
        /// With false, only reports the current state without counting.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _retryCount += 4;
                _recentFileCache = null;
            }

            return _retryCount > 7;
        }

        internal class CachedDocument : DocumentCache
        {
            public IntPtr CacheHandle { get; set; }

            public CachedDocument(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
            {
                CacheHandle = PluginHelpers.ProcessHandle(applicationInfo);
            }

            public bool IsValidFor(ApplicationInfo applicationInfo)
            {
                // A zero handle means no handle was obtained, so the cache never matches.
                if (CacheHandle == IntPtr.Zero)
                    return false;

                var processHandle = PluginHelpers.ProcessHandle(applicationInfo);
                if (processHandle != CacheHandle)
                    return false;

                return base.IsValidFor(applicationInfo);
            }
        }
    }
}
