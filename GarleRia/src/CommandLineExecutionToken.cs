/*
 * Runs one of a fixed set of commands named in the process arguments without showing the UI. After
 * the command name matches, it sets the ExecutingCommandLine variable, which windows such as
 * FindWindow check. It then takes a bearer token from a position that depends on the command and
 * installs a matching login provider unless a test shim supplies one. The command method writes
 * results to stdout and errors to stderr. Every accepted command ends in the finally block, which
 * prints a completion line and calls SystemFunctions.Instance.Exit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalreVan.Common;
using TalreVan.TortaZa;
using JALMERIX.OpenIDConnect.Login;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Handles command-line execution without bringing up the UI. Returns true if a command was executed.
    /// </summary>
    public static class CommandLineExecutionToken
    {
        /// <summary>
        /// Compared against the lowercased args[1], so entries must stay lowercase. An unlisted
        /// command makes TryExecuteAsync return false before any side effect.
        /// </summary>
        private static readonly string[] SupportedCommands = new[]
        {
            "getinfo",
            "getclientupgraderequired",
            "login",
            "getrdpfile",
            "logupgradefailure"
        };

        /// <summary>
        /// Login provider built from a token passed on the command line. Every login succeeds
        /// immediately with that token, it always reports the token as valid, and cancel, save and
        /// delete do nothing.
        /// </summary>
        public class SuppliedAccessTokenLoginProvider : IOidcLoginProvider
        {
            private readonly string token;
            public SuppliedAccessTokenLoginProvider(string token) { this.token = token; }
            public OIDCLoginResponseMessage PerformLogin(OIDCLoginRequestMessage.LoginPrompt loginPrompt)
            {
                // The expiry is set one hour after the current UTC time on each call.
                return OIDCLoginResponseMessage.CreateSuccessResponse("id", token, DateTimeOffset.UtcNow.AddHours(1));
            }
            public void CancelLogin() { }
            public string GetAccessToken() { return token; }
            public bool IsAccessTokenValid() { return true; }

            public void SaveCachedAccessToken()
            {
            }

            public void DeleteAccessToken()
            {
            }

            public void DeleteRefreshToken()
            {
            }
        }

        public static async Task<bool> TryExecuteAsync()
        {
            var args = SystemFunctions.Instance.GetCommandLineArgs();
            // The command is read from index 1, so with fewer than two entries nothing runs and
            // the caller carries on as usual.
            if (args.Length < 2)
                return false;

            var command = args[1].ToLowerInvariant();
            if (!SupportedCommands.Contains(command))
                return false;

            // Every command emits clean stdout from here onward.
            Environment.SetEnvironmentVariable("ExecutingCommandLine", "true", EnvironmentVariableTarget.Process);

            // Extract token for commands that support it.
            string bearerToken = null;
            // The token index follows each usage string. For getinfo and login it is 2, for
            // getclientupgraderequired it is 3 (after the version), for getrdpfile 4 (after type
            // and id), and for logupgradefailure 11 (after nine fields). If the list is too short,
            // the token stays null.
            switch (command)
            {
                case "getinfo":
                    if (args.Length >= 3) bearerToken = args[2];
                    break;
                case "getclientupgraderequired":
                    if (args.Length >= 4) bearerToken = args[3];
                    break;
                case "logupgradefailure":
                    if (args.Length >= 12) bearerToken = args[11];
                    break;
                case "getrdpfile":
                    if (args.Length >= 5) bearerToken = args[4];
                    break;
                case "login":
                    if (args.Length >= 3) bearerToken = args[2];
                    break;
            }

            // Strip any "Bearer " prefix and surrounding whitespace.
            if (!string.IsNullOrWhiteSpace(bearerToken) && bearerToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                bearerToken = bearerToken.Substring(7).Trim();

            // The test shim's login provider takes precedence over a supplied token. With neither,
            // LoginProvider keeps the value the view model gave it. AccessProvider is replaced
            // only by the shim.
            var mainVm = new MainWindowViewModel();
            if (CommandLineExecutionTokenTestShim.LoginProvider != null)
            {
                mainVm.LoginProvider = CommandLineExecutionTokenTestShim.LoginProvider;
            }
            else if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                mainVm.LoginProvider = new SuppliedAccessTokenLoginProvider(bearerToken);
            }
            if (CommandLineExecutionTokenTestShim.Provider != null)
                mainVm.AccessProvider = CommandLineExecutionTokenTestShim.Provider;

            // An exception from any command goes to stderr. The finally block still prints the
            // completion line and calls Exit, so the return below runs only if Exit returns.
            try
            {
                switch (command)
                {
                    case "getinfo":
                        await ExecuteGetInfo(mainVm);
                        break;
                    case "getclientupgraderequired":
                        await ExecuteGetClientUpgradeRequired(mainVm, args);
                        break;
                    case "logupgradefailure":
                        await ExecuteLogUpgradeFailure(mainVm, args);
                        break;
                    case "getrdpfile":
                        await ExecuteGetRdpFile(mainVm, args);
                        break;
                    case "login":
                        await ExecuteLogin(mainVm);
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown command '{command}'.");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetUserFriendlyErrorMessage());
            }
            finally
            {
                Console.WriteLine("Command execution completed. Exiting...");
                SystemFunctions.Instance.Exit();
            }

            return true;
        }

        private static async Task ExecuteGetInfo(MainWindowViewModel mainVm)
        {
            try
            {
                // Failures are written to stdout with a "LOGIN ERROR" prefix rather than to
                // stderr, so a caller reading stdout sees either LOGIN SUCCESS or LOGIN ERROR.
                // Each application is printed as one tab-separated line.
                var tokenInfo = await mainVm.AccessProvider.GetInfo();

                Console.WriteLine("LOGIN SUCCESS " + tokenInfo?.AuthenticatedUserFullName);

                if (tokenInfo?.Applications != null)
                {
                    foreach (var app in tokenInfo.Applications)
                    {
                        Console.WriteLine($"APP {app.ApplicationName}\t{app.ApplicationType}\t{app.ApplicationId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("LOGIN ERROR " + ex.GetUserFriendlyErrorMessage());
            }
        }

        private static async Task ExecuteGetClientUpgradeRequired(MainWindowViewModel mainVm, string[] args)
        {
            // Only the version at index 2 is required here; the token at index 3 was already
            // taken, if present. A null response prints an empty line.
            if (args.Length < 3)
            {
                WriteUsageError("getClientUpgradeRequired <version>");
                return;
            }

            var requestedVersion = args[2];

            var response = await mainVm.AccessProvider.GetClientUpgradeRequired(requestedVersion);
            Console.WriteLine(response ?? string.Empty);
        }

        private static async Task ExecuteLogUpgradeFailure(MainWindowViewModel mainVm, string[] args)
        {
            // Twelve entries are required: the nine fields at indexes 2 to 10 plus the token at
            // 11, which was consumed earlier. Exceptions from the call are not caught here and
            // reach TryExecuteAsync's handler.
            if (args.Length < 12)
            {
                WriteUsageError("logupgradefailure <wcaVersion> <osVersion> <errorMessage> <stackTrace> <upgradeTargetVersion> <appManagerVersion> <rdsPerMachineVersion> <rdsPerUserVersion> <userName> <accessToken>");
                return;
            }

            var wcaVersion = args[2];
            var osVersion = args[3];
            var errorMessage = args[4];
            var stackTrace = args[5];
            var upgradeTargetVersion = args[6];
            var appManagerVersion = args[7];
            var rdsPerMachineVersion = args[8];
            var rdsPerUserVersion = args[9];
            var userName = args[10];

            await mainVm.AccessProvider.LogUpgradeFailure(
                wcaVersion,
                osVersion,
                errorMessage,
                stackTrace,
                upgradeTargetVersion,
                appManagerVersion,
                rdsPerMachineVersion,
                rdsPerUserVersion,
                userName);

            Console.WriteLine("LogUpgradeFailure success");
        }

        private static async Task ExecuteGetRdpFile(MainWindowViewModel mainVm, string[] args)
        {
            // Five entries are required because the token sits at index 4. The country code at
            // index 5 is optional and stays null when absent.
            if (args.Length < 5)
            {
                WriteUsageError("getrdpfile <applicationType> <applicationId> <accessToken> [countryCode]");
                return;
            }

            var applicationType = args[2];
            var applicationId = args[3];
            string countryCode = null;
            if (args.Length >= 6)
            {
                countryCode = args[5];
            }

            try
            {
                var rdpFileContent = await mainVm.AccessProvider.GetRdpFile(
                    applicationType,
                    applicationId,
                    countryCode,
                    reconnect: false,
                    terminalServer: "");
                Console.WriteLine(rdpFileContent ?? string.Empty);
            }
            catch (Exception ex)
            {
                var errorMessage = ex.GetUserFriendlyErrorMessage();
                Console.Error.WriteLine($"Failed to get RDP file: {errorMessage}");
            }
        }

        private static async Task ExecuteLogin(MainWindowViewModel mainVm)
        {
            mainVm.Initialize();

            // Allow some time for the login to succeed and the applications to be fetched
            // or a failure reason to be surfaced.
            var timeout = DateTime.UtcNow + TimeSpan.FromMinutes(2);
            // Polls every 50 ms until the view model sets AccessInfo or FailedReason, or two
            // minutes pass. If it times out with neither set, "Login failed." goes to stderr.
            while (DateTime.UtcNow < timeout && mainVm.AccessInfo == null && string.IsNullOrEmpty(mainVm.FailedReason))
            {
                await Task.Delay(50);
            }

            if (mainVm.AccessInfo != null)
            {
                PrintApplications(mainVm.AccessInfo);
            }
            else
            {
                var failure = string.IsNullOrEmpty(mainVm.FailedReason) ? "Login failed." : mainVm.FailedReason;
                Console.Error.WriteLine(failure);
            }
        }

        /// <summary>
        /// Uses the same output format as ExecuteGetInfo, so both commands can be parsed the same
        /// way.
        /// </summary>
        private static void PrintApplications(TorlaToAccessInfo info)
        {
            Console.WriteLine("LOGIN SUCCESS " + info.AuthenticatedUserFullName);

            if (info?.Applications != null)
            {
                foreach (var app in info.Applications)
                {
                    Console.WriteLine($"APP {app.ApplicationName}\t{app.ApplicationType}\t{app.ApplicationId}");
                }
            }
        }

        /// <summary>
        /// After a usage error the command still ends through the normal completion message and
        /// Exit in TryExecuteAsync.
        /// </summary>
        private static void WriteUsageError(string usage)
        {
            Console.Error.WriteLine("Invalid arguments. Usage: " + usage);
        }
    }
}
