/*
 * The plug-in's end of one virtual channel. Send writes a frame to the client's channel. Each
 * received frame has its four-letter code split off and goes to MessageHandlers on a thread of its
 * own, so a handler that blocks (a dialog, a wait for a reply) never holds the client's callback
 * thread or the replies it waits for. Closing removes the channel from WtsPlugin and cancels what
 * still waits on it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Enterprise.RemoteDesktopServices.MessageElements;
using TalmeRo.Common;
using WtsApi32 = Win32.WtsApi32;

namespace Enterprise.RemoteDesktopServices.Client
{
    public class EnterpriseChannel : MessageChannel, WtsApi32.IWTSVirtualChannelCallback
    {
        static int lastId;

        readonly WtsApi32.IWTSVirtualChannel channel;
        readonly string id;
        volatile bool closed;

        public EnterpriseChannel(WtsApi32.IWTSVirtualChannel channel)
        {
            this.channel = channel;
            id = "Channel" + Interlocked.Increment(ref lastId);
        }

        public ChannelData Data { get; } = new ChannelData();

        public ManualResetEvent IsServerMessageLoopReady { get; } = new ManualResetEvent(false);

        public override bool IsConnected => !closed;

        public void Log(string message)
        {
            UserNotification.WriteLog(id, message);
        }

        public override bool Send(byte[] data)
        {
            if (closed)
            {
                return false;
            }

            try
            {
                lock (channel)
                {
                    channel.Write((uint)data.Length, data, null);
                }
                return true;
            }
            catch (Exception ex) when (!ex.IsCriticalException())
            {
                UserNotification.WriteError(id + " Send failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the server (CKDM) whether it reaches the dropped files through drive mapping, waiting
        /// at most the channel's timeout; once mapping is known to be disabled it is not asked again.
        /// </summary>
        public bool CheckDriveMapping(DragDropLiteMessage message)
        {
            if (Data.DriveMappingState == DriveMappingState.Disabled)
            {
                return false;
            }

            var answer = SendMessageWithTimeOut<DragDropLiteMessage, DriveMappingResult>(EnterpriseChannelMessageTypes.CheckDriveMapping, Data.TimeoutForCheckDriveMapping, message);
            if (answer.IsTimeout || answer.IsEmpty)
            {
                return false;
            }

            if (answer.Value == DriveMappingResult.Success)
            {
                Data.DriveMappingState = DriveMappingState.Enabled;
            }
            else if (answer.Value == DriveMappingResult.Disabled)
            {
                Data.DriveMappingState = DriveMappingState.Disabled;
            }
            return answer.Value == DriveMappingResult.Success;
        }

        void WtsApi32.IWTSVirtualChannelCallback.OnDataReceived(uint cbSize, byte[] pBuffer)
        {
            string messageType = Encoding.ASCII.GetString(pBuffer, 0, 4);
            var messageData = new MemoryStream(pBuffer, 4, checked((int)cbSize - 4), false);
            var thread = new Thread(() => Dispatch(messageType, messageData)) { IsBackground = true, Name = id + " " + messageType };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        void Dispatch(string messageType, Stream messageData)
        {
            try
            {
                MessageHandlers.HandleMessage(this, messageType, messageData);
            }
            catch (Exception ex) when (!ex.IsCriticalException())
            {
                RecordMessageHandlerException(ex, $"Message handler for [{messageType}] failed");
            }
        }

        void WtsApi32.IWTSVirtualChannelCallback.OnClose()
        {
            closed = true;
            WtsPlugin.OnClosed(this);
            CancelAllAsyncOperations();
            CancelAllCancellationTokenSources();
            Log("Closed");
        }

        protected override void OnErrorDuringSendingReturnCallbackMessage(string returnTypeInfo, Exception unexpectedException)
        {
            UserNotification.WriteError($"{id} Sending the reply [{returnTypeInfo}] failed", unexpectedException);
        }

        protected override void RecordMessageHandlerException(Exception exception, string message)
        {
            UserNotification.WriteError($"{id} {message}", exception);
        }
    }
}
