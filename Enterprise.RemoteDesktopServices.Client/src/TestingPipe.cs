/*
 * Accepts line-based test messages over a pipe that only the current user can open. Each message
 * is converted from JSON into the XML stream the message handlers read, and their replies are
 * written back as JSON. Each client gets three cooperating tasks. A reader parses lines and queues
 * replies, a writer drains the queue each time the shared semaphore is released, and a watcher
 * closes the pipe once the client disconnects. FauxChannel stands in for a real channel and turns
 * the handlers' XML replies and errors into JSON strings for that queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JALMERIX.OpenIDConnect.Login;
using Enterprise.RemoteDesktopServices.MessageElements;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using System.Xml.Serialization;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal static class TestingPipe
    {
        private const string ServerPipeName = "CEDE6C9E-0867-4BFD-94AD-29AD5C0E5A46";

        public static void RunServer()
        {
            var pipeSecurity = new PipeSecurity();
            // Only the current user's SID is granted access, so other accounts cannot open this
            // pipe.
            var rule = new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
            pipeSecurity.AddAccessRule(rule);
            // Wait blocks a pool thread until the accept loop ends, while RunServer itself returns
            // immediately.
            Task.Run(() => PipeServer.RunServerAsync(ServerPipeName, pipeSecurity, HandleClient).Wait());
        }

        private static async Task HandleClient(NamedPipeServerStream pipeServer)
        {
            UserNotification.WriteLog("TestManager", "Client Connected", false);
            // The count starts at zero, and each release wakes the writer once, either for a
            // queued reply or for shutdown.
            var blockMe = new SemaphoreSlim(0);
            var messages = new ConcurrentQueue<string>();
            try
            {
                // The reader enqueues before it releases, so the writer always finds that reply.
                // CheckPipe's release with an empty queue is what ends the writer.
                await Task.WhenAll(ReadAsync(pipeServer, (msg) => { messages.Enqueue(msg); blockMe.Release(); }), WriteAsync(pipeServer, blockMe, messages), CheckPipe(pipeServer, blockMe));
            }
            catch (Exception ex)
            {
                UserNotification.WriteError("Exception", ex);
                // This wakes the writer so it finds an empty queue and exits.
                blockMe.Release();
                throw;
            }
            UserNotification.WriteLog("TestManager", "Client Disconnected", false);
        }

        private static async Task CheckPipe(NamedPipeServerStream pipeServer, SemaphoreSlim blockMe)
        {
            while (true)
            {
                if (!pipeServer.IsConnected)
                {
                    pipeServer.Close();
                    blockMe.Release();
                    return;
                }

                await Task.Delay(500);
            }
        }

        private static async Task ReadAsync(NamedPipeServerStream pipeServer, Action<string> sendMessage)
        {
            try
            {
                // One reader for the whole connection, so lines that arrive in one read stay
                // buffered for the next ReadLineAsync; leaveOpen keeps the pipe open when it is
                // disposed.
                using (var sr = new StreamReader(pipeServer, Encoding.UTF8, true, 1024, leaveOpen: true))
                {
                    while (true)
                    {
                        var input = await sr.ReadLineAsync();
                        // A null line means the client closed its end, which ends the read loop.
                        if (input == null)
                        {
                            break;
                        }

                        // A line has the form "CODE json". For example, "STSM {...}" splits into
                        // "STSM" and the JSON, and the limit of 2 keeps spaces inside the JSON
                        // intact. A line with no space is skipped without a reply.
                        var messageWords = input.Split(new char[] { ' ' }, 2);
                        if (messageWords.Length != 2)
                        {
                            continue;
                        }
                        try
                        {

                            switch (messageWords.FirstOrDefault())
                            {
                                case "STSM":  // SystemToSystemTrustMessage
                                    HandleSystemToSystemTrustMessage(new FauxChannel<Exception>(sendMessage), messageWords[1]);
                                    // The "Success" string is sent only after the trust handler
                                    // returns without throwing.
                                    sendMessage.Invoke(JsonConvert.SerializeObject("Success"));
                                    break;
                                case "OIDC":  // OIDCLoginRequestMessage
                                    HandleOIDCLoginMessage(new FauxChannel<OIDCLoginResponseMessage>(sendMessage), messageWords[1]);
                                    break;
                                default:
                                    throw new InvalidOperationException(messageWords.FirstOrDefault() + " is not currently supported");
                            }
                        }
                        catch (Exception e)
                        {
                            // Bad JSON, handler failures and unsupported codes are returned to the
                            // client as serialized exceptions, and reading continues.
                            sendMessage.Invoke(JsonConvert.SerializeObject(e));
                        }
                    }
                }
            }
            finally
            {
                // Closing here also lets CheckPipe see the pipe as disconnected and wake the
                // writer.
                pipeServer.Close();
            }
        }

        private static async Task WriteAsync(NamedPipeServerStream pipeServer, SemaphoreSlim blockMe, ConcurrentQueue<string> messages)
        {
            try
            {
                while (true)
                {
                    await blockMe.WaitAsync();
                    // An empty queue after a wake-up is the shutdown signal.
                    if (!messages.TryDequeue(out var message))
                    {
                        break;
                    }

                    // This writes UTF-8 without a BOM and throws on invalid characters. AutoFlush
                    // pushes each reply out at once, and no line terminator is added.
                    using (var sw = new StreamWriter(pipeServer, new UTF8Encoding(false, true), 1024, leaveOpen: true) { AutoFlush = true })
                    {
                        await sw.WriteAsync(message);
                    }
                }
            }
            finally
            {
                pipeServer.Close();
            }
        }

        private static void HandleOIDCLoginMessage(IEnterpriseChannel channel, string jsonText)
        {
            var oidcMessage = JsonConvert.DeserializeObject<OIDCLoginRequestMessage>(jsonText);
            var xmlStream = new MemoryStream();
            // The XML is preceded by 16 bytes from a new Guid, and the stream handed to the "OIDC"
            // handler starts at those bytes. The STSM path writes no such prefix.
            xmlStream.Write(Guid.NewGuid().ToByteArray(), 0, 16); // padding due to bad design
            var serializer = new XmlSerializer(typeof(OIDCLoginRequestMessage));
            serializer.Serialize(xmlStream, oidcMessage);
            // The stream is rewound so HandleMessage reads from its first byte.
            xmlStream.Position = 0;
            MessageHandlers.HandleMessage(channel, "OIDC", xmlStream);
        }

        private static void HandleSystemToSystemTrustMessage(IEnterpriseChannel channel, string jsonText)
        {
            var systemToSystemTrustMessage = JsonConvert.DeserializeObject<SystemToSystemTrustMessage>(jsonText);
            var xmlStream = new MemoryStream();
            var serializer = new XmlSerializer(typeof(SystemToSystemTrustMessage));
            serializer.Serialize(xmlStream, systemToSystemTrustMessage);
            xmlStream.Position = 0;
            MessageHandlers.HandleMessage(channel, "STSM", xmlStream);
        }
    }

    /// <summary>
    /// FauxChannel always reports itself connected and turns everything the handlers send into JSON
    /// strings for the supplied sender. TMessageType picks the reply type it expects.
    /// </summary>
    internal sealed class FauxChannel<TMessageType>: MessageChannel
    {
        private readonly Action<string> messageSender;

        public FauxChannel(Action<string> messageSender)
        {
            this.messageSender = messageSender;
        }

        public override bool IsConnected => true;

        public override bool Send(byte[] data)
        {
            var xmlStream = new MemoryStream(data);
            // The first 20 bytes of the sent data are skipped before the XML body is read.
            xmlStream.Position = 20;
            try
            {
                var serializer = new XmlSerializer(typeof(TMessageType));
                // The expected reply type is tried first. If that fails the data is read as an
                // RDPRemoteException, and if that also fails the deserialization error itself is
                // sent.
                var message = (TMessageType)serializer.Deserialize(xmlStream);
                messageSender(JsonConvert.SerializeObject(message));
            }
            catch (Exception)
            {
                try
                {
                    xmlStream.Position = 20;
                    var rdpRemoteException = (RDPRemoteException)new XmlSerializer(typeof(RDPRemoteException)).Deserialize(xmlStream);
                    // IgnoreSerializableInterface makes Json.NET write the exception's properties
                    // instead of its ISerializable data.
                    messageSender(JsonConvert.SerializeObject(rdpRemoteException, Formatting.Indented, new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver() { IgnoreSerializableInterface = true } }));
                }
                catch (Exception f)
                {
                    messageSender(JsonConvert.SerializeObject(f));
                }
            }

            // This returns true even when only an error was forwarded.
            return true;
        }

        protected override void OnErrorDuringSendingReturnCallbackMessage(string returnTypeInfo, Exception unexpectedException)
        {
            // The return-type text and the failure are wrapped together and sent to the client as
            // JSON.
            messageSender(JsonConvert.SerializeObject(new AggregateException(returnTypeInfo, unexpectedException)));
        }

        protected override void RecordMessageHandlerException(Exception exception, string message)
        {
            messageSender(JsonConvert.SerializeObject(new AggregateException(message, exception)));
        }
    }
}
