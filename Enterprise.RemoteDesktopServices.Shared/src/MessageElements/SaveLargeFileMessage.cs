/*
 * Carries one step of a large-file save: a command with a file name, a file id, or a file id plus
 * a block of data and its SHA256 hash. CheckIfDataIsValid uses that hash to check the block on
 * arrival. The public properties are what XmlSerializer writes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public sealed class SaveLargeFileMessage
    {
        public SaveLargeFileMessage()
        {
        }

        public SaveLargeFileMessage(SaveLargeFileMessageCommand command, string fileName)
        {
            this.Command = command;
            this.FileName = fileName;
        }

        public SaveLargeFileMessage(SaveLargeFileMessageCommand command, int fileId, byte[] data)
            : this(command, fileId)
        {
            // The hash is taken from data as given, so a freshly built message always validates.
            this.DataHash = GetHash(data);
            this.Data = data;
        }

        public SaveLargeFileMessage(SaveLargeFileMessageCommand command, int fileId)
        {
            this.Command = command;
            this.FileId = fileId;
        }

        public SaveLargeFileMessageCommand Command { get; set;}
        public string FileName { get; set; }
        public int FileId { get; set; }
        public byte[] DataHash { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Throws ArgumentNullException when DataHash or Data is null, as on messages built without
        /// data.
        /// </summary>
        public bool CheckIfDataIsValid()
        {
            return DataHash.SequenceEqual(GetHash(Data));
        }

        private static byte[] GetHash(byte[] data)
        {
            using (var cryptoService = SHA256.Create())
            {
                return cryptoService.ComputeHash(data);
            }
        }
    }
}
