/*
 * Brings the per-user Remote Desktop Services package up to the version shipped beside the
 * executing assembly, and removes any per-machine copy, unless a per-machine install policy is in
 * force. HandleInstallationOrUpgrade drives the whole path. It resolves installed product codes
 * from the two upgrade codes through Windows Installer, reads the installed version from the
 * Uninstall registry key and compares it with the packaged msi version. It then runs msiexec and
 * polls until the new product registers. Installing and uninstalling happen only while a
 * machine-global named mutex is held, and the mutex is released before the application restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
    public class RemoteDesktopServicesInstallerHelper
    {
        /// <summary>
        /// Lazy singleton: the factory runs on the first read of Instance, and Lazy's default
        /// thread-safe mode gives concurrent first callers the same object.
        /// </summary>
        private static readonly Lazy<RemoteDesktopServicesInstallerHelper> instance = new (() => new RemoteDesktopServicesInstallerHelper());
        public static RemoteDesktopServicesInstallerHelper Instance { get { return instance.Value; } }
        public static bool IsEnabled { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue, so WasSyncedRecently stays false until a sync time is
        /// assigned.
        /// </summary>
        public static DateTime LastFlagSyncTimeUtc;
        /// <summary>
        /// True when the last sync is less than 30 minutes old: synced at 10:00 UTC, it reads true
        /// at 10:29 and false at 10:30.
        /// </summary>
        public static bool WasSyncedRecently => DateTime.UtcNow - LastFlagSyncTimeUtc < TimeSpan.FromMinutes(30);

        private const string StartMenuGroup = "TorlaTo";
        /// <summary>
        /// Upgrade code of the per-machine package; GetProductCodeFromUpgradeCode turns it into the
        /// installed product code, if any.
        /// </summary>
        private readonly string perMachineRdsUpgradeCode = "{4BC71782-9A5C-4C21-9CEA-C7FD08B16570}";
        /// <summary>
        /// Upgrade code of the per-user package; both the version check and the post-install
        /// registration wait go through it.
        /// </summary>
        private readonly string perUserRdsUpgradeCode = "{E5A5C670-7D23-4A4A-BAA1-2B5EC6AF0701}";
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so processes in
        /// different user sessions contend for the same object.
        /// </summary>
        private const string InstallationMutexName = @"Global\TorlaToRemoteDesktopServicesInstallationMutex";

        /// <summary>
        /// Returns 0 and fills the buffer with the product code at the given index, or
        /// ERROR_NO_MORE_ITEMS once the index passes the last related product.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, System.Text.StringBuilder lpProductBuf);

        /// <summary>
        /// Protected, so only derived types can create further instances; other callers go through
        /// Instance.
        /// </summary>
        protected RemoteDesktopServicesInstallerHelper()
        {
        }

        public void HandleInstallationOrUpgrade()
        {
            // The policy check comes first, so when per-machine installs are enforced nothing is
            // inspected, installed or removed.
            if (IsPerMachineInstallEnabled())
            {
                ConnectionInfo.Instance.Log("Per-machine RDS installation is enforced via registry. Skipping per-user installation.");
                return;
            }

            // The packaged installer must sit in the executing assembly's directory; if it is
            // absent, the method logs and changes nothing.
            string msiPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalmeRo.RemoteDesktopServices.msi");
            if (!File.Exists(msiPath))
            {
                ConnectionInfo.Instance.Log($"Error: per-user TalmeRo Remote Desktop Services installer not found at expected path: {msiPath}");
                return;
            }

            // These lookups run outside the try, so an enumeration exception propagates to the
            // caller instead of reaching the error dialog.
            string perMachineProductCode = GetProductCodeFromUpgradeCode(perMachineRdsUpgradeCode);
            string perUserProductCode = GetProductCodeFromUpgradeCode(perUserRdsUpgradeCode);

            // A non-empty product code is the only sign of a per-machine install; its registry
            // version is not read here.
            bool hasPerMachineInstallation = !string.IsNullOrEmpty(perMachineProductCode);
            Version installedPerUserVersion = GetInstalledRdsVersion(perUserProductCode);
            Installers.MsiInformation msiInformation = new(msiPath);
            // True only when both versions are known and the installed one is not older. Installed
            // 2.1.0 against packaged 2.0.5 or 2.1.0 gives true, installed 2.0.0 against 2.1.0
            // gives false, and an unknown packaged version always gives false.
            bool alreadyInstalled = installedPerUserVersion != null && msiInformation.Version != null && installedPerUserVersion >= msiInformation.Version;

            // Fast path that takes no mutex: a current per-user install with no per-machine copy
            // leaves nothing to do.
            if (alreadyInstalled && !hasPerMachineInstallation)
            {
                return;
            }

            // Only logged; with no packaged version alreadyInstalled is false, so the installer
            // still runs below.
            if (msiInformation.Version == null)
            {
                ConnectionInfo.Instance.Log("Remote Desktop Services installation/upgrade error: could not determine packaged version from per-user msi.");
            }

            // Declared outside the try so the catch, the finally and the restart step can tell how
            // far the sequence got.
            bool acquiredInstallationMutex = false;
            bool perUserInstallationSucceeded = false;
            bool restartAfterPerUserInstallation = false;
            Mutex installationMutex = null;

            try
            {
                // Waits up to 60 seconds for another process; on failure the return still passes
                // through finally, which disposes any mutex that was opened.
                if (!TryAcquireInstallationMutex(TimeSpan.FromSeconds(60), out installationMutex, out acquiredInstallationMutex, out string mutexFailure))
                {
                    ConnectionInfo.Instance.Log($"Remote Desktop Services installation/upgrade skipped because the installation mutex could not be acquired: {mutexFailure}");
                    return;
                }

                // Skipped when the per-user copy is current; only the per-machine removal below
                // can then run, and no restart follows.
                if (!alreadyInstalled)
                {
                    if (installedPerUserVersion == null)
                    {
                        ConnectionInfo.Instance.Log("Per-user Remote Desktop Services not installed. Installing the latest stable version.");
                    }
                    else if (msiInformation.Version != null && msiInformation.Version > installedPerUserVersion)
                    {
                        ConnectionInfo.Instance.Log($"Remote Desktop Services upgrade available. Installed version: {installedPerUserVersion}, Packaged version: {msiInformation.Version}. Performing upgrade.");
                    }

                    // Throws on a non-zero msiexec exit or a registration timeout. The restart
                    // flag then stays unset, and the catch sees perUserInstallationSucceeded still
                    // false.
                    TryInstallLatestPerUserRds(msiPath);
                    restartAfterPerUserInstallation = true;
                    ConnectionInfo.Instance.Log($"Per-user Remote Desktop Services installation/upgrade completed successfully. Installed version: {installedPerUserVersion}");
                }

                // Set before the per-machine removal, so an exception from that stage is logged
                // without showing the per-user install error dialog.
                perUserInstallationSucceeded = true;

                if (hasPerMachineInstallation)
                {
                    ConnectionInfo.Instance.Log("Per-machine Remote Desktop Services installation detected. Proceeding to uninstall.");

                    const string message = "A per-machine installation of TalmeRo Remote Desktop Services was found on this device.\r\nTorlaTo will uninstall the per-machine version and replace it with the latest per-user version, as per-user installation is now the recommended configuration for improved security and update management.\r\nImportant:\r\nIf other users on this machine are running an older version of TorlaTo, they must restart the application immediately to receive this update.";
                    SystemFunctions.Instance.ShowMessageBox(message, "Per-machine TalmeRo Remote Desktop Services Installation Detected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Failures here are logged inside UninstallPerMachineRds and never reach the
                    // catch below.
                    UninstallPerMachineRds(perMachineProductCode);
                }
            }
            catch (Exception ex)
            {
                // Only failures before the per-user install finished show the dialog; the full
                // exception is logged in every case.
                if (!perUserInstallationSucceeded)
                {
                    ShowInstallErrorDialog(ex);
                }
                ConnectionInfo.Instance.Log($"Remote Desktop Services installation/upgrade error: {ex}");
            }
            finally
            {
                // Only the owning thread may call ReleaseMutex, hence the ownership flag, which is
                // also true after taking over an abandoned mutex.
                if (acquiredInstallationMutex)
                {
                    installationMutex.ReleaseMutex();
                }

                // Null-conditional because acquisition may have failed before or while the mutex
                // was being created.
                installationMutex?.Dispose();
            }

            // Runs after finally, so the mutex is already released. The flag is set only when the
            // per-user installer returned without throwing, even if the per-machine removal failed
            // afterwards.
            if (restartAfterPerUserInstallation)
            {
                ConnectionInfo.Instance.Log("Restarting application after Remote Desktop Services installation/upgrade.");
                SystemFunctions.Instance.RestartApplication();
            }
        }

        /// <summary>
        /// Returns true with hasHandle true when this thread owns the mutex; on false, failure
        /// holds a message and nothing must be released. Exceptions outside the filtered list
        /// propagate to the caller.
        /// </summary>
        protected virtual bool TryAcquireInstallationMutex(TimeSpan timeout, out Mutex mutex, out bool hasHandle, out string failure)
        {
            mutex = null;
            hasHandle = false;
            failure = null;

            try
            {
                mutex = CreateInstallationMutex();
                // WaitOne blocks for at most the timeout and returns false, rather than throwing,
                // when another holder keeps the mutex for that whole period.
                hasHandle = mutex.WaitOne(timeout);
                if (!hasHandle)
                {
                    failure = "timed out waiting for another Remote Desktop Services installation or upgrade to finish.";
                    return false;
                }

                return true;
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing the mutex. It is now
                // acquired by this thread and must still be released in the finally block.
                hasHandle = true;
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                       ex is IOException ||
                                       ex is WaitHandleCannotBeOpenedException ||
                                       ex is DirectoryNotFoundException ||
                                       ex is PathTooLongException ||
                                       ex is ArgumentException)
            {
                // These errors come from opening or creating the named mutex, e.g. access denied
                // by an existing mutex's security; the partly created object is disposed so the
                // caller gets no mutex.
                failure = ex.GetUserFriendlyErrorMessage();
                mutex?.Dispose();
                mutex = null;
                hasHandle = false;
                return false;
            }
        }

        protected virtual Mutex CreateInstallationMutex()
        {
            // Not initially owned, so ownership comes only from WaitOne. The security descriptor
            // applies when this call creates the mutex; an existing mutex is opened with the
            // security it already has.
            return MutexAcl.Create(false, InstallationMutexName, out _, CreateInstallationMutexSecurity());
        }

        internal static MutexSecurity CreateInstallationMutexSecurity()
        {
            // This mutex is machine-global. Authenticated users may wait on and
            // release it, while local admins and LocalSystem keep full control.
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid: null),
                MutexRights.Synchronize | MutexRights.Modify,
                AccessControlType.Allow));
            mutexSecurity.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null),
                MutexRights.FullControl,
                AccessControlType.Allow));
            mutexSecurity.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null),
                MutexRights.FullControl,
                AccessControlType.Allow));
            return mutexSecurity;
        }

        /// <summary>
        /// Quiet msiexec install of the packaged per-user msi; the path is quoted so directories
        /// with spaces survive argument parsing.
        /// </summary>
        private void TryInstallLatestPerUserRds(string msiPath)
        {
            string arguments = "/i \"" + msiPath + "\" /quiet";
            var startInfo = new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = arguments,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using Process process = SystemFunctions.Instance?.StartProcess(startInfo) ?? Process.Start(startInfo);
            // Waits with no time limit, so this thread stays blocked until msiexec exits while the
            // installation mutex is held.
            process?.WaitForExit();
            // A missing process or any non-zero exit code is thrown as a failure for the caller's
            // catch.
            if (process == null || process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Per-user Remote Desktop Services installation/upgrade failed with exit code {process?.ExitCode}");
            }

            // A zero exit code alone is not enough; success also requires the per-user upgrade
            // code to resolve to a product code.
            WaitForProductRegistration(perUserRdsUpgradeCode);
        }

        /// <summary>
        /// Polls every 500 ms for up to 30 seconds, about 60 attempts. It returns on the first
        /// non-empty product code and throws once the time is spent.
        /// </summary>
        private void WaitForProductRegistration(string upgradeCode)
        {
            TimeSpan maxWaitTime = TimeSpan.FromSeconds(30);
            TimeSpan pollInterval = TimeSpan.FromMilliseconds(500);
            DateTime startTime = DateTime.UtcNow;

            while (DateTime.UtcNow - startTime < maxWaitTime)
            {
                string productCode = GetProductCodeFromUpgradeCode(upgradeCode);
                if (!string.IsNullOrEmpty(productCode))
                {
                    ConnectionInfo.Instance.Log($"Remote Desktop Services product registered successfully (product code: {productCode}).");
                    return;
                }
                Thread.Sleep(pollInterval);
            }

            throw new InvalidOperationException($"Per-user Remote Desktop Services product was not registered within {maxWaitTime.TotalSeconds} seconds after installation.");
        }

        private string GetProductCodeFromUpgradeCode(string upgradeCode)
        {
            List<string> productCodes = new List<string>();
            // A braced GUID product code is 38 characters, so 39 leaves room for the terminating
            // null.
            StringBuilder productCode = new StringBuilder(39);
            uint productIndex = 0;
            DateTime startTime = DateTime.UtcNow;
            TimeSpan enumerationTimeout = TimeSpan.FromSeconds(30);
            TimeSpan elapsedTime = TimeSpan.Zero;

            // Each success advances the index, so products at index 0, 1, 2 are collected until
            // the no-more-items result. The 30-second limit bounds the loop if that result never
            // arrives.
            while (elapsedTime < enumerationTimeout)
            {
                productCode.Clear();
                uint result = MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode);
                if (result == 0)
                {
                    productCodes.Add(productCode.ToString());
                    productIndex++;
                }
                else if (result == 0x103) // ERROR_NO_MORE_ITEMS
                {
                    break;
                }
                else
                {
                    // Any other status, such as an invalid upgrade code, becomes an exception for
                    // the caller.
                    throw new InvalidOperationException($"MsiEnumRelatedProducts failed with error code {result}");
                }

                elapsedTime = DateTime.UtcNow - startTime;
            }

            // Only the first related product is returned; with none found the result is null,
            // which callers read as not installed.
            return productCodes.FirstOrDefault();
        }

        /// <summary>
        /// Passes the per-machine product code to the uninstaller executable beside the assembly
        /// and waits up to 60 seconds. Every problem, including a missing executable, is logged and
        /// swallowed, so it never affects the per-user result.
        /// </summary>
        private void UninstallPerMachineRds(string productCode)
        {
            try
            {
                string uninstallerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SelteTor.exe");
                if (!File.Exists(uninstallerPath))
                {
                    ConnectionInfo.Instance.Log($"Uninstaller executable not found at '{uninstallerPath}'.");
                    return;
                }

                using Process uninstallProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = uninstallerPath,
                    Arguments = "\"" + productCode + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                // The result of the timed wait is discarded; the exit-code check below decides
                // success.
                _ = uninstallProcess?.WaitForExit(TimeSpan.FromSeconds(60));
                if (uninstallProcess == null || uninstallProcess.ExitCode != 0)
                {
                    // Standard error was redirected at start, so its text can be read here for the
                    // log.
                    string errorOutput = uninstallProcess?.StandardError.ReadToEnd();
                    ConnectionInfo.Instance.Log($"Failed to uninstall per-machine TalmeRo Remote Desktop Services. Exit code: {uninstallProcess?.ExitCode}. Error: {errorOutput}");
                }
            }
            catch (Exception ex)
            {
                ConnectionInfo.Instance.Log($"An exception occurred while trying to uninstall per-machine TalmeRo Remote Desktop Services: {ex}");
            }
        }

        /// <summary>
        /// Raw DisplayVersion text of the per-machine product from HKLM, or null when no product or
        /// no string value is found.
        /// </summary>
        public string GetPerMachineInstalledVersion()
        {
            string productCode = GetProductCodeFromUpgradeCode(perMachineRdsUpgradeCode);
            return GetInstalledRdsVersion(productCode, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// Same lookup for the per-user product, under HKCU.
        /// </summary>
        public string GetPerUserInstalledVersion()
        {
            string productCode = GetProductCodeFromUpgradeCode(perUserRdsUpgradeCode);
            return GetInstalledRdsVersion(productCode, RegistryHive.CurrentUser);
        }

        /// <summary>
        /// Per-user variant used by the upgrade check; a missing version and an unparsable one both
        /// become null.
        /// </summary>
        private Version GetInstalledRdsVersion(string productCode)
        {
            return ParseVersion(GetInstalledRdsVersion(productCode, RegistryHive.CurrentUser));
        }

        private string GetInstalledRdsVersion(string productCode, RegistryHive hive)
        {
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return null;
            }

            // The 64-bit view is searched before the 32-bit one, and the first matching product
            // key wins.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using RegistryKey uninstallKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // A view without an Uninstall key is skipped rather than treated as an error.
                if (uninstallKey == null)
                {
                    continue;
                }

                foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                {
                    // Exact, case-sensitive comparison: the product code must match the subkey
                    // name character for character, braces included.
                    if (subKeyName == productCode)
                    {
                        using RegistryKey productKey = uninstallKey.OpenSubKey(subKeyName);
                        // Null when the value is missing or is not a string, e.g. stored as a
                        // number.
                        return productKey?.GetValue("DisplayVersion") as string;
                    }
                }
            }

            return null;
        }

        private static Version ParseVersion(string versionString)
        {
            // "2.4.1" parses to 2.4.1; null, empty text or "2.4-beta" give null instead of an
            // exception.
            return Version.TryParse(versionString, out Version version) ? version : null;
        }

        private static readonly string DownloadUrl = "https://portal.example/ClientDownloads.aspx";

        /// <summary>
        /// Builds and shows a modal error window on the UI thread; without a WPF Application it
        /// does nothing.
        /// </summary>
        private static void ShowInstallErrorDialog(Exception ex)
        {
            if (Application.Current == null) return;

            // Invoke is synchronous and ShowDialog blocks until the window closes, so the calling
            // thread waits for the user before logging and continuing.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Window dialog = new()
                {
                    Title = "Installation Error",
                    Width = 550,
                    Height = 340,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    Topmost = true
                };

                // Converts the system error icon into a WPF image source; the empty rect takes the
                // whole icon.
                BitmapSource iconSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    System.Drawing.SystemIcons.Error.Handle,
                    Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                Image iconImage = new()
                {
                    Source = iconSource,
                    Width = 32,
                    Height = 32,
                    Margin = new Thickness(0, 2, 14, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                Paragraph errorParagraph = new() { Margin = new Thickness(0) };
                errorParagraph.Inlines.Add(new Run("The Remote Desktop Service (RDS) could not be installed under your user profile."));
                errorParagraph.Inlines.Add(new LineBreak());
                errorParagraph.Inlines.Add(new Run("Your existing per-machine RDS installation will remain active to ensure uninterrupted access."));

                Paragraph nextStepsHeader = new() { Margin = new Thickness(8, 8, 0, 4) };
                nextStepsHeader.Inlines.Add(new Bold(new Run("Next Steps:")));

                List list = new() { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(16, 0, 0, 8) };

                list.ListItems.Add(new ListItem(new Paragraph(new Run("Contact your IT administrator to review permissions for per-user installation."))));

                Paragraph adminOption = new();
                adminOption.Inlines.Add(new Run("If per-user installation cannot be enabled, your IT administrator must "));
                adminOption.Inlines.Add(new Bold(new Run("reinstall TalmeRo Remote Desktop Service using the Per-Machine option.")));
                list.ListItems.Add(new ListItem(adminOption));

                Paragraph supportOption = new();
                supportOption.Inlines.Add(new Run("For further assistance, contact "));
                supportOption.Inlines.Add(new Bold(new Run("LanleTix Global Support.")));
                list.ListItems.Add(new ListItem(supportOption));

                Paragraph downloadParagraph = new() { Margin = new Thickness(0, 4, 0, 0) };
                downloadParagraph.Inlines.Add(new Run("You can download the latest version of the TalmeRo Remote Desktop Services installer via the following link:"));
                downloadParagraph.Inlines.Add(new LineBreak());

                Hyperlink downloadLink = new(new Run(DownloadUrl))
                {
                    NavigateUri = new Uri(DownloadUrl)
                };
                // Opens the link through the shell; a failure to launch is ignored so the dialog
                // stays usable.
                downloadLink.RequestNavigate += (sender, args) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                };
                downloadParagraph.Inlines.Add(downloadLink);

                FlowDocument document = new();
                document.Blocks.Add(errorParagraph);
                document.Blocks.Add(nextStepsHeader);
                document.Blocks.Add(list);
                document.Blocks.Add(downloadParagraph);

                // IsDocumentEnabled lets the hyperlink inside the read-only document respond to
                // clicks.
                RichTextBox textBox = new()
                {
                    Document = document,
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    // Match window background so the RichTextBox is visually indistinguishable
                    Background = dialog.Background,
                    IsDocumentEnabled = true,
                    Padding = new Thickness(0),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    FocusVisualStyle = null
                };

                Grid contentGrid = new() { Margin = new Thickness(16, 12, 16, 0) };
                // The auto column sizes to the 32-pixel icon, and the star column gives the
                // remaining width to the text.
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(iconImage, 0);
                Grid.SetColumn(textBox, 1);
                _ = contentGrid.Children.Add(iconImage);
                _ = contentGrid.Children.Add(textBox);

                // With IsDefault and IsCancel both set, Enter and Esc each activate this button.
                Button okButton = new()
                {
                    Content = "OK",
                    Width = 75,
                    IsDefault = true,
                    IsCancel = true,
                    Margin = new Thickness(0, 8, 16, 8),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                okButton.Click += (sender, args) => dialog.Close();

                StackPanel dialogContent = new();
                _ = dialogContent.Children.Add(contentGrid);
                _ = dialogContent.Children.Add(okButton);
                dialog.Content = dialogContent;

                _ = dialog.ShowDialog();
            });
        }

        /// <summary>
        /// Reads the per-machine policy keyed by the start menu group constant;
        /// HandleInstallationOrUpgrade checks it before doing anything else.
        /// </summary>
        internal static bool IsPerMachineInstallEnabled()
        {
            return InstallScopePolicy.IsPerMachineInstallEnabled(StartMenuGroup);
        }
    }
}
