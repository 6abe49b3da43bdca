// Stand-in for the maker's framework (TalmeRo.Interop.DataObjects): drag-and-drop data over a
// Windows Forms data object (which also wraps an OLE one); the auto-delete kind deletes the dropped
// files, and their folders when asked, once it is disposed.
using System;
using System.IO;
using System.Windows.Forms;

namespace TalmeRo.Interop.DataObjects
{
    public class ZDataObject : IDisposable
    {
        private readonly IDataObject data;
        private readonly bool autoDeleteFiles;

        protected ZDataObject(IDataObject data, bool autoDeleteFiles)
        {
            this.data = data;
            this.autoDeleteFiles = autoDeleteFiles;
        }

        public static ZDataObject FromData(object data, bool autoDeleteFiles)
        {
            return new ZDataObject(data as IDataObject ?? new DataObject(data), autoDeleteFiles);
        }

        public bool GetDataPresent(string format) => data.GetDataPresent(format);

        public object GetData(string format) => data.GetData(format);

        public void SetData(string format, object value) => data.SetData(format, value);

        public void Dispose()
        {
            if (autoDeleteFiles && GetData(DataFormats.FileDrop) is string[] files)
            {
                foreach (var file in files)
                    DeleteFile(file);
            }
        }

        protected virtual void DeleteFile(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }
    }

    public class ZAutoDeleteFileDropDataObject : ZDataObject
    {
        private readonly bool deleteFolders;

        public ZAutoDeleteFileDropDataObject(string[] files, bool deleteFolders)
            : base(new DataObject(DataFormats.FileDrop, files), true)
        {
            this.deleteFolders = deleteFolders;
        }

        protected override void DeleteFile(string file)
        {
            base.DeleteFile(file);
            var folder = Path.GetDirectoryName(file);
            if (deleteFolders && Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                Directory.Delete(folder);
        }
    }
}
