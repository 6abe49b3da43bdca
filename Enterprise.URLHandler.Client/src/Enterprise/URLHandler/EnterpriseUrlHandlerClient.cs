/*
 * Routes a URL to a running application process over named pipes, or starts one and then hands the
 * URL to it. A call first takes a named mutex and strips a known suffix. It then parses the query
 * that follows EdiUrlPrefix and tries the process whose PID is registered under the licence-code
 * registry key. Next it tries every handler pipe owned by a process in the current session. If
 * nothing responds, it starts a remote client, launcher, protocol handler or loader and polls for
 * up to 180 seconds. Errors are shown in a message box, and a named event keyed by the URL
 * authentication key is then set for a waiting thread.
 */
namespace Enterprise.URLHandler
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using System.IO;
    using Microsoft.Win32;
    using System.Threading;
    using TalmeRo.Common;
    using TalmeRo.Shared;
    using Enterprise.RemoteDesktopServices;

    /// <summary>
    /// Client for the Enterprise URL handler. This class will forward URLs to the correct instance of
    /// ediEnterprise running for the specified company, and will start ediEnterprise if necessary.
    /// </summary>
    public class EnterpriseUrlHandlerClient : MarshalByRefObject
    {
        /// <summary>
        /// Percent-encoded text that may be appended to an incoming URL. RemoveMsOfficeSuffix
        /// strips it (case-insensitively) before the query is parsed.
        /// </summary>
        private const string BadSuffixFromMsOffice = @"htmlfile%5CShell%5COpen%5CCommand";
        /// <summary>
        /// Shared by GetEnterpriseNotRunningException, so this is the text users see in the message
        /// box whenever no process can be found or started.
        /// </summary>
        internal const string EnterpriseUrlHandlerExceptionMessage = "This application is either not running or is not running in the correct company or\r\n" +
            "licensed server installation directory. Please restart and try again.\r\n" +
            "\r\n" +
            "If you are running the application on a Terminal Server or Citrix client,\r\n" +
            "you must open the shortcut or hyperlink from within the remote server.";

        /// <summary>
        /// Executes an Enterprise URL in a running Enterprise process or starts a new process.
        /// </summary>
        /// <param name="url">The URL to execute.</param>
        /// <exception cref="EnterpriseUrlHandlerException"><paramref name="url"/> cannot be handled.</exception>
        public void ExecuteUrlOnRunningEnterpriseProcessOrSpawnNew(string url)
        {
            // Mutex to prevent multiple executions at once when a CW desktop link is clicked.
            // Double clicks can cause multiple applications to start as each thread attempts to GetEnterpriseProcess before another thread
            // has a chance to exit and remain open (i.e if eManifest was selected for v1, but none were open, then 2 executions would start).
            using (ObtainExecuteEnterpriseUrlMutex())
            {
                // The suffix must be removed before parsing; otherwise it would be glued onto the
                // last query value.
                url = RemoveMsOfficeSuffix(url);
                // Substring expects the URL to be at least as long as EdiUrlPrefix. This line is
                // outside the try below, so a failure here propagates to the caller after the
                // using block releases the mutex.
                var queryString = new QueryString(url.Substring(EdiUrlPrefix.Value.Length));
                bool executed;
                Exception executeUrlException = null;
                try
                {
                    string domainArgument = queryString[URLArguments.Domain];
                    string instanceArgument = queryString[URLArguments.Instance];
                    string licenceKeyArgument = queryString[URLArguments.LicenceCode];
                    // An empty LicenceCode counts the same as an absent one, both for the catch
                    // filter below and for the flow in the spawn step.
                    bool hasLicenceKeyArgument = !string.IsNullOrEmpty(licenceKeyArgument);
                    //URL has LicenceKeyIdentifier
                    executed = ExecuteUrlOnPublishedEnterpriseProcess(licenceKeyArgument, url, out bool ediEnterpriseFound);
                    // The pipe scan runs only when the registered process did not respond; a
                    // registered process that responds has already either executed the URL or
                    // thrown.
                    if (!ediEnterpriseFound)
                    {
                        try
                        {
                            // URL errors from the scan are captured only when no licence code was
                            // given, so spawning is still attempted; with a licence code they go
                            // straight to the outer catch and are shown.
                            executed = ExecuteUrlOnAnyRunningEnterpriseProcess(url, out ediEnterpriseFound);
                        }
                        catch (Exception ex) when (IsUrlException(ex) && !hasLicenceKeyArgument)
                        {
                            executeUrlException = ex;
                            ediEnterpriseFound = false;
                            executed = false;
                        }

                        // ExecuteUrlCore throws whenever a process responded without executing, so
                        // in practice this is reached only when no process answered at all, or
                        // when a URL error was captured above.
                        if (!ediEnterpriseFound && !executed)
                        {
                            // The presence of an authentication key decides whether spawning holds
                            // UrlAuthenticationMutex.
                            bool shouldUseUrlAuthentication = !string.IsNullOrEmpty(queryString[URLArguments.UrlAuthenticationKey]);
                            executed = SpawnProcessAndExecuteUrl(url, domainArgument, instanceArgument, licenceKeyArgument, shouldUseUrlAuthentication);
                        }
                    }
                }
                catch (Exception ex) when (!ex.IsCriticalException())
                {
                    // A captured scan error takes priority over whatever the spawn step threw, so
                    // the user sees why the running process refused the URL.
                    if (executeUrlException != null)
                    {
                        ex = executeUrlException;
                    }
                    // For a remote exception, RemoteExceptionMessage carries the other side's
                    // text, which is shown instead of the wrapper's message.
                    ShowMessage(ex is RDPRemoteException remoteException ? remoteException.RemoteExceptionMessage : ex.Message);
                    // Setting executed to true after showing the error still raises the handled
                    // event, so a waiting thread is released even on failure.
                    executed = true;
                }
                
                // Graphical Logout and Resource Lock - this will tell the corresponding thread that we're ready and waiting
                // so they can proceed to close over their session.
                if (executed)
                {
                    // This is skipped only when spawning returned false, that is, when polling
                    // found a process that reported the URL as not executed.
                    RaiseEnterpriseUrlHandledEventForGlow(queryString);
                }
            }
        }

        private static bool IsUrlException(Exception ex)
        {
            // Either type means a handler answered but could not open the URL, as opposed to being
            // unreachable.
            return ex is EnterpriseUrlHandlerException || ex is RDPRemoteException;
        }

        private string RemoveMsOfficeSuffix(string url)
        {
            // There is a known issue with certain browser/RDP client combinations where Windows will launch the shortcut/hyperlink three times - this section prevents launching of the forms if we think we've been called from that third time.
            // See for example WT-21771.
            if (url.EndsWith(BadSuffixFromMsOffice, StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, "...?A=1htmlfile%5CShell%5COpen%5CCommand" loses its last 33
                // characters and becomes "...?A=1".
                return url.Substring(0, url.Length - BadSuffixFromMsOffice.Length);
            }
            return url;
        }

        /// <summary>
        /// Obtains a mutex "lock" for a shorter duration to avoid a race condition that results in two currentVersionFiles
        /// of the same version being launched.
        /// </summary>
        /// <returns>Returns an IDisposable that releases the mutex when disposed.</returns>
        private static IDisposable ObtainExecuteEnterpriseUrlMutex()
        {
            // The unprefixed name places the mutex in the session's local namespace, so only
            // launches within the same session are serialized.
            var mutex = new Mutex(initiallyOwned: false, name: "ExecuteEnterpriseUrl");
            try
            {
                // Waits without a timeout. An AbandonedMutexException still grants ownership, so
                // continuing after it is correct.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }

            // ReleaseMutex must run on the thread that acquired the mutex; the caller disposes
            // this object in the same method and on the same thread.
            return new DisposableAction(() =>
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            });
        }
        
        protected virtual bool ExecuteUrlOnPublishedEnterpriseProcess(string licenceKeyIdentifier, string url, out bool ediEnterpriseFound)
        {
            bool executed = false;
            ediEnterpriseFound = false;
            //We get the PID from ClassesRoot so we can eliminate ambiguity between multiple running instances in the same (v1,v2) environment
            if (licenceKeyIdentifier != null)
            {
                // Each licence identifier has its own subkey, which holds the PID of the process
                // that registered it along with the launch settings used by
                // SpawnProcessAndExecuteUrl.
                using (RegistryKey subKey = Registry.ClassesRoot.OpenSubKey(@"EdiEnterprise.edient\shell\open\command\" + licenceKeyIdentifier))
                {
                    if (subKey != null)
                    {
                        // The PID value must be stored as an integer.
                        var PID = (int)subKey.GetValue("PID");
                        // Wrapping the single service in a sequence gives it the same found, skip
                        // and throw rules as the session-wide scan.
                        executed = ExecuteUrlCore(Enumerable.Repeat(GetUrlHandlerService(PID), 1), url, out ediEnterpriseFound);
                    }
                }
            }
            return executed;
        }

        private bool ExecuteUrlOnAnyRunningEnterpriseProcess(string url, out bool ediEnterpriseFound, bool waitForEnterpriseToStart = false)
        {
            // Handlers is enumerated lazily, so the pipe list is read fresh on every call,
            // including each polling attempt.
            return ExecuteUrlCore(Handlers, url, out ediEnterpriseFound, waitForEnterpriseToStart);
        }

        /// <summary>
        /// Tries each handler in order and stops at the first that executes. The found flag becomes
        /// true once any handler answers or raises a URL error. If a handler was found but none
        /// executed, the method throws instead of returning false, so a false return always means
        /// nothing answered.
        /// </summary>
        private static bool ExecuteUrlCore(IEnumerable<IEnterpriseUrlHandlerService> handlers, string url, out bool ediEnterpriseFound, bool waitForEnterpriseToStart = false)
        {
            var executed = false;
            ediEnterpriseFound = false;
            Exception urlException = null;

            foreach (var handler in handlers)
            {
                try
                {
                    // With wait set, the service waits for the form to show; polling after a spawn
                    // passes true.
                    executed = handler.ExecuteUrl(url, waitForEnterpriseToStart);
                    ediEnterpriseFound = true;   // only set for services that actually respond, not ones that timeout.
                    // A normal answer clears an earlier URL error, so only errors raised after the
                    // last normal answer can be rethrown.
                    urlException = null;
                    if (executed)
                    {
                        break;
                    }
                }
                catch (MessageChannelException)
                {
                    continue;   // ignore services that we can't talk to.
                }
                catch (UnauthorizedAccessException)
                {
                    continue;   // ignore services which are not for our session.
                }
                catch (Exception ex) when (IsLicenceKeyException(ex))
                {
                    continue;   // ignore services that do not support this url.
                }
                catch (Exception ex) when (IsUrlException(ex))
                {
                    // An error is stored only if nothing answered yet or an error is already held.
                    // So A throwing and then B throwing keeps B's error, while A answering false
                    // and then B throwing keeps none, and the generic message is thrown instead.
                    if (!ediEnterpriseFound || urlException != null)
                    {
                        ediEnterpriseFound = true;
                        urlException = ex;
                    }

                    // if one or more services found, store the url exception if form not found
                }
            }

            if (!executed && ediEnterpriseFound)
            {
                // Example: a single handler answers false, so found is true, executed is false and
                // urlException is null; the generic "Unable to open form" exception is thrown.
                throw urlException ?? new EnterpriseUrlHandlerException("Unable to open form. Please check that TalmeRo is running and that the URL is correct.");
            }

            return executed;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Test")]
        private static bool IsLicenceKeyException(Exception ex)
        {
            // Matches these types whether they were raised locally or arrived as a remote
            // exception naming them in RemoteExceptionType.
            return ex is NotSupportedLicenceKeyException || ex is InvalidUrlCredentialsException ||
                   ex is RDPRemoteException rdp && (rdp.RemoteExceptionType == nameof(InvalidUrlCredentialsException) || rdp.RemoteExceptionType == nameof(NotSupportedLicenceKeyException));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "False analysis.")]
        private bool SpawnProcessAndExecuteUrl(string url, string domainName, string instance, string licenceKeyIdentifier, bool shouldUseUrlAuthentication)
        {
            // A using block on a null reference is legal, so the mutex is taken only when URL
            // authentication is in use.
            var authenticationMutex = shouldUseUrlAuthentication ? UrlAuthenticationMutex.Obtain() : null;

            using (authenticationMutex)
            {
                // When the URL names both domain and instance, the remote client is started
                // without consulting the licence code.
                if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(instance))
                {
                    bool licenceKeyFound = false;
                    // The callback runs once for every registry key matching the pair, so several
                    // matching keys start the client several times.
                    FindLicenceKeyByDomainAndInstance(domainName, instance, licenceKey =>
                    {
                        licenceKeyFound = true;
                        // The application type stored in the key picks which remote run command is
                        // sent.
                        if (licenceKey.GetValue("ApplicationType") as string == ApplicationType.TalmeRoWeb)
                        {
                            StartWCAClient(domainName, "run WINZOR CW " + QuoteArgument(instance));
                        }
                        else
                        {
                            StartWCAClient(domainName, "run RDPV1 CW " + QuoteArgument(instance));
                        }
                    });

                    if (!licenceKeyFound)
                    {
                        // With no registry match, the default run command is still sent for the
                        // requested instance.
                        StartWCAClient(domainName, "run RDPV1 CW " + QuoteArgument(instance));
                    }

                    // Polling is what delivers the URL; the start calls above only launch the
                    // process.
                    return WaitForServiceAndExecute(url);
                }

                if (licenceKeyIdentifier != null)
                {
                    // The same per-licence key read in ExecuteUrlOnPublishedEnterpriseProcess now
                    // supplies the launch settings.
                    using (RegistryKey subKey = Registry.ClassesRoot.OpenSubKey(@"EdiEnterprise.edient\shell\open\command\" + licenceKeyIdentifier))
                    {
                        if (subKey == null)
                        {
                            throw GetEnterpriseNotRunningException();
                        }

                        if (subKey.GetValue("ApplicationType") as string == ApplicationType.TalmeRoWeb)
                        {
                            var launchURL = subKey.GetValue("Launch-URL") as string;
                            // One specific stored domain value selects the sandbox protocol
                            // scheme; any other value selects the standard one.
                            var launchProtocol = subKey.GetValue("Domain") as string == "sand.jalmerix.zone" ? LaunchProtocol.TalmeRoClientSand : LaunchProtocol.TalmeRoClient;
                            StartTalmeRoBlazorStart(launchProtocol, launchURL);
                            return WaitForServiceAndExecute(url);
                        }

                        // Domain and instance stored in the key reuse the remote-client route.
                        domainName = subKey.GetValue("Domain") as string;
                        instance = subKey.GetValue("Instance") as string;
                        if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(instance))
                        {
                            StartWCAClient(domainName, "run RDPV1 CW " + QuoteArgument(instance));
                        }
                        else
                        {
                            var branchCode = subKey.GetValue("BranchCode") as string;
                            var additionalStartParameters = subKey.GetValue("StartParameters") as string;
                            if (!string.IsNullOrEmpty(additionalStartParameters))
                            {
                                StartTalmeRoStart(url, branchCode, additionalStartParameters);
                            }
                            else
                            {
                                // The key's default value is taken as the directory containing the
                                // loader.
                                var ediLoadLocation = subKey.GetValue(null) as string;
                                StartEdiLoad(ediLoadLocation, url, branchCode);
                            }
                        }
                        
                        return WaitForServiceAndExecute(url);
                    }
                }

                // With no domain/instance pair and no licence code, there is nothing to start.
                throw GetEnterpriseNotRunningException();
            }
        }

        /// <summary>
        /// Overridable, so subclasses can intercept remote-client starts.
        /// </summary>
        protected virtual void StartWCAClient(string domainName, string args)
        {
            WCAClient.Execute(domainName, args);
        }

        /// <summary>
        /// Quotes a value using the Windows command-line convention. Backslashes are literal unless
        /// they come before a quote, in which case they are doubled and the quote gets one more.
        /// Trailing backslashes are doubled before the closing quote. For example, a"b\ becomes
        /// "a\"b\\" and C:\x becomes "C:\x".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1304:SpecifyCultureInfo",
            MessageId = "System.String.ToUpper",
            Justification = "Test")]
        private void FindLicenceKeyByDomainAndInstance(string domainName, string instance, Action<RegistryKey> onFound)
        {
            // Scans every licence subkey and compares the stored Domain and Instance values using
            // ordinal, case-sensitive string equality.
            using (RegistryKey rootKey = Registry.ClassesRoot.OpenSubKey(@"EdiEnterprise.edient\shell\open\command\"))
            {
                if (rootKey != null)
                {
                    foreach (var keyName in rootKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = rootKey.OpenSubKey(keyName))
                        {
                            var domain = subKey.GetValue("Domain") as string;
                            var inst = subKey.GetValue("Instance") as string;
                            if (domain == domainName && inst == instance)
                            {
                                onFound(subKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switch names written onto the launcher and loader command lines by
        /// GetEnterpriseArguments.
        /// </summary>
        private static class EnterpriseArguments
        {
            internal const string Branch = "Branch";
            internal const string Department = "Department";
            internal const string ShowLogin = "ShowLogin";
        }

        /// <summary>
        /// Query-string keys read from incoming URLs.
        /// </summary>
        private static class URLArguments
        {
            internal const string LicenceCode = "LicenceCode";
            internal const string Branch = "Branch";
            internal const string Department = "Department";
            internal const string UrlAuthenticationKey = "UrlAuthenticationKey";
            internal const string Domain = "Domain";
            internal const string Instance = "Instance";
        }

        /// <summary>
        /// Sleeps one second before each attempt, up to 180 attempts (about three minutes), and
        /// stops as soon as any process responds. If nothing ever responds, it returns true, so the
        /// caller shows no error and still raises the handled event.
        /// </summary>
        protected virtual bool WaitForServiceAndExecute(string url)
        {
            var executed = false;
            bool ediEnterpriseFound = false;
            for (var i = 0; !ediEnterpriseFound && i < 180; i++)
            {
                Thread.Sleep(1000);
                // A process that responds without executing makes ExecuteUrlCore throw, and that
                // exception ends the polling and propagates.
                executed = ExecuteUrlOnAnyRunningEnterpriseProcess(url, out ediEnterpriseFound, waitForEnterpriseToStart: true);
            }
            return executed || !ediEnterpriseFound;
        }

        private void StartTalmeRoStart(string url, string branchCode, string startParameters)
        {
            try
            {
                // The launcher path is fixed under Program Files; it receives the stored start
                // parameters followed by the arguments derived from the URL.
                string ediLaunchLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LanleTix Global", "TalmeRo", "TalmeRo.Start.exe");
                ProcessStart(ediLaunchLocation, startParameters + " " + GetEnterpriseArguments(url, branchCode));
            }
            catch (InvalidOperationException)
            {
                // Both start failures are reported with the generic not-running message;
                // GetEnterpriseArguments may also throw that same exception before anything
                // starts.
                throw GetEnterpriseNotRunningException();
            }
            catch (FileNotFoundException)
            {
                throw GetEnterpriseNotRunningException();
            }
        }

        /// <summary>
        /// Protocol schemes prefixed to the stored launch URL.
        /// </summary>
        internal static class LaunchProtocol
        {
            internal const string TalmeRoClientSand = "talmeroclientsand";
            internal const string TalmeRoClient = "talmeroclient";
        }

        private void StartTalmeRoBlazorStart(string launchProtocol, string url)
        {
            try
            {
                // Built as scheme:launchURL. UseShellExecute lets the shell resolve the registered
                // protocol handler.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = launchProtocol + ":" + url,
                    UseShellExecute = true,
                };

                ProcessStart(startInfo);
            }
            catch (InvalidOperationException)
            {
                // Unlike the other starters, this names the protocol that failed.
                throw new EnterpriseUrlHandlerException("cannot launch " + launchProtocol);
            }
        }

        private void StartEdiLoad(string ediLoadLocation, string url, string branchCode)
        {
            // A missing loader directory means nothing can be started.
            if (!string.IsNullOrEmpty(ediLoadLocation))
            {
                try
                {
                    StartEdiLoadCore(ediLoadLocation, url, branchCode);
                }
                catch (InvalidOperationException)
                {
                    throw GetEnterpriseNotRunningException();
                }
                catch (FileNotFoundException)
                {
                    throw GetEnterpriseNotRunningException();
                }
            }
            else
            {
                throw GetEnterpriseNotRunningException();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The started process is not owned by this class.")]
        private void StartEdiLoadCore(string ediLoadLocation, string url, string branchCode)
        {
            // The remote-desktop file in the loader directory takes precedence over running the
            // loader executable.
            var filePath = Path.Combine(ediLoadLocation, URLHandlerServiceRegistration.RDPFileName);
            if (File.Exists(filePath))
            {
                //this starts the process and still allows us to determine the session id so we can check this enterprise is owned by this user
                ProcessStart(filePath);
                return;
            }

            var exeName = "ediLoad.exe";
            filePath = Path.Combine(ediLoadLocation, exeName);
            // Fallback used when no remote-desktop file exists; it needs a branch, or
            // GetEnterpriseArguments throws.
            ProcessStart(filePath, GetEnterpriseArguments(url, branchCode));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "ISSUE: Needs a proper fix.")]
        [SuppressMessage("Microsoft.Usage","CA2201:DoNotRaiseReservedExceptionTypes",Justification="Reviewed.")]
        private static string GetEnterpriseArguments(string url, string branch)
        {
            var queryString = new QueryString() {EscapeAmpersandAndEquals = true};
            queryString.Deserialize(url);
            // A Branch in the URL overrides the branch code stored in the registry.
            branch = queryString[URLArguments.Branch] ?? branch;
            if (!string.IsNullOrWhiteSpace(branch))
            {
                var builder = new StringBuilder();
                AppendArgumentIfNonEmpty(builder, EnterpriseArguments.Branch, branch);
                AppendArgumentIfNonEmpty(builder, EnterpriseArguments.Department, queryString[URLArguments.Department]);
                AppendArgumentIfNonEmpty(builder, EnterpriseArguments.ShowLogin, bool.TrueString);
                // Example: Branch B1 and Department D give -Branch:"B1" -Department:"D"
                // -ShowLogin, with the leading space trimmed.
                return builder.ToString().Trim();
            }
            //we have a url that cannot be translated... this is the only thing we can throw
            throw GetEnterpriseNotRunningException();
        }

        private static void AppendArgumentIfNonEmpty(StringBuilder builder, string name, string value)
        {
            // Blank values are skipped. A value that parses as a bool becomes a bare switch when
            // true and is omitted when false, so a Department of "true" would also become a bare
            // switch.
            if (!string.IsNullOrWhiteSpace(value))
            {
                //at the moment, this does not specify a value for commands that do not need one
                if (bool.TryParse(value, out bool result))
                {
                    if (result)
                    {
                        builder.AppendFormat(" -{0}", name);
                    }
                }
                else
                {
                    builder.AppendFormat(" -{0}:{1}", name, QuoteArgument(value));
                }
            }
        }
        
        /// <summary>
        /// Both overloads are virtual, so subclasses can intercept process creation.
        /// </summary>
        protected virtual Process ProcessStart(string fileName, string arguments = null)
        {
            var startInfo = new ProcessStartInfo { FileName = fileName, Arguments = arguments };
            return ProcessStart(startInfo);
        }

        protected virtual Process ProcessStart(ProcessStartInfo startInfo)
        {
            return Process.Start(startInfo);
        }

        private static EnterpriseUrlHandlerException GetEnterpriseNotRunningException()
        {
            return new EnterpriseUrlHandlerException(EnterpriseUrlHandlerExceptionMessage);
        }

        /// <summary>
        /// Lists the pipes named with the handler prefix and an underscore, and treats the text
        /// after the first underscore as a process ID. Processes that have already ended become
        /// null. Only processes in the current session are returned, so URLs never go to another
        /// user's session.
        /// </summary>
        protected virtual IEnumerable<IEnterpriseUrlHandlerService> Handlers
        {
            get
            {
                var ediHandlerProcesses =
                    Directory.GetFiles(@"\\.\pipe\", URLHandlerServiceRegistration.HandlerPrefix + "_*")
                             .ToList()
                             .Select(namedPipe => namedPipe.Substring(namedPipe.IndexOf('_') + 1))
                             .Select(processId => { try { return Process.GetProcessById(Int32.Parse(processId)); } catch (ArgumentException) { return null; } }).ToList();

                int currentProcessSessionId = Process.GetCurrentProcess().SessionId;
                foreach (var process in ediHandlerProcesses)
                {
                    // null: the process ended after its pipe was listed.
                    if (process?.SessionId == currentProcessSessionId)
                    {
                        yield return GetUrlHandlerService(process.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Each call creates a new service object; it holds only the process ID, and connections
        /// are made per message.
        /// </summary>
        public virtual IEnterpriseUrlHandlerService GetUrlHandlerService(int processId)
        {
            return new NamedPipeEnterpriseUrlHandlerService(processId);
        }

        protected virtual void ShowMessage(string text)
        {
            // The caption is fixed, and only an OK button is offered.
            MessageBox.Show(text, @"LanleTix Global URL Handler", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        // Graphical Logout and Resource Lock - this will tell the corresponding thread that we're ready and waiting
        // so they can proceed to close over their session.
        private static void RaiseEnterpriseUrlHandledEventForGlow(QueryString url)
        {
            // The event is raised only for URLs carrying an authentication key.
            string authKey = url[URLArguments.UrlAuthenticationKey];
            if (authKey != null)
            {
                // For example, the key abc gives EnterpriseUrlHandled:abc, which must match the
                // name used by the waiting side.
                string name = string.Format("EnterpriseUrlHandled:{0}", authKey);
                // The constructor opens the existing event or creates a new one. The handle is
                // closed right after Set, so the waiting side must already hold the event to
                // observe the signal.
                using (var handled = new EventWaitHandle(false, EventResetMode.ManualReset, name))
                {
                    handled.Set();
                }
            }
        }
    }
}
