// Stand-in for the maker's framework (TalmeRo.Interop.DataObjects): the data of a drag whose files
// are elsewhere. It offers the selection as text and, as a file drop, the selected files, which are
// fetched through GetFileByteArrayFunction only when a drop target asks for them and written to temp
// files of the same names. It implements the shell's IAsyncOperation, so a drop target that supports
// asynchronous extraction says so by calling GetAsyncMode (IsGetAsyncModeCalled).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace TalmeRo.Interop.DataObjects
{
    public delegate byte[] GetFileByteArrayDelegate(string path);

    public abstract class DataObjectExAsync : DataObject, DataObjectExAsync.IAsyncOperation
    {
        private readonly ISelectedItem[] selectedItems;
        private string[] files;
        private bool asyncMode = true;
        private bool inOperation;

        protected DataObjectExAsync(ISelectedItemCollection selectedItems)
        {
            this.selectedItems = selectedItems.SelectedItemMessages.ToArray();
            SetData(DataFormats.UnicodeText, selectedItems.SelectedItemCollectionAsText ?? string.Empty);
            if (this.selectedItems.Length > 0)
                SetData(DataFormats.FileDrop, new string[0]);
        }

        public abstract GetFileByteArrayDelegate GetFileByteArrayFunction { get; }

        public bool IsGetAsyncModeCalled { get; private set; }

        public override object GetData(string format, bool autoConvert)
        {
            if (format != DataFormats.FileDrop || selectedItems.Length == 0)
                return base.GetData(format, autoConvert);

            return files ?? (files = FetchFiles());
        }

        private string[] FetchFiles()
        {
            var getFileByteArray = GetFileByteArrayFunction;
            var paths = new string[selectedItems.Length];
            for (var i = 0; i < selectedItems.Length; i++)
            {
                var data = getFileByteArray(selectedItems[i].SourceFileName);
                if (data == null)
                    return null;

                paths[i] = TempFileHelper.GetTempFile(selectedItems[i].FileName);
                File.WriteAllBytes(paths[i], data);
                File.SetLastWriteTime(paths[i], selectedItems[i].WriteTime);
            }

            return paths;
        }

        void IAsyncOperation.SetAsyncMode(bool doOpAsync) => asyncMode = doOpAsync;

        void IAsyncOperation.GetAsyncMode(out bool isOpAsync)
        {
            IsGetAsyncModeCalled = true;
            isOpAsync = asyncMode;
        }

        void IAsyncOperation.StartOperation(IBindCtx reserved) => inOperation = true;

        void IAsyncOperation.InOperation(out bool inAsyncOp) => inAsyncOp = inOperation;

        void IAsyncOperation.EndOperation(int result, IBindCtx reserved, uint effects) => inOperation = false;

        [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IAsyncOperation
        {
            void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool doOpAsync);

            void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool isOpAsync);

            void StartOperation(IBindCtx reserved);

            void InOperation([MarshalAs(UnmanagedType.Bool)] out bool inAsyncOp);

            void EndOperation(int result, IBindCtx reserved, uint effects);
        }
    }
}
