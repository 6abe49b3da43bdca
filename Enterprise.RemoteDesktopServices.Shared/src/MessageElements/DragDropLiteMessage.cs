/*
 * Carries only the paths of dropped files plus a window title-and-handle string, not the file
 * contents, and rebuilds a drag data object from those paths. The private size counter is left out
 * of serialization, while NeedCleanUpTempFile travels with the message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

using TalmeRo.Interop.DataObjects;

using Enterprise.RemoteDesktopServices;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly ("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public class DragDropLiteMessage
    {
        private long messageSize;
        public List<string> fileDrop = new List<string> ();
        public string windowTitleAndHwnd = string.Empty;

        public ZDataObject CreateDataObject()
        {
            ZDataObject dataObject;

            if (fileDrop.Count > 0)
            {
                string[] fileDropArray = fileDrop.ToArray();
                dataObject = new ZAutoDeleteFileDropDataObject(fileDropArray, false);
                dataObject.SetData(DataFormats.FileDrop, fileDropArray);
            }
            else
            {
                // With no files an empty data object is still returned, never null.
                dataObject = ZDataObject.FromData(new DataObject(), false);
            }

            return dataObject;
        }

        public long GetMessageSize()
        {
            return this.messageSize;
        }

        public void AddToMessageSize(long size)
        {
            // checked makes an overflowing total throw OverflowException instead of wrapping.
            checked
            {
                this.messageSize += size;
            }
        }

        public bool NeedCleanUpTempFile { get; set; }
    }
}
