/*
 * The OLE drop target of one remote-app window. Files dragged over the window from the user's
 * machine are announced to the server (SDRP on entering, OVER while moving, DRST false on leaving)
 * and, when dropped, sent over every channel of the plug-in: as paths only (DRPL) when every file
 * sits on a local drive and the channel's server answers CKDM that it reaches them through drive
 * mapping, else with their contents (DROP).
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Enterprise.RemoteDesktopServices.MessageElements;
using TalmeRo.Interop;
using TalmeRo.Interop.DataObjects;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// Each OLE callback returns 0 (S_OK). The effect is copy only while the dragged data has
    /// something to send, and none otherwise.
    /// </summary>
    public class DropTarget : COM.IOleDropTarget
    {
        const int DROPEFFECT_NONE = 0;
        const int DROPEFFECT_COPY = 1;

        /// <summary>
        /// The window this target is registered on; its caption is read live on every use.
        /// </summary>
        readonly UIntPtr handle;
        /// <summary>
        /// The caption seen at construction or at the previous CheckIfCaptionIsChanged call.
        /// </summary>
        string captionFromLastTime;
        /// <summary>
        /// Set in OleDragEnter and read by OleDragOver and OleDragLeave, so OVER and DRST go out
        /// only for drags the server was told had started.
        /// </summary>
        bool hasDataToSend;

        public DropTarget(UIntPtr handle)
        {
            this.handle = handle;
            captionFromLastTime = TargetWindowCaption;
        }

        public string TargetWindowCaption => ClientExtensions.GetWindowCaption(handle);

        string WindowTitleAndHwnd => $"{TargetWindowCaption}|{handle}";

        /// <summary>
        /// Stores the current caption as the new last one. Two calls with no title change in
        /// between return false on the second.
        /// </summary>
        public bool CheckIfCaptionIsChanged(out string targetWindowCaption, out string targetWindowCaptionFromLastTime)
        {
            targetWindowCaption = TargetWindowCaption;
            targetWindowCaptionFromLastTime = captionFromLastTime;
            captionFromLastTime = targetWindowCaption;
            return targetWindowCaption != targetWindowCaptionFromLastTime;
        }

        public int OleDragEnter(object pDataObj, int grfKeyState, COM.POINTL pt, ref int pdwEffect)
        {
            hasDataToSend = DragDropMessageHelper.HasDataToSend(ZDataObject.FromData(new DataObject(pDataObj), false));
            if (hasDataToSend)
            {
                // The payload is caption and handle joined by a bar, in UTF-8; for example, window
                // "Report" with handle 4660 gives "Report|4660".
                WtsPlugin.SendAll(MessageChannel.ConstructMessage(EnterpriseChannelMessageTypes.StartDrop, Encoding.UTF8.GetBytes(WindowTitleAndHwnd)));
            }
            pdwEffect = hasDataToSend ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            return 0;
        }

        public int OleDragOver(int grfKeyState, COM.POINTL pt, ref int pdwEffect)
        {
            if (hasDataToSend)
            {
                WtsPlugin.SendAll(MessageChannel.ConstructMessage(EnterpriseChannelMessageTypes.DragOver, new byte[0]));
            }
            pdwEffect = hasDataToSend ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            return 0;
        }

        public int OleDragLeave()
        {
            if (hasDataToSend)
            {
                WtsPlugin.SendAll(MessageChannel.Serialize(EnterpriseChannelMessageTypes.DragStatus, false));
            }
            hasDataToSend = false;
            return 0;
        }

        public int OleDrop(object pDataObj, int grfKeyState, COM.POINTL pt, ref int pdwEffect)
        {
            var dataObject = ZDataObject.FromData(new DataObject(pDataObj), false);
            // The same check as on enter, which also reports whether the files may go by path
            // instead of by contents.
            if (!DragDropMessageHelper.HasDataToSend(dataObject, out _, out var mappable))
            {
                pdwEffect = DROPEFFECT_NONE;
                return 0;
            }

            var message = new DragDropLiteMessage { windowTitleAndHwnd = WindowTitleAndHwnd };
            // Only paths that exist as files are listed, so directories and paths that no longer
            // exist are dropped.
            message.fileDrop.AddRange(((string[])dataObject.GetData(DataFormats.FileDrop)).Where(System.IO.File.Exists));
            DragDropMessage contents = null;
            // Channels are handled one after another, and CheckDriveMapping may block each one for
            // up to that channel's timeout.
            foreach (EnterpriseChannel channel in WtsPlugin.AllChannels)
            {
                if (mappable && channel.CheckDriveMapping(message))
                {
                    channel.SendMessage(EnterpriseChannelMessageTypes.DragDropLite, message);
                }
                else
                {
                    // The contents message is built at most once, by the first channel that needs
                    // it, and reused for the rest.
                    channel.SendMessage(EnterpriseChannelMessageTypes.DragDrop, contents ??= DragDropMessage.CreateDragDropMessage(dataObject, UserNotification.NotificationService));
                }
            }
            // Cleared so the state of this drag does not carry into the next one.
            hasDataToSend = false;
            pdwEffect = DROPEFFECT_COPY;
            return 0;
        }
    }
}
