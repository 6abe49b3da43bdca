/*
 * Tracks one local file opened for the user. Unless read-only, a FileSystemWatcher on the file's
 * folder reports edits that FileWatcherChangedHelper accepts, given the last-write time passed in;
 * it sets HasFileChanged and passes the session id to onChanged. Start hands the path to an
 * invoker, which launches it and later reports the session end. Dispose calls
 * FileService.RemoveFile, stops watching, tries to delete the file, and then disposes the invoker.
 */
using System;
using System.IO;

namespace Enterprise.Remoting.ClientServices
{
    using TalmeRo.Common;

    public class FileSession : IDisposable
    {
        private readonly Action<Guid> onChanged;
        private readonly Action<int> onSessionEnd;
        /// <summary>
        /// Baseline last-write time taken at construction. Each watcher event is compared against
        /// it.
        /// </summary>
        private readonly DateTime tempFileLastWriteTime;

        private FileSystemWatcher watcher;
        private IFileSessionInvoker fileSessionInvoker;
        public FileSession(Guid id, string filepath, bool readOnly, DateTime lastWriteTime, Action<Guid> onChanged = null, Action<int> onSessionEnd = null)
        {
            this.Id = id;
            this.FilePath = filepath;
            this.tempFileLastWriteTime = lastWriteTime;
            this.onChanged = onChanged;
            this.onSessionEnd = onSessionEnd;

            if (!readOnly)
            {
                // The filter is the file's own name, so only events for this one file in the
                // folder arrive.
                this.watcher = new FileSystemWatcher(Path.GetDirectoryName(filepath), Path.GetFileName(filepath));

                this.watcher.EnableRaisingEvents = true;
                this.watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                this.watcher.Changed += this.Watcher_Changed;
                this.watcher.Renamed += this.Watcher_Changed;
            }
        }

        public Guid Id { get; }

        public string FilePath { get; }

        /// <summary>
        /// Only the watcher handler sets this, and nothing resets it. It stays false for read-only
        /// sessions, which have no watcher.
        /// </summary>
        public bool HasFileChanged { get; private set; }

        public bool IsFileOpen => this.IsFileOpenCore();

        public bool DoesFileExists => File.Exists(this.FilePath);

        public void Start(IFileSessionInvoker invoker)
        {
            this.fileSessionInvoker = invoker;
            this.fileSessionInvoker.Invoke(this.FilePath, this.onSessionEnd);
        }

        public void DisposeWatcher()
        {
            // This runs even when there is no watcher, as in read-only sessions.
            FileService.RemoveFile(this);

            if (this.watcher != null)
            {
                this.watcher.Changed -= this.Watcher_Changed;
                this.watcher.Renamed -= this.Watcher_Changed;
                this.watcher.Dispose();
                // With the field cleared, a second call skips the unsubscribe and the dispose.
                this.watcher = null;
            }
        }

        public void Dispose()
        {
            this.DisposeWatcher();

            if (File.Exists(this.FilePath))
            {
                // A failed delete, for example while the file is still locked, is swallowed unless
                // it is a critical exception.
                try
                {
                    File.Delete(this.FilePath);
                }
                catch (Exception exception)
                when (!exception.IsCriticalException())
                {
                    // ignore
                }
            }

            // The invoker is null if Start was never called.
            this.fileSessionInvoker?.Dispose();
        }

        private bool IsFileOpenCore()
        {
            bool opened = false;

            if (File.Exists(this.FilePath))
            {
                try
                {
                    // If another process holds any handle on the file, opening it with
                    // FileShare.None throws IOException, and that counts as open. A missing file
                    // gives false.
                    using (File.Open(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    opened = true;
                }
            }

            return opened;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (FileWatcherChangedHelper.IsFileReallyChanged(this.FilePath, e.FullPath, this.tempFileLastWriteTime, e.ChangeType))
            {
                this.HasFileChanged = true;
                this.onChanged?.Invoke(this.Id);
            }
        }
    }
}
