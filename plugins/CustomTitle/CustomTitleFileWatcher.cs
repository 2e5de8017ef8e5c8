/*
 * Raises Changed when one file is changed, created, deleted or renamed, or when the folder holding
 * it is renamed. Two FileSystemWatcher instances watch the folder above the file's folder,
 * including its subfolders. Start tears down any earlier pair before building new ones, and Stop
 * disposes them. Start, Stop and the file event handler share one lock, so a file event that
 * arrives after Stop finds no watcher and is dropped.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _readWriteLock = new object();
        /// <summary>
        /// Starts as an empty delegate, so InvokeChanged can call it without a null check.
        /// </summary>
        private EventHandler _changed = delegate { };
        private FileSystemWatcher _fileWatcher;
        private FileSystemWatcher _directoryWatcher;
        private readonly string _filePath;
        private readonly string _fileName;
        private readonly string _directoryPath;
        private readonly string _directory;

        public CustomTitleFileWatcher(string path)
        {
            _filePath = path;
            _fileName = Path.GetFileName(path);
            _directoryPath = Path.GetDirectoryName(path);
            // This is the file's grandparent folder: for C:\a\b\t.txt it is C:\a, which lets a
            // rename of b itself be seen.
            _directory = Path.GetDirectoryName(_directoryPath);
        }

        public event EventHandler Changed
        {
            add
            {
                EventHandler handler;
                EventHandler current = _changed;
                // Lock-free subscribe: the new list is swapped in only if no other thread replaced
                // _changed since the snapshot; otherwise the loop retries with the newer list.
                do
                {
                    handler = current;
                    EventHandler changed = (EventHandler)Delegate.Combine(handler, value);
                    current = Interlocked.CompareExchange(ref _changed, changed, handler);
                } while (current != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler current = _changed;
                do
                {
                    handler = current;
                    EventHandler changed = (EventHandler)Delegate.Remove(handler, value);
                    current = Interlocked.CompareExchange(ref _changed, changed, handler);
                } while (current != handler);
            }
        }

        public void Start()
        {
            lock (_readWriteLock)
            {
                try
                {
                    // The lock is reentrant, so Stop can run here and drop any earlier watchers
                    // before new ones are made.
                    Stop();

                    _fileWatcher = new FileSystemWatcher(_directory, _fileName);
                    _fileWatcher.Changed += WatcherEventHandler;
                    _fileWatcher.Created += WatcherEventHandler;
                    _fileWatcher.Deleted += WatcherEventHandler;
                    _fileWatcher.Renamed += WatcherEventHandler;
                    // Subfolders are included because the watched folder is the grandparent; the
                    // handler keeps only events whose full path is the file.
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.EnableRaisingEvents = true;

                    _directoryWatcher = new FileSystemWatcher(_directory);
                    _directoryWatcher.Renamed += DirectoryRenamedEventHandler;
                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception error)
                {
                    // A failure, such as a missing folder, is logged rather than thrown.
                    ApplicationLog.WriteError(error);
                }
            }
        }

        public void Stop()
        {
            lock (_readWriteLock)
            {
                if (_fileWatcher != null)
                {
                    // Events are switched off before the handlers are detached and the watcher is
                    // disposed.
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Changed -= WatcherEventHandler;
                    _fileWatcher.Created -= WatcherEventHandler;
                    _fileWatcher.Deleted -= WatcherEventHandler;
                    _fileWatcher.Renamed -= WatcherEventHandler;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;
                    _directoryWatcher.Renamed -= DirectoryRenamedEventHandler;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }

        private void WatcherEventHandler(object sender, FileSystemEventArgs e)
        {
            lock (_readWriteLock)
            {
                // The null check under the lock drops events delivered after Stop ran; the path
                // match ignores case.
                if (_fileWatcher != null && string.Compare(e.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    InvokeChanged();
                }
            }
        }

        private void DirectoryRenamedEventHandler(object sender, RenamedEventArgs e)
        {
            // Fires when the file's folder is renamed and the file is at the new path, when a
            // folder is renamed to the file's folder path and holds the file, or when the file
            // itself is renamed away.
            if ((string.Compare(e.OldFullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName)))
                || (string.Compare(e.FullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName)))
                || string.Compare(e.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                InvokeChanged();
            }
        }

        private void InvokeChanged()
        {
            // Handlers run on the watcher's event thread; for file events they run while the lock
            // is held.
            _changed(this, EventArgs.Empty);
        }
    }
}
