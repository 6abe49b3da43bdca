/*
 * Supplies the file bytes for a drag and drop whose items are on the remote server. The
 * constructor keeps the channel, and GetFileByteArrayFunction returns a callback that asks the
 * remote side for a path's content with the "DRCB" message. The callback does this only once
 * IsGetAsyncModeCalled is true; otherwise it sets FileDropTargetDoesNotSupportIAsyncOperation and
 * returns null, leaving the flag for callers to check.
 */
using System;
using TalmeRo.Interop.DataObjects;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// Remote equivalent of <see cref="DataObjectExAsync"/>.
    /// </summary>
    /// <example>
    /// Here is an example about how to provide drag-drop operation support.
    /// <code>
    /// AsyncDataObject asyncData = new RemoteDataObjectExAsync(data, channel);
    /// AsyncDragDropHelper.DoDragDrop(control, asyncData, DragDropEffects.Copy);
    /// </code>
    /// </example>
    public class RemoteDataObjectExAsync : DataObjectExAsync
    {
        readonly MessageChannel remoteChannel;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteDataObjectExAsync"/>
        /// class with the specified data items and an underlying message
        /// channel that is connected to remote server through network.
        /// </summary>
        /// <param name="selectedItems">
        /// Required. Represents the collection of selected items that will be put into data object.
        /// </param>
        /// <param name="channel">
        /// Required. A channel with remote server.
        /// </param>
        public RemoteDataObjectExAsync(ISelectedItemCollection selectedItems, MessageChannel channel)
            : base(selectedItems)
        {
            remoteChannel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        /// <summary>
        /// Gets the function that will be called when needs to retrieve file content from source location,
        /// which uses a message channel to send requests to remote server.
        /// </summary>
        public override GetFileByteArrayDelegate GetFileByteArrayFunction
        {
            get
            {
                // IsGetAsyncModeCalled is read each time the callback runs, not when the property
                // is read, and every read of the property returns a new delegate.
                return path =>
                {
                    if (IsGetAsyncModeCalled)
                    {
                        return remoteChannel.SendMessage<string, byte[]>("DRCB", path);
                    }
                    else
                    {
                        FileDropTargetDoesNotSupportIAsyncOperation = true;
                        return null;
                    }
                };
            }
        }

        /// <summary>
        /// Set by the callback and never reset here, so once true it stays true for this object
        /// unless a caller clears it.
        /// </summary>
        public bool FileDropTargetDoesNotSupportIAsyncOperation { get; set; }
    }
}
