/*
 * Remembers the last document found for a window and returns it while the window handle is
 * unchanged and the base cache still reports it current and matching. Once the entry is stale, it
 * is dropped and the retry counter is reset. Each counted jump-list retry also drops the cached
 * document, and the limit counts as exceeded after more than three retries.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private WindowDocumentCache _lastDocument { get; set; }
        public void Cache(
            ApplicationInfo applicationInfo,
            DocumentInfo documentInfo)
        {
            _lastDocument = new WindowDocumentCache(
                application: applicationInfo,
                document: documentInfo,
                cacheType: DocumentCacheOption.UpToAutomaticDestinationName
            );
        }

        public DocumentInfo GetOrClearFromCache(
            ApplicationInfo applicationInfo)
        {
            // Returns early when nothing is cached, so the retry count is reset only when an
            // existing entry turns out to be stale.
            if (_lastDocument == null)
                return null;

            if (_lastDocument.IsStillValid(applicationInfo))
                return _lastDocument.Document;

            _lastDocument = null;
            _retryCount = 0;

            return null;
        }

        public int _retryCount = 0;
        /// <summary>
        /// With incrementCounter false it only reports the current state; the fourth counted call
        /// is the first to return true.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(
            bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _lastDocument = null;
                ++_retryCount;
            }

            return _retryCount > 3;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            public IntPtr WindowHandle { get; set; }
            public WindowDocumentCache(
                ApplicationInfo application,
                DocumentInfo document,
                DocumentCacheOption cacheType
            ) : base(
                    application: application,
                    document: document,
                    cacheOption: cacheType
            )
            {
                WindowHandle = application.WindowHandle;
            }

            public bool IsStillValid(
                ApplicationInfo applicationInfo)
            {
                // All three checks must hold, so a new window handle invalidates the entry even
                // for the same application.
                return this.IsUpToDate() &&
                       applicationInfo.WindowHandle.Equals(WindowHandle) &&
                       this.IsMatch(applicationInfo);
            }
        }
    }
}
