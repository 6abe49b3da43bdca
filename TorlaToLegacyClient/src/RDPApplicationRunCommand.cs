/*
 * Implements a command that opens a remote desktop session for one application. Execute gets the
 * gateway certificate thumbprint and the .rdp contents, each through a per-user file cache that
 * calls the access provider on a miss. It then tries the COM RDP client shell for a shared
 * connection, and falls back to mstsc, with credentials stored by cmdkey, when sharing is disabled
 * or the shell fails. After launching, it starts a background task that collects client
 * diagnostics, uploads them and logs any failure. The COM shell object is created lazily once per
 * process and shared by every instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Input;
using TalreVan.Common;
using TalreVan.TortaZa;
using TalreVan.TortaZa.Interfaces;

namespace TalreVan.BelraTorLegacy
{
    public class RDPApplicationRunCommand : ICommand
    {
        private readonly ITorlaToAccessProvider accessProvider;
        private readonly TorlaToApplication application;
        private readonly string userName;
        private readonly SecureString password;
        private readonly ITorlaToSecurityProvider torlaToSecurityProvider;
        private readonly ITLSInfoService tlsInfoService;
        private readonly Version wcaVersion;
        /// <summary>
        /// The Lazy is thread-safe, so CreateRdpClientShell runs at most once per process. A null
        /// result from an unregistered ProgID is cached as well, and a factory exception is cached
        /// and rethrown on each access, which Execute's catch turns into the mstsc fallback.
        /// </summary>
        private static readonly Lazy<object> lazyRdpClientShell = new Lazy<object>(CreateRdpClientShell, true);

        /// <summary>
        /// The access provider, application, user name and password are required. The security and
        /// TLS services fall back to concrete implementations, with the security client built from
        /// the BaseUrls setting. wcaVersion is not checked; if it is null, only the background
        /// diagnostic upload fails, and that failure is logged.
        /// </summary>
        public RDPApplicationRunCommand(ITorlaToAccessProvider accessProvider, TorlaToApplication application, string userName, SecureString password, Version wcaVersion, ITorlaToSecurityProvider torlaToSecurityProvider = null, ITLSInfoService tlsInfoService = null)
        {
            if (accessProvider == null)
            {
                throw new ArgumentNullException(nameof(accessProvider));
            }

            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(userName));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            this.accessProvider = accessProvider;
            this.application = application;
            this.userName = userName;
            this.password = password;
            this.tlsInfoService = tlsInfoService ?? new TLSInfoService();
            this.torlaToSecurityProvider = torlaToSecurityProvider ?? new TorlaToSecurityClient(Properties.Settings.Default.BaseUrls);
            this.wcaVersion = wcaVersion;
        }

        /// <summary>
        /// Any exception from the cache or the service falls back to the configured publisher
        /// thumbprint. Whichever value wins is passed to SetBypassThumbprint before it is returned,
        /// so the registry always reflects the thumbprint in use.
        /// </summary>
        internal string GetThumbprint(string cachePath)
        {
            string thumbprint;
            try
            {
                // GetAwaiter().GetResult() blocks the calling thread until the fetch completes and
                // rethrows the original exception rather than an AggregateException.
                thumbprint = FileCache.UseCache(Properties.Settings.Default.StartMenuGroup, "RDP", cachePath, () => accessProvider.GetThumbprint().GetAwaiter().GetResult(), FileCache.WriteStringToStream, FileCache.ReadStringFromStream);
            }
            catch
            {
                thumbprint = Properties.Settings.Default.PublisherCertificateThumbprint;
            }

            RegistryUtils.SetBypassThumbprint(thumbprint);

            return thumbprint;
        }

        public void Execute(object parameter)
        {
            // Both names derive from ApplicationId, so each application gets its own cached
            // thumbprint and .rdp file. RunMstsc later opens the cached .rdp under this same name.
            var thumbprintFileName = application.ApplicationId + "_thumbprint.txt";
            var rdpFileName = application.ApplicationId + ".rdp";
            var thumbprint = GetThumbprint(thumbprintFileName);
            // This call is not wrapped in a try, so a failure to fetch or cache the .rdp contents
            // propagates out of Execute before anything is launched.
            var rdpFileContents = FileCache.UseCache(Properties.Settings.Default.StartMenuGroup, "RDP", rdpFileName, () => accessProvider.GetRdpFile(application.ApplicationType, application.ApplicationId, userName, password.ConvertToUnsecureString(), null).GetAwaiter().GetResult(), FileCache.WriteStringToStream, FileCache.ReadStringFromStream);
            var rdpFile = new RDPFile(rdpFileContents);
            // If the .rdp file disables sharing, control goes straight to mstsc. Otherwise a
            // missing shell or any shell error sets the flag, so the mstsc block below still runs.
            var disableConnectionSharing = rdpFile.DisableConnectionSharing;
            if (!disableConnectionSharing)
            {
                try
                {
                    // The first access here triggers CreateRdpClientShell through the Lazy.
                    if (RdpClientShell != null)
                    {
                        RunRdpClientShell(rdpFileContents, password, thumbprint);
                    }
                    else
                    {
                        ConnectionInfo.Instance.Log("No MsRdpClientShell, running mstsc directly");
                        disableConnectionSharing = true;
                    }
                }
                catch (Exception ex)
                {
                    ConnectionInfo.Instance.Log("MsRdpClientShell Error:\r\n" + ex.GetUserFriendlyErrorMessage());
                    disableConnectionSharing = true;
                }
            }

            if (disableConnectionSharing)
            {
                // RunMstsc throws FileNotFoundException when mstsc.exe is absent; that exception
                // leaves Execute, and the diagnostic task below is never started.
                RunMstsc(rdpFileName, rdpFile);
            }

            // Task's constructor takes an Action, so this async lambda is async void.
            // uploadDetailLogTask completes at the first await, not when the upload ends, and only
            // the inner catch sees later errors. Nothing awaits it, so Execute returns right after
            // launching.
            Task uploadDetailLogTask = new Task(async () =>
            {
                try
                {
                    // Generate a unique requestId and set it before API descirbed below calls
                    var requestId = rdpFile.Username + ";" + Guid.NewGuid().ToString();

                    // The "u" format gives an invariant universal sortable timestamp of the form
                    // yyyy-MM-dd HH:mm:ssZ.
                    var timestamp = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
                    var clientIp = await torlaToSecurityProvider.GetClientIPAddress(timestamp, requestId);

                    var tls = tlsInfoService.GetTLSInfo();
                    // A missing registry value is reported as "Key not set" rather than left
                    // empty.
                    var rdClientTransport = RegistryUtils.GetRDGClientTransport()?.ToString(CultureInfo.InvariantCulture) ?? "Key not set";

                    var traceRoute = ConnectionInfo.Instance.GetTraceRoute(rdpFile.GatewayHostname);

                    var userInfo = UserInfoLogger.LogUserInfo(rdpFile.Username, clientIp.ClientIPAddress);

                    var payload = new LogUserInfoPayload
                    {
                        UserName = userInfo.UserName,
                        WindowsUserName = userInfo.WindowsUserName,
                        ClientHostName = userInfo.ClientHostName,
                        ActiveDirectoryDomain = userInfo.ActiveDirectoryDomain,
                        PublicIPAddress = userInfo.PublicIPAddress,
                        MACAddress = userInfo.MACAddress,
                        TraceRouteHostname = traceRoute.Hostname,
                        TraceRouteHops = traceRoute.Hops,
                        TraceRouteRTT = traceRoute.RTT,
                        AvailableTLSVersions = tls.AvailableVersions,
                        AvailableTLSCipherSuites = tls.AvailableCipherSuites,
                        RDGClientTransport = rdClientTransport,
                        OSVersion = SystemInfoViewModel.OperatingSystemVersion,
                        RDPVersion = SystemInfoViewModel.RDPVersion,
                        WCAVersion = wcaVersion.ToString(),
                        AppManagerVersion = ClientComponentVersionHelper.GetAppManagerVersion(),
                        RdsPerMachineVersion = ClientComponentVersionHelper.GetRdsPerMachineVersion(),
                        RdsPerUserVersion = ClientComponentVersionHelper.GetRdsPerUserVersion(),
                        WCAClientPerUserVersion = ClientComponentVersionHelper.GetWcaClientPerUserVersion()
                    };

                    await accessProvider.LogUserInfo(payload);
                }
                catch (Exception ex)
                {
                    ConnectionInfo.Instance.Log("Error when logging connection info. " + ex.GetUserFriendlyErrorMessage());
                }
            });
            uploadDetailLogTask.Start();
        }

        /// <summary>
        /// Fails fast with a logged FileNotFoundException if mstsc.exe is not in the system
        /// directory. When cmdkey.exe exists, it stores the password for the gateway (if the file
        /// names one) and for the host, so mstsc can connect without prompting; without cmdkey that
        /// step is skipped silently. mstsc then opens the cached .rdp path, quoted so spaces in the
        /// profile path stay one argument.
        /// </summary>
        private void RunMstsc(string cacheFileName, RDPFile rdpFile)
        {
            var mstscPath = Path.Combine(Environment.SystemDirectory, "mstsc.exe");
            if (!File.Exists(mstscPath))
            {
                var message = "The Remote Desktop Client (mstsc.exe) is not installed on this machine.\r\n" +
                    "To resolve this issue, please uninstall and reinstall the Remote Desktop Client.\r\n" +
                    "For detailed instructions, refer to the following guide:\r\n" +
                    "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/clients/uninstall-remote-desktop-connection?tabs=gui";
                ConnectionInfo.Instance.Log(message);
                throw new FileNotFoundException(message);
            }

            var cmdKeyPath = Path.Combine(Environment.SystemDirectory, "cmdkey.exe");

            if (File.Exists(cmdKeyPath))
            {
                if (!string.IsNullOrEmpty(rdpFile.GatewayHostname))
                {
                    RunCmdKey(rdpFile.GatewayHostname, rdpFile.Username);
                }

                // TERMSRV/ plus the host address is the credential target name that Remote Desktop
                // looks up for that host.
                RunCmdKey("TERMSRV/" + rdpFile.FullAddress, rdpFile.Username);
            }

            SystemFunctions.Instance.StartProcess(new System.Diagnostics.ProcessStartInfo { FileName = "mstsc", Arguments = "\"" + FileCache.GetLocalFilePath(Properties.Settings.Default.StartMenuGroup, "RDP", cacheFileName) + "\"" });
        }

        /// <summary>
        /// Run RdpClientShell to start the RDP session with Connection Sharing.
        /// </summary>
        /// <param name="rdpFileContents">Contents of the .rdp file.</param>
        /// <param name="password">Password to be used when connecting to the VM.</param>
        /// <param name="thumbprint">Thumbprint of the certificate in use by the RDP Gateway.</param>
        public virtual void RunRdpClientShell(string rdpFileContents,
            SecureString password,
            string thumbprint)
        {
            // The contents are parsed again here, because this public method receives only the raw
            // text and needs WorkspaceId, FullAddress and Username.
            var rdpFile = new RDPFile(rdpFileContents);

            try
            {
                // Member access on the dynamic COM object is resolved at run time; if
                // MsRdpWorkspace2 is not present, the binder throws RuntimeBinderException, which
                // the catch below handles.
                dynamic workspace = RdpClientShell.MsRdpWorkspace2;
                workspace.StartWorkspaceEx(
                    rdpFile.WorkspaceId,
                    Properties.Settings.Default.Title,
                    rdpFile.FullAddress,
                    rdpFile.Username,
                    password.ConvertToUnsecureString(),
                    thumbprint,
                    20, // seconds to wait before translucent title bar icons disappear
                    4); // seconds to wait after last session disconnects before releasing lock and ending the workspace
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // MsRdpWorkspace2 is only available with the 2019+ Remote Desktop Client, which
                // supports port configuration and private IP connection. If this is null,
                // fallback to the older RDP Client but log it.
                ConnectionInfo.Instance.Log("No MsRdpWorkspace2, using MsRdpWorkspace");

                dynamic workspace = RdpClientShell.MsRdpWorkspace;
                // The older StartWorkspace takes no title or address, so those are supplied only
                // through RdpFileContents below.
                workspace.StartWorkspace(
                    rdpFile.WorkspaceId,
                    rdpFile.Username,
                    password.ConvertToUnsecureString(),
                    thumbprint,
                    20, // seconds to wait before translucent title bar icons disappear
                    4); // seconds to wait after last session disconnects before releasing lock and ending the workspace
            }

            // These steps run after either workspace branch. Launch must come last, once the
            // workspace has started and the contents and mode have been set.
            RdpClientShell.RdpFileContents = rdpFileContents;
            RdpClientShell.PublicMode = false;
            RdpClientShell.Launch();
        }

        /// <summary>
        /// Run cmdkey to add credentails used by a server
        /// </summary>
        /// <param name="path">Path to TERMSRV, gateway hostname, etc</param>
        /// <param name="username">User name to be used for credentials</param>
        private void RunCmdKey(string path, string username)
        {
            // ArgumentList passes each argument separately, so spaces in the target, user name or
            // password do not split it.
            var cmdKeyStartInfo = new System.Diagnostics.ProcessStartInfo();
            cmdKeyStartInfo.FileName = "cmdkey";
            cmdKeyStartInfo.ArgumentList.Add("/add:" + path);
            cmdKeyStartInfo.ArgumentList.Add("/user:" + username);
            cmdKeyStartInfo.ArgumentList.Add("/pass:" + password.ConvertToUnsecureString());
            cmdKeyStartInfo.UseShellExecute = false;
            cmdKeyStartInfo.CreateNoWindow = true;
            using var cmdKeyProcess = SystemFunctions.Instance.StartProcess(cmdKeyStartInfo);
            // Waiting for exit ensures the credential is stored before RunMstsc starts mstsc.
            cmdKeyProcess.WaitForExit();
        }

        /// <summary>
        /// The command is always executable, so CanExecuteChanged has empty accessors and never
        /// raises; added handlers are discarded.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// A new FileCache rooted at the roaming ApplicationData folder is created on each access;
        /// no cache state lives in this object between calls.
        /// </summary>
        private static FileCache FileCache => new FileCache(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// Returns null when the ProgID is not registered, which Execute treats as no shell and
        /// answers by running mstsc.
        /// </summary>
        private static object CreateRdpClientShell()
        {
            // This makes use of COM late binding to avoid creating a compile
            // time dependency on the RDP client.
            var type = Type.GetTypeFromProgID("MsRdpWebAccess.MsRdpClientShell");
            if (type == null)
            {
                return null;
            }

            return Activator.CreateInstance(type);
        }

        private static dynamic RdpClientShell => lazyRdpClientShell.Value;
    }
}
