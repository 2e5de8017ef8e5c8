/*
 * Finds the most recently used file whose path matches a filter by reading the per-user Windows
 * jump list files (*.automaticDestinations-ms), parsing each with JumpList.LoadAutoJumplist and
 * caching the results by app id. A second cache maps a process id to the app id that last gave a
 * match. A later lookup for the same process first reloads and searches only that one list, and
 * falls back to a full scan when it finds nothing. Parsed lists are refreshed only when their
 * file's write time moves forward, and lists older than about a day are evicted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Files and cached lists are kept only while their time is later than midnight of the day
        /// before today, so a file last written two days ago is skipped and its cached list
        /// evicted.
        /// </summary>
        private readonly TimeSpan jumpListCacheTimeout = TimeSpan.FromDays(1);
        private readonly TimeSpan lruCacheTimeout = TimeSpan.FromHours(1);

        /// <summary>
        /// Compared exactly and case-sensitively with a jump list file's name without extension;
        /// matching files are left out of the full scan but not when a single file is reloaded.
        /// </summary>
        private readonly string[] ignoredApplications = new[] { "pdf", "xls" };

        /// <summary>
        /// Parsed jump lists keyed by app id, each stored with the last write time of its source
        /// file so that a file is parsed again only after it changes.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> cachedAutomaticDestinations;
        /// <summary>
        /// Maps a process id to the app id whose list last supplied a match, holding up to 10
        /// entries for one hour.
        /// </summary>
        private readonly LruCache<int, string> cachedAppIds;

        private readonly object registerEncodingProviderLock;
        private bool codePagesEncodingProviderRegistered = false;

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Enabling registers the code-pages provider so legacy code-page encodings can be
        /// resolved; disabling only clears the flag.
        /// </summary>
        public void SetIsEnabled(
            bool enabled)
        {
            IsEnabled = enabled;

            if (enabled)
                EnsureCodePagesEncodingProviderRegistered();
        }

        public JumpListRecentFileRetriever()
        {
            cachedAutomaticDestinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
            cachedAppIds = new LruCache<int, string>(
                maxCacheItems: 10,
                cacheExpiration: lruCacheTimeout
            );
            registerEncodingProviderLock = new object();
        }

        /// <summary>
        /// The full path of the newest recent file whose name matches the filter. The jump list of
        /// the app id that answered before for this process is asked first; wasCached tells that the
        /// answer came through it.
        /// </summary>
        public (string fileName, bool wasCached) GetRecentFilePathDocument(
            string fileNameContainsFilter,
            int processId)
        {
            var cachedAutomaticDestination = GetCachedAutomaticDestination(processId);

            var newestFile = cachedAutomaticDestination != null
                ? GetNewestRecentFile(cachedAutomaticDestination, fileNameContainsFilter)
                : GetNewestRecentFiles(fileNameContainsFilter);

            // Only a found file records its app id, so the next call for this process goes
            // straight to that list; a miss leaves any older mapping in place.
            if (newestFile.appId != null)
                cachedAppIds.Set(processId, newestFile.appId);

            // wasCached is true whenever a cached list was tried, even when the answer came from
            // the full-scan fallback.
            return (newestFile.path, cachedAutomaticDestination != null);
        }

        private (
            string appId,
            string path,
            DateTimeOffset? lastModified)
            GetNewestRecentFiles(
                string fileNameContainsFilter
            )
        {
            UpdateCachedJumplists();

            return GetNewestMatchingFile(
                fileNameContainsFilter,
                cachedAutomaticDestinations
                    .Values
                        .ToArray()
            );
        }

        private (
            string appId,
            string path,
            DateTimeOffset? lastModified)
            GetNewestRecentFile(
                AutomaticDestinationWithTimestamp changedAutomaticDestination,
                string fileNameContainsFilter
            )
        {
            // Reloads just this one file, and only if its write time has moved past the cached
            // one.
            UpdateCachedJumplists(
                changedAutomaticDestination: changedAutomaticDestination
            );

            var newestFile = GetNewestMatchingFile(
                fileNameContainsFilter,
                changedAutomaticDestination
            );

            // A miss in the app's own list falls back to refreshing and searching every list.
            return newestFile.path == null
                ? GetNewestRecentFiles(
                    fileNameContainsFilter: fileNameContainsFilter
                )
                : newestFile;
        }

        /// <summary>
        /// Returns null when the process has no entry or that app's list has since been evicted from
        /// the dictionary.
        /// </summary>
        private AutomaticDestinationWithTimestamp GetCachedAutomaticDestination(
            int processId
        )
        {
            var appId = cachedAppIds.GetValueOrDefault(
                processId
            );

            if (appId == null)
                return null;

            return cachedAutomaticDestinations
               .GetValueOrDefault(
                   key: appId
               );
        }

        private (
            string appId,
            string path,
            DateTimeOffset? lastModified
        )
        GetNewestMatchingFile(
            string fileNameContainsFilter,
            params AutomaticDestinationWithTimestamp[] automaticDestinations)
        {
            // Flattens every entry of every list, pairs it with its list's app id, and keeps those
            // whose path contains the filter, ignoring case.
            var newestFile = automaticDestinations
                .SelectMany(it => it.AutomaticDestination.DestListEntries.Select(e => new { e, it.AutomaticDestination.AppId.AppId }))
                .Where(it => it.e.Path.Contains(fileNameContainsFilter, StringComparison.InvariantCultureIgnoreCase))
                .Select(it =>
                {
                    // Path.GetFileName can throw on a malformed path; such entries are dropped
                    // instead of failing the whole search.
                    try
                    {
                        return new
                        {
                            path = it.e.Path,
                            fileName = Path.GetFileName(it.e.Path),
                            lastModified = it.e.LastModified,
                            appId = it.AppId
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(it => it != null)
                .OrderByDescending(it => it.lastModified)
                .ToArray()
                .FirstOrDefault(it => IsDirectChild(it.fileName, fileNameContainsFilter));

            return (newestFile?.appId, newestFile?.path, newestFile?.lastModified);
        }

        private void UpdateCachedJumplists(
            AutomaticDestinationWithTimestamp changedAutomaticDestination = null)
        {
            var automaticDestinationFiles = GetAutomaticDestinationFiles(
                file: changedAutomaticDestination?.AutomaticDestination.SourceFile
            );

            for (var i = 0; i < automaticDestinationFiles.Length; i++)
            {
                var file = automaticDestinationFiles[i];

                var cached = cachedAutomaticDestinations.GetValueOrDefault(file.AppId);

                // A file whose write time is not later than the cached one is not parsed again.
                if (cached != null
                    && file.Timestamp <= cached.Timestamp)
                    continue;

                var autoDestList = JumpList.JumpList.LoadAutoJumplist(file.FilePath);

                cachedAutomaticDestinations[file.AppId] = new AutomaticDestinationWithTimestamp(
                    automaticDestination: autoDestList,
                    timestamp: file.Timestamp
                );
            }

            // Evicts lists whose file time is before yesterday's midnight; this runs after every
            // refresh, including a single-file one.
            var obsoleteAutomaticDestinations = cachedAutomaticDestinations
                .Values
                    .Where(it => it.Timestamp < DateTime.Today.Subtract(jumpListCacheTimeout))
                    .Select(it => it.AutomaticDestination.AppId.AppId)
                    .ToArray();

            foreach (var automaticDestination in obsoleteAutomaticDestinations)
                cachedAutomaticDestinations.Remove(automaticDestination);
        }

        private RecentFileEntry[] GetAutomaticDestinationFiles(
            string file)
        {
            const string automaticDestinationFolder = "Microsoft\\Windows\\Recent\\AutomaticDestinations\\";
            const string automaticDestinationExtension = "*.automaticDestinations-ms";

            // Given a file, only that file is read, without the age and ignored-application
            // filters applied to the full scan.
            if (file != null)
            {
                var fileInfo = new FileInfo(fileName: file);

                var automaticDestinationFile = RecentFileEntry
                    .Create(
                        path: file,
                        lastWriteTime: fileInfo.LastWriteTime
                    );

                return new[] { automaticDestinationFile };
            }

            var directoryFiles = new DirectoryInfo(
                path: Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        automaticDestinationFolder
                    )
                )
                .GetFiles(searchPattern: automaticDestinationExtension);

            return directoryFiles
                .Select(it => RecentFileEntry.Create(it.FullName, it.LastWriteTime))
                .Where(it =>
                    it.Timestamp > DateTime.Today.Subtract(jumpListCacheTimeout)
                    && ignoredApplications.Contains(it.AppId) == false)
                .ToArray();
        }

        /// <summary>
        /// Registration is process-wide; the lock and flag keep this instance from registering more
        /// than once, even if it is enabled from several threads at once.
        /// </summary>
        private void EnsureCodePagesEncodingProviderRegistered()
        {
            lock (registerEncodingProviderLock)
            {
                if (codePagesEncodingProviderRegistered)
                    return;

                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                codePagesEncodingProviderRegistered = true;
            }
        }

        internal class RecentFileEntry
        {
            public string FilePath { get; }
            public string AppId { get; }
            public DateTime Timestamp { get; }

            public RecentFileEntry(string path, string application, DateTime fileTimestamp)
            {
                FilePath = path;
                AppId = application;
                Timestamp = fileTimestamp;
            }

            /// <summary>
            /// The app id is the file name without extension, so a file named
            /// abc.automaticDestinations-ms gets the app id abc.
            /// </summary>
            public static RecentFileEntry Create(string path, DateTime lastWriteTime)
            {
                var application = System.IO.Path.GetFileNameWithoutExtension(path);

                return new RecentFileEntry(
                    path: path,
                    application: application,
                    fileTimestamp: lastWriteTime
                );
            }
        }

        /// <summary>
        /// True when filePath equals the filter, ignoring case, or continues it with a backslash
        /// and then a name without further backslashes. For example, with the filter C:\Docs,
        /// C:\Docs\a.txt passes, while C:\Docs\sub\a.txt and C:\Docs2 fail.
        /// </summary>
        internal static bool IsDirectChild(string filePath, string fileNameContainsFilter)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            var fullPathMatches = filePath
                .StartsWith(
                    value: fileNameContainsFilter,
                    comparisonType: StringComparison.InvariantCultureIgnoreCase
                );

            if (!fullPathMatches)
                return false;

            var remainder = filePath.Substring(
                startIndex: fileNameContainsFilter.Length
            );

            if (remainder.StartsWith("\\"))
            {
                // Equal first and last indexes mean the remainder holds a single backslash, the
                // one at its start.
                if (remainder.LastIndexOf('\\') == remainder.IndexOf('\\'))
                    return true;
            }

            return remainder == string.Empty;
        }
    }
}
