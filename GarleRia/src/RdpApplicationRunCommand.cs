/*
 * Launches one remote application over RDP. It fetches the application's RDP file from the access
 * provider and keeps an encrypted copy that is used only when the service cannot be reached. A
 * password is taken from the signature of the file's access token. The connection starts through
 * the MsRdpClientShell COM object when it exists, and through mstsc with cmdkey-stored credentials
 * otherwise or on error. After launch, a background task collects client diagnostics and sends
 * them through the same access provider. Cache and temp paths all derive from the StartMenuGroup
 * setting and the application id.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Input;
using TalreVan.Common;
using TalreVan.TortaZa.Interfaces;
using System.Runtime.CompilerServices;
using TalreVan.TortaZa;
using Newtonsoft.Json;
using TalreVan.GarleRia.Properties;

using System.ServiceModel;
using Microsoft.CSharp.RuntimeBinder;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Command that launches a remote application over RDP.
    /// </summary>
    public class RdpApplicationRunCommand : ICommand
    {
        private readonly IFileEncrypt fileEncrypt;
        private readonly ITorlaToTokenBasedAccessProvider accessProvider;
        private readonly TorlaToApplication application;
        private readonly ITorlaToSecurityProvider torlaToSecurityProvider;
        private readonly ITLSInfoService tlsInfoService;
        /// <summary>
        /// Used only to fill WCAVersion in the logging payload and not null-checked; a null value
        /// makes that task fail and log instead of sending.
        /// </summary>
        private readonly Version wcaVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="RdpApplicationRunCommand"/> class.
        /// </summary>
        /// <param name="accessProvider">The access provider.</param>
        /// <param name="fileEncrypt"></param>
        /// <param name="application"></param>
        /// <param name="wcaVersion"></param>
        /// <param name="torlaToSecurityProvider"></param>
        /// <param name="tlsInfoService"></param>
        /// <exception cref="System.ArgumentNullException">accessProvider</exception>
        public RdpApplicationRunCommand(ITorlaToTokenBasedAccessProvider accessProvider, IFileEncrypt fileEncrypt, TorlaToApplication application, Version wcaVersion, ITorlaToSecurityProvider torlaToSecurityProvider = null, ITLSInfoService tlsInfoService = null)
        {
            // Only these three dependencies are required. The two optional providers get defaults
            // below, and wcaVersion is stored as given.
            if (accessProvider == null)
            {
                throw new ArgumentNullException("accessProvider");
            }

            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            if (fileEncrypt == null)
            {
                throw new ArgumentNullException("fileEncrypt");
            }

            this.accessProvider = accessProvider;
            this.application = application;
            this.fileEncrypt = fileEncrypt;
            this.tlsInfoService = tlsInfoService ?? new TLSInfoService();
            // The default client reads BaseUrls once, here, so later changes to that setting do
            // not reach this instance.
            this.torlaToSecurityProvider = torlaToSecurityProvider ?? new TorlaToSecurityClient(Settings.Default.BaseUrls);
            this.wcaVersion = wcaVersion;
        }

        /// <summary>
        /// Executes the run command, which gets JSON RDP file and calls Microsoft Remote Desktop to open it.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public virtual void Execute(object parameter)
        {
            // This blocks on the asynchronous fetch. Its exceptions, such as a communication
            // failure with no usable cache, leave Execute before anything is launched.
            string rdpFileContents = GetRDPFile(this.RdpCachePath).GetAwaiter().GetResult();
            RDPFile rdpFile = new RDPFile(rdpFileContents);

            JwtSecurityToken tokenData = new JwtSecurityTokenHandler().ReadJwtToken(rdpFile.AccessToken);
            // The password is the JWT's raw signature text. If the limit is L, a longer signature
            // keeps only its first L characters, and a shorter one is used whole.
            string password = tokenData.RawSignature.Length > TalreVanConstants.ActiveDirectoryUserPasswordMaximumLength ? tokenData.RawSignature.Substring(0, TalreVanConstants.ActiveDirectoryUserPasswordMaximumLength) : tokenData.RawSignature;
            // When the file disables connection sharing, the client shell is skipped and mstsc
            // runs directly.
            bool isMstscUsed = rdpFile.DisableConnectionSharing;

            if (isMstscUsed == false)
            {
                // If the RDPFile does not explicitly state that it should ignore Connection Sharing,
                // then try to connect via MsRdpClientShell, falling back on mstsc if there are any issues
                try
                {
                    // This is null when the client shell's ProgID is not registered.
                    if (RdpClientShell != null)
                    {
                        RunRdpClientShell(rdpFileContents, password);
                    }
                    else
                    {
                        ConnectionInfo.Instance.Log("No MsRdpClientShell, running mstsc directly");
                        isMstscUsed = true;
                    }
                }
                catch (Exception ex)
                {
                    ConnectionInfo.Instance.Log("MsRdpClientShell Error:\r\n" + ex.GetUserFriendlyErrorMessage());
                    // Any failure in the shell path, including a missing workspace interface, is
                    // logged and turns this run into an mstsc launch.
                    isMstscUsed = true;
                }
            }

            // If RunMstsc throws, for example when mstsc.exe is missing, Execute exits here and
            // the logging task below never starts.
            if (isMstscUsed == true)
            {
                // If mstsc is to be used, then do so
                RunMstsc(rdpFile, password);
            }

            // The Task constructor takes an Action, so this async lambda runs as async void.
            // loggingTask completes at the first await, not when logging ends, and only the inner
            // catch sees later errors.
            Task loggingTask = new Task(async () =>
            {
                try
                {
                    // For example "user1;" followed by a new GUID, so each launch gets its own id.
                    string correlationId = rdpFile.Username + ";" + Guid.NewGuid().ToString();
                    // The "u" format gives a UTC time in invariant culture with a trailing Z.
                    string now = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);  //used for logging client ip address.
                    string ip = (await torlaToSecurityProvider.GetClientIPAddress(now, correlationId)).ClientIPAddress;
                    TLSInfo tlsInfo = tlsInfoService.GetTLSInfo();
                    int? rdgClientTransport = RegistryUtils.GetRDGClientTransport();
                    // A missing registry value is reported as the text "Key not set" rather than
                    // as null.
                    string rdgClientTransportKeyValue = rdgClientTransport?.ToString(CultureInfo.InvariantCulture) ?? "Key not set";
                    TraceRoute traceRoute = ConnectionInfo.Instance.GetTraceRoute(rdpFile.GatewayHostname);
                    UserInfo userInfo = UserInfoLogger.LogUserInfo(rdpFile.Username, ip);

                    LogUserInfoPayload logUserInfoPayload = new LogUserInfoPayload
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
                        AvailableTLSVersions = tlsInfo.AvailableVersions,
                        AvailableTLSCipherSuites = tlsInfo.AvailableCipherSuites,
                        RDGClientTransport = rdgClientTransportKeyValue,
                        OSVersion = SystemInfoViewModel.OperatingSystemVersion,
                        RDPVersion = SystemInfoViewModel.RDPVersion,
                        WCAVersion = this.wcaVersion.ToString(),
                        AppManagerVersion = ClientComponentVersionHelper.GetAppManagerVersion(),
                        RdsPerMachineVersion = ClientComponentVersionHelper.GetRdsPerMachineVersion(),
                        RdsPerUserVersion = ClientComponentVersionHelper.GetRdsPerUserVersion(),
                        WCAClientPerUserVersion = ClientComponentVersionHelper.GetWcaClientPerUserVersion()
                    };

                    await accessProvider.LogUserInfo(logUserInfoPayload);
                }
                catch (Exception e)
                {
                    ConnectionInfo.Instance.Log("Error when logging connection info. " + e.GetUserFriendlyErrorMessage());
                }
            });
            // Execute returns right after starting this; nothing waits for the diagnostics to be
            // sent.
            loggingTask.Start();
        }

        /// <summary>
        /// The dictionary is sent as JSON over a pipe named by the WCAClientTypeGUID setting. The
        /// task ends when one client has read it or after PipeServer's timeout, and errors are only
        /// logged.
        /// </summary>
        internal virtual Task SendRdpInfo(Dictionary<string, string> refreshCommands)
        {
            // location where we can call the refresh client app 
            return PipeServer.RunServerAsync(Settings.Default.WCAClientTypeGUID, JsonConvert.SerializeObject(refreshCommands));
        }

        /// <summary>
        /// The file is fetched online first and the cache is refreshed from it. Only
        /// CommunicationException and TimeoutException fall back to the cache, and only if the
        /// cached token has not expired; otherwise the original exception is rethrown. Other
        /// exceptions pass through unchanged.
        /// </summary>
        internal async Task<string> GetRDPFile(string cachePath)
        {
            string rdpFileContents;
            try
            {
                // Null is passed for the third argument of the provider call.
                rdpFileContents = await this.accessProvider.GetRdpFile(application.ApplicationType, application.ApplicationId, null, application.Reconnection, application.TerminalServer);

                try
                {
                    // Store the temp file only after successfully encrypted into file
                    // Otherwise the old cache file will continue to be replaced by the unencrypted copy when present
                    fileEncrypt.EncryptAndStoreData(cachePath, Encoding.Unicode.GetBytes(rdpFileContents));
                }
                catch (CryptographicException cee)
                {
                    ConnectionInfo.Instance.Log($"Failed to encrypt RDP File for {application.ApplicationId}, bypassing cache storage. {cee}");
                }
            }
            catch (Exception exc) when (exc is CommunicationException || exc is TimeoutException)
            {
                // If GetRdpFile fails, use cached RDPFile in the AppData folder if it exists and if access token has not expired
                if (File.Exists(cachePath))
                {
                    ConnectionInfo.Instance.Log("Failed to GetRdpFile for " + application.ApplicationId + ", use cached Rdp file.");
                    // Decrypting can throw, and nothing here catches that, so it ends the
                    // fallback.
                    rdpFileContents = fileEncrypt.DecryptAndRetrieveData(cachePath);

                    //Check if AT has expired. 
                    var rdpFile = new RDPFile(rdpFileContents);
                    JwtSecurityToken jwtSecurityToken = new JwtSecurityTokenHandler().ReadJwtToken(rdpFile.AccessToken);
                    // ValidTo is in UTC. A token with no exp claim reports DateTime.MinValue, so
                    // it counts as expired.
                    if (jwtSecurityToken.ValidTo < DateTime.UtcNow)
                    {
                        ConnectionInfo.Instance.Log("Error: Cached RDP File has expired");
                        // A bare throw rethrows the original communication or timeout error, not a
                        // new one about expiry.
                        throw;
                    }
                }
                else
                {
                    // rethrow if there is no RDPFile cached
                    throw;
                }
            }

            return rdpFileContents;
        }

        /// <summary>
        /// The thumbprint comes through FileCache, using a delegate that blocks on the access
        /// provider. Any exception falls back to PublisherCertificateThumbprint, which may be
        /// empty. Whichever value results, empty included, is passed to SetBypassThumbprint before
        /// it is returned.
        /// </summary>
        internal string GetThumbprint(string cachePath)
        {
            string thumbPrint;
            try
            {
                thumbPrint = FileCache.UseCache(Settings.Default.StartMenuGroup,
                    "RDP",
                    cachePath,
                    () => accessProvider.GetThumbprint().GetAwaiter().GetResult(),
                    FileCache.WriteStringToStream, FileCache.ReadStringFromStream);
            }
            catch
            {
                // If the GetThumbprint call fails, use the thumbprint configured in the
                // WCLT app configuration file
                thumbPrint = Settings.Default.PublisherCertificateThumbprint;
            }

            RegistryUtils.SetBypassThumbprint(thumbPrint);
            return thumbPrint;
        }

        internal virtual void RunRdpClientShell(string rdpFileContents, string password)
        {
            // The thumbprint is fetched and registered before the workspace starts, because both
            // workspace calls need it.
            var thumbPrint = GetThumbprint(this.ThumbprintPath);

            RDPFile rdpFile = new RDPFile(rdpFileContents);
            try
            {
                var workspace = RdpClientShell.MsRdpWorkspace2;
                // RdpClientShell is dynamic, so members are bound at run time. If MsRdpWorkspace2
                // or StartWorkspaceEx is missing, a RuntimeBinderException selects the older call,
                // which has no title parameter. Other errors go up to Execute, which falls back to
                // mstsc.
                workspace.StartWorkspaceEx(rdpFile.WorkspaceId, Settings.Default.Title, rdpFile.FullAddress, rdpFile.Username, password, thumbPrint, 20, 4);
            }
            catch (RuntimeBinderException)
            {
                ConnectionInfo.Instance.Log("No MsRdpWorkspace2, using MsRdpWorkspace");
                var workspace = RdpClientShell.MsRdpWorkspace;
                workspace.StartWorkspace(rdpFile.WorkspaceId, rdpFile.Username, password, thumbPrint, 20, 4);
            }

            // The file contents and mode are set after the workspace has started and before
            // Launch.
            RdpClientShell.RdpFileContents = rdpFileContents;
            RdpClientShell.PublicMode = false;
            RdpClientShell.Launch();
        }

        /// <summary>
        /// mstsc.exe must exist in the system directory, or the method logs and throws. cmdkey is
        /// optional; without it, mstsc starts with no stored credentials.
        /// </summary>
        internal virtual void RunMstsc(RDPFile rdpFile, string password)
        {
            // Ensure the mstsc.exe exists before attempting to run it
            if (!File.Exists(Path.Combine(Environment.SystemDirectory, "mstsc.exe")))
            {
                const string errorMessage = "The Remote Desktop Client (mstsc.exe) is not installed on this machine.\r\n" +
                                            "To resolve this issue, please uninstall and reinstall the Remote Desktop Client.\r\n" +
                                            "For detailed instructions, refer to the following guide:\r\n" +
                                            "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/clients/uninstall-remote-desktop-connection?tabs=gui";

                ConnectionInfo.Instance.Log(errorMessage);
                throw new FileNotFoundException(errorMessage);
            }

            if (File.Exists(Path.Combine(Environment.SystemDirectory, "cmdkey.exe")))
            {
                if (!string.IsNullOrEmpty(rdpFile.GatewayHostname))
                {
                    // The gateway gets its own credential entry only when the file names one. The
                    // session host always gets a "TERMSRV/" entry for its full address.
                    RunCmdKey(rdpFile.GatewayHostname, rdpFile.Username, password);
                }

                RunCmdKey("TERMSRV/" + rdpFile.FullAddress, rdpFile.Username, password);
            }

            try
            {
                // The raw file is written to a temp .rdp path under ApplicationData. The
                // one-second sleep gives mstsc time to open the file before the finally block
                // deletes it.
                File.WriteAllText(this.RdpFilePath, rdpFile.RawText);
                SystemFunctions.Instance.StartProcess(new ProcessStartInfo
                {
                    FileName = "mstsc",
                    Arguments = "\"" + this.RdpFilePath + "\"",
                });

                Thread.Sleep(1000);
            }
            finally
            {
                // Only IOException on delete is caught and logged. Other delete errors, such as
                // UnauthorizedAccessException, propagate.
                if (File.Exists(this.RdpFilePath))
                {
                    try
                    {
                        File.Delete(this.RdpFilePath);
                    }
                    catch (IOException e)
                    {
                        ConnectionInfo.Instance.Log("Deleting temp rdp file failed, " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// For ApplicationId "app1", the three paths end in "app1.rdp", "app1_rdp_file.dat" and
        /// "app1_token_thumbprint.txt". All are built by FileCache under the StartMenuGroup setting
        /// and "RDP".
        /// </summary>
        internal string RdpFilePath => FileCache.GetLocalFilePath(Settings.Default.StartMenuGroup, "RDP", application.ApplicationId + ".rdp");

        internal string RdpCachePath => FileCache.GetLocalFilePath(Settings.Default.StartMenuGroup, "RDP", application.ApplicationId + "_rdp_file.dat");

        internal string ThumbprintPath => FileCache.GetLocalFilePath(Settings.Default.StartMenuGroup, "RDP", application.ApplicationId + "_token_thumbprint.txt");

        private static void RunCmdKey(string path, string username, string password)
        {
            SystemFunctions systemFunctions = SystemFunctions.Instance;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmdkey";
            // Quotes are removed from all three values so none can close its quoted argument
            // early, and spaces are removed only from the target. "TERMSRV/my host" becomes
            // "/add:TERMSRV/myhost /user:"u" /pass:"p"".
            startInfo.Arguments = "/add:" + RemoveQuotes(path)?.Replace(" ", string.Empty) + " /user:\"" + RemoveQuotes(username) + "\" /pass:\"" + RemoveQuotes(password) + "\"";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Waiting for cmdkey to exit means the credentials are stored before mstsc is started.
            systemFunctions.StartProcess(startInfo).WaitForExit();
        }

        private static string RemoveQuotes(string value)
        {
            return value?.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command. This parameter can be null if the command does not require data.</param>
        /// <returns>true if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object parameter)
        {
            // There is no precondition; the command always reports that it can run.
            return true;
        }

        /// <summary>
        /// Occurs when changes occur that affect whether the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
#pragma warning disable S1186
            // Handlers are ignored and the event is never raised, which matches CanExecute never
            // changing.
            add { }
            remove { }
#pragma warning restore S1186
        }

        private static FileCache FileCache
        {
            get
            {
                // A new FileCache rooted at ApplicationData is created on every access.
                return new FileCache(Environment.SpecialFolder.ApplicationData);
            }
        }


        /// <summary>
        /// With true, the factory runs once even if threads race. Its result, null included, is
        /// kept for the life of the process. A thrown exception is kept as well, so every later
        /// access rethrows it into Execute's fallback.
        /// </summary>
        private static readonly Lazy<dynamic> lazyRdpClientShell = new Lazy<dynamic>(CreateRdpClientShell, true);

        private static dynamic CreateRdpClientShell()
        {
            // This overload returns null instead of throwing when the ProgID is not registered.
            Type msRdpClientType = Type.GetTypeFromProgID("MsRdpWebAccess.MsRdpClientShell");

            if (msRdpClientType == null)
            {
                return null;
            }

            return Activator.CreateInstance(msRdpClientType);
        }


        private static dynamic RdpClientShell => lazyRdpClientShell?.Value;
    }
}
