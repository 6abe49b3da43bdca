/*
 * Exposes the client's typed settings on top of ApplicationSettingsBase. Application-scoped values
 * are read-only and come from the configuration file. User-scoped values can be read and written,
 * and their defaults are parsed from the DefaultSettingValue strings. All callers share one
 * synchronized instance through Default. Password and UpgradeAttempted are computed views that
 * convert to and from the raw stored fields (protected bytes, and a version string plus UTC
 * ticks). Changed user values stay in memory until the base class Save is called.
 */
using System;
using System.Configuration;
using System.Security;
using System.Windows;
using TalreVan.TortaZa;

namespace TalreVan.BelraTorLegacy.Properties
{
    /// <summary>
    /// The client's settings: application-scoped ones come from the configuration file, user-scoped ones
    /// are saved in the user's user.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance for synchronized access and returns that same object, so
        /// the cast back to Settings holds.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The indexer looks values up by property name, so nameof keeps each key in step with its
        /// property if it is renamed.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("--=https://localhost/")]
        public string BaseUrls => (string)this[nameof(BaseUrls)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("TorlaTo")]
        public string StartMenuGroup => (string)this[nameof(StartMenuGroup)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("TalmeRo Cloud Client")]
        public string Title => (string)this[nameof(Title)];

        /// <summary>
        /// RDPApplicationRunCommand.GetThumbprint falls back to this value whenever the cached or
        /// fetched thumbprint cannot be obtained, so by default that fallback is an empty string.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PublisherCertificateThumbprint => (string)this[nameof(PublisherCertificateThumbprint)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableAutoUpgrade => (bool)this[nameof(DisableAutoUpgrade)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsPerMachineInstall => (bool)this[nameof(IsPerMachineInstall)];

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Username
        {
            get => (string)this[nameof(Username)];
            set => this[nameof(Username)] = value;
        }

        /// <summary>The saved password, protected for the current Windows user.</summary>
        [UserScopedSetting]
        public byte[] ProtectedPassword
        {
            get => (byte[])this[nameof(ProtectedPassword)];
            set => this[nameof(ProtectedPassword)] = value;
        }

        public SecureString Password
        {
            // Each read builds a new SecureString from the stored protected bytes, so the caller
            // owns a separate instance and disposing it does not touch the setting.
            get
            {
                if (ProtectedPassword == null)
                {
                    return null;
                }

                var password = new SecureString();
                password.AppendProtectedData(ProtectedPassword);
                return password;
            }
            // Assigning null skips GetProtectedData through the null-conditional operator and
            // clears the stored bytes.
            set => ProtectedPassword = value?.GetProtectedData();
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RanOnce
        {
            get => (bool)this[nameof(RanOnce)];
            set => this[nameof(RanOnce)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AllowMaximisation
        {
            get => (bool)this[nameof(AllowMaximisation)];
            set => this[nameof(AllowMaximisation)] = value;
        }

        /// <summary>
        /// The default string "Normal" is converted to the WindowState enum member of that name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Normal")]
        public WindowState MainWindowState
        {
            get => (WindowState)this[nameof(MainWindowState)];
            set => this[nameof(MainWindowState)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double MainWindowTop
        {
            get => (double)this[nameof(MainWindowTop)];
            set => this[nameof(MainWindowTop)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double MainWindowLeft
        {
            get => (double)this[nameof(MainWindowLeft)];
            set => this[nameof(MainWindowLeft)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("400")]
        public double MainWindowWidth
        {
            get => (double)this[nameof(MainWindowWidth)];
            set => this[nameof(MainWindowWidth)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("600")]
        public double MainWindowHeight
        {
            get => (double)this[nameof(MainWindowHeight)];
            set => this[nameof(MainWindowHeight)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableHardwareAcceleration
        {
            get => (bool)this[nameof(DisableHardwareAcceleration)];
            set => this[nameof(DisableHardwareAcceleration)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WcaPerUserInstallFeatureEnabled
        {
            get => (bool)this[nameof(WcaPerUserInstallFeatureEnabled)];
            set => this[nameof(WcaPerUserInstallFeatureEnabled)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long LastShortcutCheck
        {
            get => (long)this[nameof(LastShortcutCheck)];
            set => this[nameof(LastShortcutCheck)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UpgradeAttemptedVersion
        {
            get => (string)this[nameof(UpgradeAttemptedVersion)];
            set => this[nameof(UpgradeAttemptedVersion)] = value;
        }

        /// <summary>
        /// With the default of 0, UpgradeAttempted reports DateTime.MinValue, meaning no attempt
        /// has been recorded.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long UpgradeAttemptedTicks
        {
            get => (long)this[nameof(UpgradeAttemptedTicks)];
            set => this[nameof(UpgradeAttemptedTicks)] = value;
        }

        /// <summary>The version whose upgrade was last attempted, and when (UTC).</summary>
        public Tuple<Version, DateTime> UpgradeAttempted
        {
            // An empty version string yields a null Item1. For example, a stored "2.5.1" parses
            // back to Version 2.5.1. A non-empty string that is not a valid version makes
            // Version.Parse throw when this getter runs.
            get => Tuple.Create(
                string.IsNullOrEmpty(UpgradeAttemptedVersion) ? null : Version.Parse(UpgradeAttemptedVersion),
                new DateTime(UpgradeAttemptedTicks, DateTimeKind.Utc));
            // The value must not be null. Only Ticks are kept from Item2, so it should already be
            // UTC: its Kind is dropped and the getter always returns DateTimeKind.Utc.
            set
            {
                UpgradeAttemptedVersion = value.Item1?.ToString();
                UpgradeAttemptedTicks = value.Item2.Ticks;
            }
        }
    }
}
