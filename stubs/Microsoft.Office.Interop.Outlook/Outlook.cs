// Stand-in for Outlook and its interop assembly (Microsoft.Office.Interop.Outlook, not served): the
// members the suite calls. Items live as text files under <temp>/Outlook: Save writes the draft,
// SaveAs the given path, Display writes the shown mail to Displayed/ and then plays the user who
// clicks Send at once, and Send files it under Sent/ and raises the item's property change for
// "ReceivedTime" as Outlook does once the mail is sent.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
    }

    public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);

    public interface Application
    {
        object CreateItem(OlItemType ItemType);

        NameSpace GetNamespace(string Type);
    }

    public class ApplicationClass : Application
    {
        public object CreateItem(OlItemType ItemType) => new MailItem();

        public NameSpace GetNamespace(string Type) => new NameSpace();
    }

    public class NameSpace
    {
        public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
        {
        }
    }

    public class Recipients
    {
        private readonly List<string> names = new List<string>();

        public int Count => names.Count;

        public void Add(string Name) => names.Add(Name);

        public override string ToString() => string.Join("; ", names);
    }

    public class MailItem
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "Outlook");

        private readonly string entryId = Guid.NewGuid().ToString("N");

        public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;

        public Recipients Recipients { get; } = new Recipients();

        public string Subject { get; set; }

        public void Save() => SaveAs(Path.Combine(Folder, "Drafts", entryId + ".msg"));

        public void SaveAs(string Path, object Type = null)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, $"To: {Recipients}\r\nSubject: {Subject}\r\n");
        }

        public void Display(object Modal = null)
        {
            SaveAs(Path.Combine(Folder, "Displayed", entryId + ".msg"));
            Send();
        }

        public void Send()
        {
            SaveAs(Path.Combine(Folder, "Sent", entryId + ".msg"));
            PropertyChange?.Invoke("ReceivedTime");
        }
    }
}
