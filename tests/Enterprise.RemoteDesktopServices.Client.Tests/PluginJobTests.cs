/*
 * Exercises the plug-in's message handlers by playing the server side of one channel. Each test
 * opens a PluginSession and sends coded frames. It then reads either the next frame of a code or
 * the RTRN reply carrying its request id. Plain sends get no reply, so their effects on files, the
 * registry or the plug-in's Data are awaited with SpinWait polls of up to 20 seconds. Files and
 * keys get GUID-made names so runs do not meet each other's leftovers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Enterprise.RemoteDesktopServices.MessageElements;
using Enterprise.URLHandler;
using Microsoft.Win32;
using Xunit;
using static Enterprise.RemoteDesktopServices.Client.Tests.PluginSession;

namespace Enterprise.RemoteDesktopServices.Client.Tests
{
    public class PluginJobTests
    {
        /// <summary>
        /// Each call gives a new GUID folder under the temporary path. The folder is not created
        /// here, so callers that write into it themselves create it first.
        /// </summary>
        static string TempPath(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);

        [Fact]
        public void LoadAndHandshake()
        {
            using var session = new PluginSession();
            // The plug-in sends INIT unprompted when the channel opens; SMLR then asks for the
            // same list again, answered as ININ.
            var init = Read<InitializationMessage>(session.Next("INIT"));
            Assert.Contains("KEEP", init.supportedMessageTypes);
            Assert.Contains("CWCE", init.supportedMessageTypes);
            Assert.Equal(ClientVersion.Version.ToString(), init.version);

            session.Send(MessageChannel.ConstructMessage("SMLR", new byte[0]));
            Assert.Equal(init.supportedMessageTypes, Read<InitializationMessage>(session.Next("ININ")).supportedMessageTypes);

            // SRPV and RDPA carry no reply id, so their updates to Data are polled below. CWCE is
            // a request and is answered through RTRN before the call returns.
            session.Send("SRPV", new ServerRDPVersionMessage(new Version(4, 20, 1)));
            // A fresh licence key gives a registry subkey name no earlier run can have left
            // behind.
            var licenseKey = Guid.NewGuid().ToString("N");
            session.Send("RDPA", new RemoteAppSettingsMessage(licenseKey, "BR1", null) { applicationId = "app", tenantId = "tenant", attachmentEmailFetchLimit = 7 });
            Assert.Equal(true, session.Request<TalmeRoOneCleanExitMessage, bool>("CWCE", new TalmeRoOneCleanExitMessage(true)));

            var data = session.Plugin.Data;
            Assert.True(SpinWait.SpinUntil(() => data.ApplicationId != null && data.ServerRDPVersion != null, 20000));
            Assert.Equal(new Version(4, 20, 1), data.ServerRDPVersion);
            Assert.Equal(("app", "tenant", 7), (data.ApplicationId, data.TenantId, data.AttachmentEmailFetchLimit));
            Assert.True(data.CleanExit);
            // RDPA stores its branch code under a subkey named by the licence key in the current
            // user's class registrations.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\EdiEnterprise.edient\shell\open\command\" + licenseKey);
            Assert.Equal("BR1", key.GetValue("BranchCode"));
        }

        [Fact]
        public void OpenServerDocumentAndTrackIt()
        {
            using var session = new PluginSession();
            Assert.Equal(true, session.Request<bool>("OPSU"));

            var message = new OpenFileMessage(Guid.NewGuid() + ".txt", Encoding.ASCII.GetBytes("server"), false, true) { id = Guid.NewGuid() };
            // Mono 6.8's shell open of a document fails, so OFWR answers false here (README, Windows
            // only); the file and its tracking are in place before that.
            session.Send(MessageChannel.Serialize("OFWR", Guid.NewGuid(), message));
            // The document is written under its own file name directly in the temporary folder.
            var path = Path.Combine(Path.GetTempPath(), message.filename);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 20000));
            // Over a second passes before the edit, so its write time differs from the file's
            // first one even where times are kept to the second. The edit is then announced by an
            // OPCH frame carrying the document id.
            Thread.Sleep(1100);
            File.WriteAllText(path, "edited");
            Assert.Equal(message.id, new Guid(session.Next("OPCH")));

            // OPST and OPFE take the document id as raw bytes; OPFE returns the edited content,
            // not what the server sent.
            var status = (OpenFileStatusMessage)session.Request<OpenFileStatusMessage>("OPST", message.id.ToByteArray());
            Assert.True(status.isChanged && status.isExist);
            Assert.Equal("edited", Encoding.ASCII.GetString((byte[])session.Request<byte[]>("OPFE", message.id.ToByteArray())));

            // OPDI deletes the local copy; OPST still answers for the id afterwards but reports
            // the file gone.
            session.Send(MessageChannel.ConstructMessage("OPDI", message.id.ToByteArray()));
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(path), 20000));
            Assert.False(((OpenFileStatusMessage)session.Request<OpenFileStatusMessage>("OPST", message.id.ToByteArray())).isExist);
        }

        [Fact]
        public void SameNameDocumentsEachGetTheirOwnFile()
        {
            using var session = new PluginSession();
            var name = Guid.NewGuid().ToString("N");
            // Six documents share one name and are each 1 << 20 = 1,048,576 bytes. Document i is
            // filled with byte i, so any mix-up of contents would show.
            var documents = Enumerable.Range(0, 6).Select(i => new OpenFileMessage(name + ".txt", Enumerable.Repeat((byte)i, 1 << 20).ToArray(), false)).ToArray();
            foreach (var document in documents)
            {
                session.Send("OPEN", document);
            }

            // Six files found under names starting with the shared name shows no document
            // overwrote another.
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(Path.GetTempPath(), name + "*").Length == documents.Length, 20000));
            foreach (var document in documents)
            {
                object data = null;
                // OPFE is retried until it returns data, since an OPEN may still be writing; the
                // captured reply is compared with that document's own bytes.
                Assert.True(SpinWait.SpinUntil(() => (data = session.Request<byte[]>("OPFE", document.id.ToByteArray())) != null, 20000));
                Assert.Equal(document.filedata, data);
                session.Send(MessageChannel.ConstructMessage("OPDI", document.id.ToByteArray()));
            }
        }

        [Fact]
        public void ClientFiles()
        {
            using var session = new PluginSession();
            var saved = TempPath("saved.bin");
            Assert.Equal(true, session.Request<SaveFileMessage, bool>("SAVE", new SaveFileMessage(saved, new byte[] { 1, 2 })));
            Assert.Equal(new byte[] { 1, 2 }, session.Request<string, byte[]>("READ", saved));
            Assert.Equal(true, session.Request<string, bool>("CHFE", saved));

            var large = TempPath("large.bin");
            // Begin returns the FileId that the later Data and End steps must carry.
            var begin = (SaveLargeFileResponseMessage)session.Request<SaveLargeFileMessage, SaveLargeFileResponseMessage>("SVLG", new SaveLargeFileMessage(SaveLargeFileMessageCommand.Begin, large));
            // The chunk is built for {3} and then given {4}, so its data no longer matches what it
            // was built with, and the plug-in answers CorruptedData. The file later holds only 5
            // and 6, so the refused chunk was not written.
            var corrupt = new SaveLargeFileMessage(SaveLargeFileMessageCommand.Data, begin.FileId, new byte[] { 3 }) { Data = new byte[] { 4 } };
            Assert.Equal(SaveFileErrorCode.CorruptedData, ((SaveLargeFileResponseMessage)session.Request<SaveLargeFileMessage, SaveLargeFileResponseMessage>("SVLG", corrupt)).Error);
            foreach (var step in new[] { new SaveLargeFileMessage(SaveLargeFileMessageCommand.Data, begin.FileId, new byte[] { 5, 6 }), new SaveLargeFileMessage(SaveLargeFileMessageCommand.End, begin.FileId) })
            {
                Assert.Equal(SaveFileErrorCode.NoError, ((SaveLargeFileResponseMessage)session.Request<SaveLargeFileMessage, SaveLargeFileResponseMessage>("SVLG", step)).Error);
            }
            Assert.Equal(new byte[] { 5, 6 }, File.ReadAllBytes(large));

            // EGFP takes the folder enum as an int and answers the local path. LSTD with a null
            // path and Directories mode lists the logical drives as its single result.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), session.Request<int, string>("EGFP", (int)Environment.SpecialFolder.UserProfile));
            var listing = (ListDirectoryResult[])session.Request<ListDirectoryRequest[], ListDirectoryResult[]>("LSTD", new[] { new ListDirectoryRequest(null, SearchMode.Directories, TimeSpan.FromSeconds(5)) });
            Assert.Equal(Directory.GetLogicalDrives(), listing.Single().result);
        }

        [Fact]
        public void LaunchOnTheClient()
        {
            using var session = new PluginSession();
            using var listener = new HttpListener();
            // A free port gives a local page for the browser to fetch; GetContextAsync starts
            // before WURL so the request is not missed.
            var url = $"http://127.0.0.1:{new JALMERIX.OpenIDConnect.Login.NetworkHelper().GetAvailablePort()}/page/";
            listener.Prefixes.Add(url);
            listener.Start();
            var request = listener.GetContextAsync();
            // WURL opens web pages only: a local program sent as the URL is not run.
            var program = TempPath("program.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.WriteAllText(program, $"#!/bin/sh\necho ran > {program}.ran\n");
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            session.Send(MessageChannel.ConstructMessage("WURL", Encoding.UTF8.GetBytes(program)));
            session.Send(MessageChannel.ConstructMessage("WURL", Encoding.UTF8.GetBytes(url)));
            Assert.True(request.Wait(TimeSpan.FromSeconds(20)));
            request.Result.Response.Close();

            var marker = TempPath("ran");
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            // RUNP runs /bin/sh with arguments that write the marker; the marker's folder is
            // created first because TempPath leaves it missing.
            session.Send("RUNP", new RunProgramMessage("/bin/sh", $"-c \"echo ran > {marker}\""));

            // DESK writes its .url shortcut into the desktop folder, which may not exist on this
            // machine.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            var caption = "Job " + Guid.NewGuid().ToString("N");
            session.Send("DESK", new CreateDesktopShortcutMessage(caption, "https://example.invalid/app"));
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), caption + ".url");
            // Waiting for URL= as well as the file avoids reading a shortcut still being written.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.Exists(shortcut) && File.ReadAllText(shortcut).Contains("URL="), 20000));
            Assert.Contains("URL=https://example.invalid/app", File.ReadAllText(shortcut));
            // No .ran file beside the script shows WURL did not run it.
            Assert.False(File.Exists(program + ".ran"));
            File.Delete(shortcut);
        }

        [Fact]
        public void ClientFacts()
        {
            using var session = new PluginSession();
            Assert.Equal(true, session.Request<bool>("CNRL"));
            // ULTT answers 1024 bytes per unit asked: 3 gives 3072.
            Assert.Equal(3 * 1024, ((byte[])session.Request<int, byte[]>("ULTT", 3)).Length);
            // FQMN answers the lower-cased host name that LocalHost resolves to.
            Assert.Equal(Dns.GetHostEntry("LocalHost").HostName.ToLowerInvariant(), session.Request<string>("FQMN"));
            Assert.IsType<string>(session.Request<string, string>("WTSC", ""));
        }

        [Fact]
        public void WcaAuthenticationIsWrittenWhereTheDesktopClientReadsIt()
        {
            using var session = new PluginSession();
            var hint = Guid.NewGuid().ToString("N");
            session.Send("WCAA", new WCAAuthenticationMessage(WCAAuthenticationMessage.WCAAuthenticationType.TokenBased, hint));
            // The values are written to the 32-bit view of the current user's hive, and the
            // authentication type is stored as its enum name.
            using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            Assert.True(SpinWait.SpinUntil(() => hint.Equals(hkcu.OpenSubKey(@"SOFTWARE\LanleTix Global\WCAClient")?.GetValue("DomainHint")), 20000));
            Assert.Equal("TokenBased", hkcu.OpenSubKey(@"SOFTWARE\LanleTix Global\WCAClient").GetValue("AuthenticationType"));
        }

        [Fact]
        public void UrlAuthenticationMutexAndKeepAlive()
        {
            using var session = new PluginSession();
            // URLA reports whether the URL authentication mutex is held: false before Obtain, true
            // inside it.
            Assert.Equal(false, session.Request<bool>("URLA"));
            using (UrlAuthenticationMutex.Obtain())
            {
                Assert.Equal(true, session.Request<bool>("URLA"));
                // A second holder only opens the existing mutex; releasing it closes its handle alone.
                UrlAuthenticationMutex.Obtain().Dispose();
                Assert.Equal(true, session.Request<bool>("URLA"));
            }
            Assert.Equal(false, session.Request<bool>("URLA"));

            // A KEEP frame with empty content leaves the channel answering requests.
            session.Send("KEEP", "");
            Assert.Equal(true, session.Request<bool>("CNRL"));
        }

        [Fact]
        public void HandlerThatThrowsAnswersWithRemoteException()
        {
            using var session = new PluginSession();
            // The READ handler throws for a missing file. The reply is returned, not thrown, as an
            // RDPRemoteException carrying the exception's type name.
            var error = Assert.IsType<RDPRemoteException>(session.Request<string, byte[]>("READ", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin")));
            Assert.Equal(nameof(FileNotFoundException), error.RemoteExceptionType);
        }
    }
}
