/*
 * Serializable list of selected items plus a text form of the whole selection. Explicit
 * ISelectedItemCollection members return the public fields, so the list can be used through that
 * interface.
 */
using System.Collections.Generic;

using TalmeRo.Interop.DataObjects;

using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly ("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public class RemoteSelectedItemMessages : ISelectedItemCollection
    {
        IEnumerable<ISelectedItem> ISelectedItemCollection.SelectedItemMessages
        {
            get { return this.SelectedItemMessages; }
        }

        public string SelectedItemCollectionAsText;

        string ISelectedItemCollection.SelectedItemCollectionAsText
        {
            get { return this.SelectedItemCollectionAsText; }
        }

        public List<RemoteSelectedItemMessage> SelectedItemMessages = new List<RemoteSelectedItemMessage> ();
    }
}
