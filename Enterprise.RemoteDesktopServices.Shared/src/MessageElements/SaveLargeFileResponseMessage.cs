/*
 * Reply to a large-file save step, holding the file id it concerns, a SaveFileErrorCode and an
 * error message text.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public sealed class SaveLargeFileResponseMessage
    {
        public SaveLargeFileResponseMessage()
        {
        }

        public int FileId { get; set; }
        public SaveFileErrorCode Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
