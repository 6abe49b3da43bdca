/*
 * Holds the program's per-user settings on top of ApplicationSettingsBase. Each property reads and
 * writes the base indexer under its own name, and its default comes from the string in
 * DefaultSettingValue, converted to the property's type. The static constructor registers a string
 * converter for the upgrade-attempt tuple, so that value can be stored as text like the others.
 * All code reaches the values through the one synchronized Default instance; changes are written
 * back only when Save is called.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace TalreVan.GarleRia.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the settings provider; each default is in its attribute.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so the indexer can be used from several threads. Other
        /// code reaches every value through this single shared object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        static Settings()
        {
            // The converter is registered with TypeDescriptor for Tuple<Version, DateTime> across
            // the whole process, not only for this class. It is registered before any value is
            // read, so UpgradeAttempted can convert between the tuple and its stored string.
            TypeDescriptor.AddAttributes(typeof(Tuple<Version, DateTime>), new TypeConverterAttribute(typeof(UpgradeAttemptConverter)));
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AllowMaximisation
        {
            // Every getter casts the indexer result to the declared type; the settings system has
            // already converted the stored string, here "False" into false.
            get => (bool)this[nameof(AllowMaximisation)];
            set => this[nameof(AllowMaximisation)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ApplicationExiting
        {
            get => (bool)this[nameof(ApplicationExiting)];
            set => this[nameof(ApplicationExiting)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AzureClientID
        {
            get => (string)this[nameof(AzureClientID)];
            set => this[nameof(AzureClientID)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://localhost/")]
        public string AzureOIDCUrl
        {
            get => (string)this[nameof(AzureOIDCUrl)];
            set => this[nameof(AzureOIDCUrl)] = value;
        }

        /// <summary>
        /// This string is handed as a whole to TorlaToSecurityClient when RdpApplicationRunCommand
        /// is given no security provider.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("--=https://localhost/TorlaTo/")]
        public string BaseUrls
        {
            get => (string)this[nameof(BaseUrls)];
            set => this[nameof(BaseUrls)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableAutoUpgrade
        {
            get => (bool)this[nameof(DisableAutoUpgrade)];
            set => this[nameof(DisableAutoUpgrade)] = value;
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
        public bool EnableRdsPerUserUpgrade
        {
            get => (bool)this[nameof(EnableRdsPerUserUpgrade)];
            set => this[nameof(EnableRdsPerUserUpgrade)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsPerMachineInstall
        {
            get => (bool)this[nameof(IsPerMachineInstall)];
            set => this[nameof(IsPerMachineInstall)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("GarleRia")]
        public string JALMERIXIdPClientID
        {
            get => (string)this[nameof(JALMERIXIdPClientID)];
            set => this[nameof(JALMERIXIdPClientID)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://localhost/")]
        public string JALMERIXIdPOIDCUrl
        {
            get => (string)this[nameof(JALMERIXIdPOIDCUrl)];
            set => this[nameof(JALMERIXIdPOIDCUrl)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long LastShortcutCheck
        {
            get => (long)this[nameof(LastShortcutCheck)];
            set => this[nameof(LastShortcutCheck)] = value;
        }

        /// <summary>
        /// The default "Normal" is parsed into the WindowState enum member of the same name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Normal")]
        public System.Windows.WindowState MainWindowState
        {
            get => (System.Windows.WindowState)this[nameof(MainWindowState)];
            set => this[nameof(MainWindowState)] = value;
        }

        /// <summary>
        /// GetThumbprint falls back to this value when the online lookup fails. Being empty by
        /// default, that fallback is then an empty thumbprint.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PublisherCertificateThumbprint
        {
            get => (string)this[nameof(PublisherCertificateThumbprint)];
            set => this[nameof(PublisherCertificateThumbprint)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RanOnce
        {
            get => (bool)this[nameof(RanOnce)];
            set => this[nameof(RanOnce)] = value;
        }

        /// <summary>
        /// This value forms part of every local cache and temp file path that
        /// RdpApplicationRunCommand uses.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("TorlaTo")]
        public string StartMenuGroup
        {
            get => (string)this[nameof(StartMenuGroup)];
            set => this[nameof(StartMenuGroup)] = value;
        }

        /// <summary>
        /// Passed as the title to StartWorkspaceEx when the client shell supports it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("TorlaTo")]
        public string Title
        {
            get => (string)this[nameof(Title)];
            set => this[nameof(Title)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public Tuple<Version, DateTime> UpgradeAttempted
        {
            // An empty value (the default) comes back as null before the converter is asked: no attempt.
            get => (Tuple<Version, DateTime>)this[nameof(UpgradeAttempted)] ?? Tuple.Create<Version, DateTime>(null, DateTime.MinValue);
            // Assigning null, or a tuple whose Version is null, is stored as an empty string by
            // the converter, so it reads back as "no attempt".
            set => this[nameof(UpgradeAttempted)] = value;
        }

        /// <summary>
        /// SendRdpInfo uses this value as the pipe name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0437389d-8b38-4ef7-b07f-85f5bc301897")]
        public string WCAClientTypeGUID
        {
            get => (string)this[nameof(WCAClientTypeGUID)];
            set => this[nameof(WCAClientTypeGUID)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WcaPerUserInstallFeatureEnabled
        {
            get => (bool)this[nameof(WcaPerUserInstallFeatureEnabled)];
            set => this[nameof(WcaPerUserInstallFeatureEnabled)] = value;
        }

        /// <summary>
        /// Keeps an upgrade attempt as "version|ticks"; an empty value is no attempt (no version).
        /// </summary>
        private sealed class UpgradeAttemptConverter : TypeConverter
        {
            /// <summary>
            /// Only string is accepted in either direction; any other source or target type is
            /// refused.
            /// </summary>
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);

            /// <summary>
            /// "2.0|100" splits into two parts and becomes (Version 2.0, a DateTime of 100 ticks
            /// marked Utc). Text with any other number of parts, such as "2.0" or "a|b|c", gives
            /// the no-attempt tuple. A two-part string that cannot be parsed throws
            /// FormatException.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                var parts = ((string)value).Split('|');
                return parts.Length == 2
                    ? Tuple.Create(Version.Parse(parts[0]), new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc))
                    : Tuple.Create<Version, DateTime>(null, DateTime.MinValue);
            }

            /// <summary>
            /// A null value or a null version gives an empty string. Otherwise the version text,
            /// "|" and the tick count are written in invariant digits. The Kind is not stored, so
            /// every value reads back marked Utc.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                var attempt = (Tuple<Version, DateTime>)value;
                return attempt?.Item1 == null ? string.Empty : attempt.Item1 + "|" + attempt.Item2.Ticks.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
