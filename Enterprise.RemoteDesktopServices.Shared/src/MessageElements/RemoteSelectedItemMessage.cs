/*
 * Serializable description of one selected file: name, source name, last write time and size.
 * Explicit ISelectedItem properties return the public fields, which are what XmlSerializer writes.
 */
using System;

using TalmeRo.Interop.DataObjects;

using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly ("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public class RemoteSelectedItemMessage : ISelectedItem
    {
        public string FileName;
        public string SourceFileName;
        public DateTime WriteTime;
        public long FileSize;

        string ISelectedItem.FileName
        {
            get { return this.FileName; }
        }

        string ISelectedItem.SourceFileName
        {
            get { return this.SourceFileName; }
        }

        DateTime ISelectedItem.WriteTime
        {
            get { return this.WriteTime; }
        }

        long ISelectedItem.FileSize
        {
            get { return this.FileSize; }
        }
    }
}
