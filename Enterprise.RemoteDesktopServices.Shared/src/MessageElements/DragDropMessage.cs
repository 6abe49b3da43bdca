/*
 * Packs dropped files, contents included, into a serializable message and unpacks them on the
 * other side. Both factories read each existing file into a FileDropData that holds its bytes and
 * hash, and add its length to a running total; an I/O error is reported and that file is skipped.
 * CreateDataObject writes each payload to a temp file and lists those paths in a drag data object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using TalmeRo.Interop.DataObjects;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public class DragDropMessage
    {
        /// <summary>
        /// Private, so XmlSerializer skips it and a rebuilt message reports 0. Being an int, a
        /// total past int.MaxValue makes the checked add throw OverflowException, which the
        /// IOException handlers do not catch.
        /// </summary>
        private int messageSize;
        public List<FileDropData> fileDrop = new List<FileDropData>();

        /// <summary>
        /// isServerVersionFIPSCompatible is passed to FileDropData: true hashes with SHA256, false
        /// with MD5.
        /// </summary>
        public static DragDropMessage CreateDragDropMessage(ZDataObject dataObject, INotificationService notificationService,
            bool isServerVersionFIPSCompatible = true)
        {
            var rdpDragDropMessage = new DragDropMessage();

            if (dataObject.GetDataPresent(DataFormats.FileDrop))
            {
                var fileDropList = (string[])dataObject.GetData(DataFormats.FileDrop);

                if (fileDropList != null)
                {
                    foreach (var fileDrop in fileDropList)
                    {
                        // File.Exists is false for folders and missing paths, so those are skipped
                        // without notice.
                        if (File.Exists(fileDrop))
                        {
                            try
                            {
                                var fileDropData = new FileDropData(fileDrop,
                                    File.ReadAllBytes(fileDrop),
                                    isServerVersionFIPSCompatible);
                                rdpDragDropMessage.messageSize = checked(rdpDragDropMessage.messageSize + fileDropData.fileData.Length);
                                rdpDragDropMessage.fileDrop.Add(fileDropData);
                            }
                            catch (IOException e)
                            {
                                // The error is shown and only this file is left out; the files
                                // after it are still read.
                                notificationService.ShowError(null, e.Message);
                            }
                        }
                    }
                }
            }

            return rdpDragDropMessage;
        }

        public static DragDropMessage CreateDragDropMessage(DragDropLiteMessage dataObject, INotificationService notificationService,
            bool isServerVersionFIPSCompatible = true)
        {
            var rdpDragDropMessage = new DragDropMessage();

            foreach (var fileDrop in dataObject.fileDrop)
            {
                if (File.Exists(fileDrop))
                {
                    try
                    {
                        var fileDropData = new FileDropData(fileDrop,
                            File.ReadAllBytes(fileDrop),
                            isServerVersionFIPSCompatible);
                        rdpDragDropMessage.messageSize = checked(rdpDragDropMessage.messageSize + fileDropData.fileData.Length);
                        rdpDragDropMessage.fileDrop.Add(fileDropData);

                        // Deletion happens only after the file was read and added, so an
                        // IOException from the delete is reported while the file is already in the
                        // message.
                        if (dataObject.NeedCleanUpTempFile)
                        {
                            File.Delete(fileDrop);
                        }
                    }
                    catch (IOException e)
                    {
                        notificationService.ShowError(null, e.Message);
                    }
                }
            }

            return rdpDragDropMessage;
        }

        public ZDataObject CreateDataObject()
        {
            ZDataObject dataObject;

            if (fileDrop.Count > 0)
            {
                // Each payload gets a temp path from TempFileHelper based on its file name. The
                // array keeps the order of fileDrop, so index i pairs a path with its bytes in the
                // loop below.
                var dropedFilesName = Array.ConvertAll(fileDrop.ToArray(), item => TempFileHelper.GetTempFile(item.fileName));
                dataObject = new ZAutoDeleteFileDropDataObject(dropedFilesName, false);
                dataObject.SetData(DataFormats.FileDrop, dropedFilesName);

                for (var i = 0; i < fileDrop.Count; i = checked(i + 1))
                {
                    File.WriteAllBytes(dropedFilesName[i], fileDrop[i].fileData);
                }
            }
            else
            {
                dataObject = ZDataObject.FromData(new DataObject(), false);
            }

            return dataObject;
        }

        public int GetMessageSize()
        {
            return this.messageSize;
        }

        /// <summary>
        /// One dropped file: the path as the sender saw it, its bytes and their hash. The private
        /// constructor is for XmlSerializer.
        /// </summary>
        public class FileDropData
        {
            public byte[] fileHash;
            public string fileName;
            public byte[] fileData;

            private FileDropData()
            {
            }

            public FileDropData(string fileName, byte[] fileData, bool isFIPS = true)
            {
                this.fileName = fileName;
                this.fileData = fileData;

                // For example, SHA256 gives a 32-byte hash and MD5 a 16-byte one; the algorithm
                // object is disposed once the hash is taken.
                using (HashAlgorithm cryptoService = CreateHashObject(isFIPS))
                {
                    this.fileHash = cryptoService.ComputeHash(fileData);
                }
            }

            /// <summary>
            /// Recomputes a hash of fileData, with MD5 when fileHash has MD5's 16 bytes and SHA256
            /// otherwise, and compares it byte for byte with fileHash; a message missing either array
            /// counts as corrupted.
            /// </summary>
            public bool IsDataCorrupted
            {
                get
                {
                    if ((this.fileHash != null) && (this.fileData != null))
                    {
                        using (HashAlgorithm cryptoService = CreateHashObject(this.fileHash.Length != 16))
                        {
                            return(!this.fileHash.SequenceEqual(cryptoService.ComputeHash(this.fileData)));
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            private HashAlgorithm CreateHashObject(bool isFIPS)
            {
                if (!isFIPS)
                {
                    return MD5.Create();
                }

                return SHA256.Create();
            }
        }
    }
}
