/*
 * Tracks open file sessions in a shared set keyed by Guid. Open writes the supplied bytes to a
 * file in the temp folder, or reuses the temp file of an existing session for the same id, then
 * creates and starts a FileSession for it. The query methods, FetchData and Dispose look a session
 * up by id under a lock on that same set. RemoveFile is the only member here that takes entries
 * out of the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Enterprise.Remoting.ClientServices
{
    using TalmeRo.Common;

    public static class FileService
    {
        /// <summary>
        /// Every member of this class locks on this set before it reads or changes it, so the set
        /// doubles as the lock object.
        /// </summary>
        private static readonly HashSet<FileSession> openFileSessions = new HashSet<FileSession>();

        /// <summary>
        /// Open a file on shell interface
        /// </summary>
        /// <param name="id">Id of the file to open.</param>
        /// <param name="fileName">The name of the file to open.</param>
        /// <param name="data">The data contents of the file.</param>
        /// <param name="readOnly">Whether the file is read only.</param>
        /// <param name="onChanged">Action to call when file changes</param>
        public static void Open(Guid id, string fileName, byte[] data, bool readOnly, Action<Guid> onChanged, IFileSessionInvoker fileSessionInvoker, Action<int> onProcessExit = null)
        {
            // Stays null unless an earlier session for this id left a temp file that still exists;
            // null means a new file must be written.
            string filePath = null;

            lock (FileService.openFileSessions)
            {
                // When the id is already known, its watcher is stopped and its file path is reused
                // if the file is still on disk. In that case the new data is not written and the
                // existing content is kept.
                if (FileService.openFileSessions.Any(x => x.Id == id))
                {
                    FileSession file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                    // Stop watching and remove the session.
                    file.DisposeWatcher();

                    if (File.Exists(file.FilePath))
                    {
                        filePath = file.FilePath;
                    }
                }

                if (filePath == null)
                {
                    // Path.GetFileName drops any directory part of fileName, so the file always
                    // lands directly in the temp folder.
                    filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileName));

                    int index = 0;

                    // Picks the first free name. For example, if "report.pdf" exists, it tries
                    // "report[0].pdf", then "report[1].pdf", and so on.
                    while (File.Exists(filePath))
                    {
                        filePath = Path.Combine(
                            Path.GetTempPath(),
                            Path.GetFileNameWithoutExtension(fileName) + "[" + index + "]" + Path.GetExtension(fileName));

                        // checked makes the counter throw OverflowException at int.MaxValue
                        // instead of wrapping to a negative index.
                        checked
                        {
                            index = index + 1;
                        }
                    }

                    File.WriteAllBytes(filePath, data);
                    // The read-only flag is applied after the write, because writing to a file
                    // that is already marked ReadOnly would fail.
                    File.SetAttributes(filePath, readOnly == true ? FileAttributes.ReadOnly : FileAttributes.Normal);
                }
            }

            // Read outside the lock and passed to the session as the file's starting write time,
            // whether the file was just written or reused.
            var tempFileLastWriteTime = File.GetLastWriteTime(filePath);

            try
            {
                lock (FileService.openFileSessions)
                {
                    // A new session is added even when one with this id is already in the set;
                    // lookups below take the first match by id.
                    FileSession file = new FileSession(id, filePath, readOnly, tempFileLastWriteTime, onChanged, onProcessExit);

                    FileService.openFileSessions.Add(file);

                    // Start runs while the lock is held and after the session has been added, so a
                    // session whose Start throws stays in the set. Any non-critical failure is
                    // rethrown as OpenFileException.
                    file.Start(fileSessionInvoker);
                }
            }
            catch (Exception exception)
            when (!exception.IsCriticalException())
            {
                throw new OpenFileException(exception);
            }
        }


        /// <summary>
        /// Throws FileNotFoundException for an unknown id, as Exists, HasChanged and FetchData also
        /// do.
        /// </summary>
        public static bool IsOpen(Guid id)
        {
            lock (FileService.openFileSessions)
            {
                var file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                if (file == null)
                {
                    throw new FileNotFoundException();
                }

                return file.IsFileOpen;
            }
        }

        public static bool Exists(Guid id)
        {
            lock (FileService.openFileSessions)
            {
                var file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                if (file == null)
                {
                    throw new FileNotFoundException();
                }

                return file.DoesFileExists;
            }
        }

        public static bool HasChanged(Guid id)
        {
            lock (FileService.openFileSessions)
            {
                var file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                if (file == null)
                {
                    throw new FileNotFoundException();
                }

                return file.HasFileChanged;
            }
        }

        public static byte[] FetchData(Guid id)
        {
            lock (FileService.openFileSessions)
            {
                var file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                if (file == null)
                {
                    throw new FileNotFoundException();
                }

                // Reads the whole file while the lock is held, so other callers of this class wait
                // until the read finishes.
                return File.ReadAllBytes(file.FilePath);
            }
        }

        /// <summary>
        /// Unlike the query methods, an unknown id is ignored here. The session's Dispose runs
        /// while the lock is held.
        /// </summary>
        public static void Dispose(Guid id)
        {
            lock (FileService.openFileSessions)
            {
                var file = FileService.openFileSessions.FirstOrDefault(x => x.Id == id);

                if (file == null)
                {
                    return;
                }

                file.Dispose();
            }
        }

        /// <summary>
        /// Takes the same lock as the other members, so this is safe to call from a session while
        /// no other member holds it.
        /// </summary>
        internal static void RemoveFile(FileSession file)
        {
            lock (FileService.openFileSessions)
            {
                FileService.openFileSessions.Remove(file);
            }
        }
    }
}
