using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Enterprise.RemoteDesktopServices;
using Enterprise.RemoteDesktopServices.Client;
using RdpClientHost;
using Win32.WtsApi32;

namespace Enterprise.RemoteDesktopServices.Client.Tests
{
    /// <summary>
    /// Plays the server application on one channel that the host stand-in opens to the real plug-in.
    /// </summary>
    sealed class PluginSession : IDisposable
    {
        static readonly HostChannelManager manager = Start();
        static readonly TimeSpan timeout = TimeSpan.FromSeconds(20);

        readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        readonly HostChannel channel;

        static HostChannelManager Start()
        {
            // The URL handler's pipe server (RDPA) keeps Mono's test host from ending; the code's own
            // test switch leaves it out.
            Enterprise.URLHandler.URLHandlerServiceRegistration.IsRunningUrlAuthenticationTest = true;
            // Mono 6.8 cannot shell-open a document, and its WinForms crashes when error boxes come up
            // at once on several handler threads (same-name OPENs): errors are not shown here.
            typeof(UserNotification).GetProperty("NotificationService", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new NoErrorBoxes());
            var hostManager = new HostChannelManager();
            ((IWTSPlugin)new RdsWtsPlugin()).Initialize(hostManager);
            return hostManager;
        }

        public PluginSession()
        {
            var before = WtsPlugin.AllChannels;
            channel = manager.Open(EnterpriseChannelInfo.ChannelName, frames.Add);
            Plugin = (EnterpriseChannel)WtsPlugin.AllChannels.Except(before).Single();
        }

        public EnterpriseChannel Plugin { get; }

        public static T Read<T>(byte[] xml) => (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(xml));

        public void Send(byte[] frame) => channel.Receive(frame);

        public void Send<T>(string code, T message) => Send(MessageChannel.Serialize(code, message));

        public object Request<T, R>(string code, T message)
        {
            var id = Guid.NewGuid();
            Send(MessageChannel.Serialize(code, id, message));
            return Reply<R>(id);
        }

        public object Request<R>(string code, byte[] data = null)
        {
            var id = Guid.NewGuid();
            Send(MessageChannel.ConstructMessage(code, id, data ?? new byte[0]));
            return Reply<R>(id);
        }

        /// <summary>
        /// The next frame of that code, others skipped; its bytes after the code.
        /// </summary>
        public byte[] Next(string code)
        {
            while (frames.TryTake(out var frame, timeout))
            {
                if (System.Text.Encoding.ASCII.GetString(frame, 0, 4) == code)
                {
                    return frame.Skip(4).ToArray();
                }
            }
            throw new TimeoutException("No " + code + " frame");
        }

        object Reply<R>(Guid id)
        {
            byte[] reply;
            do
            {
                reply = Next("RTRN");
            }
            while (new Guid(reply.Take(16).ToArray()) != id);

            var result = new AsyncResult(typeof(R));
            result.Complete(new MemoryStream(reply, 16, reply.Length - 16));
            return result.AsyncState;
        }

        public void Dispose() => channel.Close();

        sealed class NoErrorBoxes : INotificationService
        {
            public void ShowError(IWin32Window owner, string text, string caption)
            {
            }

            public void ShowError(IWin32Window owner, string text)
            {
            }
        }
    }
}
