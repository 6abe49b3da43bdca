/*
 * Covers the remaining handlers: dialogs the user answers, mail writing, a token post through the
 * browser, dragged server files, drive-mapping checks, URL forwarding and a refused token request.
 * Where the plug-in calls the server, its side waits on a Task. The test reads the outgoing frame
 * with Next, takes its 16-byte request id and answers with an RTRN frame carrying that id. Dialog
 * tests snapshot the open forms before each request, so Click acts only on the dialog that request
 * brings up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Enterprise.RemoteDesktopServices.MessageElements;
using TalmeRo.Interop.DataObjects;
using Xunit;
using static Enterprise.RemoteDesktopServices.Client.Tests.PluginSession;

// The tests share one plug-in and its channels, and dialogs are found by their forms: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# compiler recognizes this attribute by its full name, so declaring it lets
    /// StepDebugPipesAside run when the module loads, before any test.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Enterprise.RemoteDesktopServices.Client.Tests
{
    public class RemainingJobsTests
    {
        /// <summary>
        /// As in the stand-in runs, the DEBUG-only debug pipes step aside: their pipe security is Windows-only.
        /// </summary>
        [ModuleInitializer]
        internal static void StepDebugPipesAside() => Environment.SetEnvironmentVariable("DAT_IS_TESTING", "true");

        /// <summary>
        /// Copied to an array so later forms can be compared against a fixed snapshot.
        /// </summary>
        static Form[] Forms() => Application.OpenForms.Cast<Form>().ToArray();

        /// <summary>
        /// Clicks the button of that text on the dialog the plug-in shows after those before, as the user would.
        /// </summary>
        static void Click(string text, Form[] before)
        {
            // 200 tries 100 ms apart give the dialog about 20 seconds to appear.
            for (var tries = 0; tries < 200; tries++)
            {
                // Only visible forms missing from the snapshot count, and every nested control is
                // searched, so buttons inside panels are found too.
                var button = Forms().Except(before).Where(form => form.Visible)
                    .SelectMany(form => Controls(form)).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible);
                if (button != null)
                {
                    // Invoke runs the click on the form's own thread, as WinForms controls
                    // require.
                    button.Invoke(new Action(button.PerformClick));
                    return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No dialog with " + text);
        }

        /// <summary>
        /// Depth-first: each child comes before all of its descendants.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        [Fact]
        public void FileDialogsAnswerWhatTheUserChose()
        {
            using var session = new PluginSession();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var chosen = Path.Combine(folder, "chosen.txt");
            Directory.CreateDirectory(folder);
            File.WriteAllText(chosen, "x");

            var forms = Forms();
            // The request blocks until the dialog closes, so it runs on a task while the test
            // clicks.
            var open = Task.Run(() => session.Request<OpenFileDialogMessage, FileDialogResultMessage>("FDOP",
                new OpenFileDialogMessage { checkFileExists = true, fileName = chosen, initialDirectory = folder, filter = "Text|*.txt", filterIndex = 1 }));
            Click("Open", forms);
            var opened = (FileDialogResultMessage)open.Result;
            Assert.Equal((DialogResult.OK, chosen), (opened.dialogResult, opened.fileName));
            // A single-file open still lists that file in fileNames.
            Assert.Equal(new[] { chosen }, opened.fileNames);

            forms = Forms();
            var save = Task.Run(() => session.Request<SaveFileDialogMessage, FileDialogResultMessage>("FDSV",
                new SaveFileDialogMessage { fileName = "report.csv", initialDirectory = folder }));
            Click("Cancel", forms);
            Assert.Equal(DialogResult.Cancel, ((FileDialogResultMessage)save.Result).dialogResult);

            // The folder does not exist yet; with createDirectory set, OK leaves it created.
            var created = Path.Combine(folder, "new");
            forms = Forms();
            var browse = Task.Run(() => session.Request<FolderBrowserDialogMessage, FolderBrowserDialogResultMessage>("FDFB",
                new FolderBrowserDialogMessage { selectedPath = created, createDirectory = true }));
            Click("OK", forms);
            var browsed = (FolderBrowserDialogResultMessage)browse.Result;
            Assert.Equal((DialogResult.OK, created), (browsed.dialogResult, browsed.selectedPath));
            Assert.True(Directory.Exists(created));
        }

        [Fact]
        public void OutlookMailIsWrittenAndItsSendingReported()
        {
            using var session = new PluginSession();
            // The text before mailto: becomes the header, and the semicolon-joined recipients and
            // subject come from the mailto part.
            session.Send(MessageChannel.ConstructMessage("SOEM", Encoding.UTF8.GetBytes("launch-7mailto:ann@example.com;bob@example.com?subject=Invoice 42")));

            var sent = Read<OutlookEmailSentMessage.OutlookEmailMessageForSave>(session.Next("SVSE"));
            Assert.Equal(("launch-7", "Invoice 42"), (sent.header, sent.subject));
            // The saved mail file separates recipients with "; " and ends lines with CRLF.
            Assert.StartsWith("To: ann@example.com; bob@example.com\r\nSubject: Invoice 42", Encoding.UTF8.GetString(sent.mailFile));
        }

        [Fact]
        public void SystemToSystemTrustPostsTheTokenThroughTheBrowser()
        {
            using var session = new PluginSession();
            var port = new JALMERIX.OpenIDConnect.Login.NetworkHelper().GetAvailablePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/trust/");
            listener.Start();
            var post = listener.GetContextAsync();

            // The token holds +, / and =, which the form post percent-encodes: server.token+/=
            // arrives as server.token%2B%2F%3D.
            session.Send("STSM", new SystemToSystemTrustMessage { AccessToken = "server.token+/=", PostUrl = $"http://127.0.0.1:{port}/trust/accept" });

            Assert.True(post.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("POST", post.Result.Request.HttpMethod);
            Assert.Equal("AccessToken=server.token%2B%2F%3D", new StreamReader(post.Result.Request.InputStream).ReadToEnd());
            post.Result.Response.Close();
        }

        [Fact]
        public void DraggedFilesArePulledFromTheServer()
        {
            using var session = new PluginSession();
            var items = new RemoteSelectedItemMessages();
            items.SelectedItemMessages.Add(new RemoteSelectedItemMessage { FileName = "a.txt", SourceFileName = @"C:\server\a.txt", WriteTime = DateTime.Now });

            // Before GetAsyncMode is called, the object refuses the file drop and records that the
            // target lacks asynchronous support.
            var refused = new RemoteDataObjectExAsync(items, session.Plugin);
            Assert.Null(refused.GetData(DataFormats.FileDrop));
            Assert.True(refused.FileDropTargetDoesNotSupportIAsyncOperation);

            // After GetAsyncMode, GetData pulls the file from the server and blocks until the
            // server answers, so it runs on a task.
            var data = new RemoteDataObjectExAsync(items, session.Plugin);
            ((DataObjectExAsync.IAsyncOperation)data).GetAsyncMode(out _);
            var files = Task.Run(() => (string[])data.GetData(DataFormats.FileDrop));
            var request = session.Next("DRCB");
            // DRCB names the server-side file after its 16-byte request id; the RTRN reply with
            // that id supplies the file's bytes.
            Assert.Equal(@"C:\server\a.txt", Read<string>(request.Skip(16).ToArray()));
            session.Send(MessageChannel.Serialize("RTRN", new Guid(request.Take(16).ToArray()), new byte[] { 1, 2, 3 }));

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(files.Result.Single()));
        }

        [Fact]
        public void DropAsksTheServerAboutDriveMapping()
        {
            using var session = new PluginSession();
            // Twenty seconds leaves the test time to answer each CKDM before the plug-in stops
            // waiting.
            session.Plugin.Data.TimeoutForCheckDriveMapping = TimeSpan.FromSeconds(20);
            var message = new DragDropLiteMessage { windowTitleAndHwnd = "Document|42" };
            message.fileDrop.Add(@"C:\Data\a.txt");

            // Only Success gives true. Disabled comes last because it changes how later calls
            // behave.
            foreach (var (answer, paths) in new[] { (DriveMappingResult.Success, true), (DriveMappingResult.FileDoesNotExist, false), (DriveMappingResult.Disabled, false) })
            {
                var asked = Task.Run(() => session.Plugin.CheckDriveMapping(message));
                var request = session.Next("CKDM");
                Assert.Equal(message.fileDrop, Read<DragDropLiteMessage>(request.Skip(16).ToArray()).fileDrop);
                session.Send(MessageChannel.Serialize("RTRN", new Guid(request.Take(16).ToArray()), answer));
                Assert.Equal(paths, asked.Result);
            }

            // Known to be disabled: not asked again, so no wait for an answer.
            var later = Task.Run(() => session.Plugin.CheckDriveMapping(message));
            Assert.True(later.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(later.Result);
        }

        [Fact]
        public void UrlGoesToTheServerAndItsRefusalComesBack()
        {
            using var session = new PluginSession();
            var service = new RemoteDesktopServicesUrlHandlerService();

            // With wait set, the forwarded URL gains &Wait=True after its own query.
            var executed = Task.Run(() => service.ExecuteUrl("edient:?LicenceCode=K1", true));
            var request = session.Next("EURL");
            Assert.Equal("edient:?LicenceCode=K1&Wait=True", Encoding.UTF8.GetString(request, 16, request.Length - 16));
            session.Send(MessageChannel.Serialize("RTRN", new Guid(request.Take(16).ToArray()), true));
            Assert.True(executed.Result);

            executed = Task.Run(() => service.ExecuteUrl("edient:?LicenceCode=K2", false));
            request = session.Next("EURL");
            // An RDPRemoteException sent as the reply is thrown by ExecuteUrl, so the task faults
            // and its inner exception carries the remote type name.
            session.Send(MessageChannel.Serialize("RTRN", new Guid(request.Take(16).ToArray()), new RDPRemoteException("NotSupportedLicenceKeyException", "refused")));
            var error = Assert.IsType<RDPRemoteException>(Assert.Throws<AggregateException>(() => executed.Wait()).InnerException);
            Assert.Equal("NotSupportedLicenceKeyException", error.RemoteExceptionType);
        }

        [Fact]
        public void Office365TokenWithoutApplicationIdIsRefused()
        {
            using var session = new PluginSession();
            // Nothing on this session has set an application id, so the handler throws
            // ArgumentNullException and the reply carries that type name.
            var error = Assert.IsType<RDPRemoteException>(session.Request<string, string>("GMST", "me"));
            Assert.Equal(nameof(ArgumentNullException), error.RemoteExceptionType);
        }
    }
}
