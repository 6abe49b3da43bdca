/*
 * Receives a large file from the server in chunks and writes it to a client path. Begin creates or
 * empties a "<path>.tmp" file and returns a new numeric id mapped to the path. Data appends each
 * valid chunk to that temp file by id. End drops the id and replaces any existing target with the
 * temp file. The id map is a single process-wide instance, and every non-critical exception,
 * including an unknown command, becomes an Unknown error response carrying the exception text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using TalmeRo.Common;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal sealed class SaveLargeFileHandler : XmlMessageHandlerWithReturn<SaveLargeFileMessage, SaveLargeFileResponseMessage>
    {
        protected override SaveLargeFileResponseMessage DoHandle(IEnterpriseChannel channel, SaveLargeFileMessage message)
        {
            try
            {
                switch (message.Command)
                {
                    case SaveLargeFileMessageCommand.Begin:
                        // Calling Begin twice for one path empties the same temp file again and
                        // leaves both ids pointing at it.
                        FileJoiner.Initialize(message.FileName);

                        return new SaveLargeFileResponseMessage
                        {
                            FileId = FilePathMemory.Instance.GetNewFileId(message.FileName)
                        };

                    case SaveLargeFileMessageCommand.Data:
                        string filePath;
                        if (!FilePathMemory.Instance.TryGetFilePath(message.FileId, out filePath))
                        {
                            return new SaveLargeFileResponseMessage
                            {
                                FileId = message.FileId,
                                Error = SaveFileErrorCode.FileMatchingIdNotFound,
                            };
                        }

                        // Invalid data is rejected before anything is written, so the temp file
                        // holds only accepted chunks.
                        if (!message.CheckIfDataIsValid())
                        {
                            return new SaveLargeFileResponseMessage
                            {
                                FileId = message.FileId,
                                Error = SaveFileErrorCode.CorruptedData
                            };
                        }

                        FileJoiner.Append(filePath, message.Data);

                        return new SaveLargeFileResponseMessage
                        {
                            FileId = message.FileId
                        };

                    case SaveLargeFileMessageCommand.End:
                        string completedFilePath;
                        if (!FilePathMemory.Instance.TryGetFilePath(message.FileId, out completedFilePath))
                        {
                            return new SaveLargeFileResponseMessage
                            {
                                FileId = message.FileId,
                                Error = SaveFileErrorCode.FileMatchingIdNotFound,
                            };
                        }

                        // The id is removed before the rename, so if Complete throws, a repeated
                        // End gets FileMatchingIdNotFound rather than another attempt.
                        FilePathMemory.Instance.Remove(message.FileId);

                        FileJoiner.Complete(completedFilePath);

                        return new SaveLargeFileResponseMessage
                        {
                            FileId = message.FileId
                        };

                    default:
                        // Thrown inside the try block, so the caller gets an Unknown error
                        // response, not an exception.
                        throw new InvalidOperationException(string.Format("Unknown command value: {0}", message.Command));
                }
            }
            catch (Exception ex) when (!ex.IsCriticalException())
            {
                return new SaveLargeFileResponseMessage
                {
                    FileId = message.FileId,
                    Error = SaveFileErrorCode.Unknown,
                    ErrorMessage = ex.ToString()
                };
            }
        }

        private static class FileJoiner
        {
            /// <summary>
            /// For "C:\out\a.zip" the temp file is "C:\out\a.zip.tmp".
            /// </summary>
            private static string GetTempPath(string filePath)
            {
                return $"{filePath}.tmp";
            }

            public static void Initialize(string filePath)
            {
                var directory = Path.GetDirectoryName(filePath);
                Directory.CreateDirectory(directory);

                // Opening with FileMode.Create and closing at once creates the file or truncates
                // it to zero length.
                using var stream = new FileStream(GetTempPath(filePath), FileMode.Create, FileAccess.Write, FileShare.Read);
            }

            public static void Append(string filePath, byte[] data)
            {
                // Each chunk opens, writes, flushes and closes the file, so no handle stays open
                // between Data messages; FileShare.Read lets others read it meanwhile.
                using var stream = File.Open(GetTempPath(filePath), FileMode.Append, FileAccess.Write, FileShare.Read);

                stream.Write(data, 0, data.Length);
                stream.Flush();
            }

            public static void Complete(string filePath)
            {
                // File.Move does not overwrite an existing file, so the target is deleted first.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.Move(GetTempPath(filePath), filePath);
            }
        }

        private sealed class FilePathMemory
        {
            public static readonly FilePathMemory Instance = new FilePathMemory();

            private readonly ConcurrentDictionary<int, string> fileIdPathMapper = new ConcurrentDictionary<int, string>();

            /// <summary>
            /// Incremented atomically, so the first id is 1 and concurrent Begin calls get distinct
            /// ids.
            /// </summary>
            private int lastFileId;

            private FilePathMemory()
            {
            }

            public int GetNewFileId(string filePath)
            {
                var fileId = Interlocked.Increment(ref this.lastFileId);

                // Each id is fresh, so this normally adds; the update branch would only replace
                // the path.
                this.fileIdPathMapper.AddOrUpdate(fileId, filePath, (existingId, existingPath) => filePath);

                return fileId;
            }

            public bool TryGetFilePath(int fileId, out string filePath)
            {
                return this.fileIdPathMapper.TryGetValue(fileId, out filePath);
            }

            public void Remove(int fileId)
            {
                this.fileIdPathMapper.TryRemove(fileId, out _);
            }
        }
    }
}
