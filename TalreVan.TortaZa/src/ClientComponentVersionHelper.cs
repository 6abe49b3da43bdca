using System;
using Microsoft.Win32;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
	/// <summary>
	/// Resolves versions for Application Manager, RDS (per-machine / per-user), and WCA client (per-user).
	/// </summary>
	public static class ClientComponentVersionHelper
	{
		/// <summary>Display name fragment of the Application Manager uninstall entry.</summary>
		private const string AppManagerDisplayName = "TalmeRo Application Manager";
		/// <summary>Product name of the WCA client per-user registry key.</summary>
		private const string WcaClientPerUserDisplayName = "TalmeRo Cloud Accessor Client";
		private const string VersionUnavailable = "Version Unavailable";

		/// <summary>
		/// Gets the installed Application Manager version from the Windows uninstall registry.
		/// Matches entries whose DisplayName contains the Application Manager name and reads DisplayVersion.
		/// </summary>
		public static string GetAppManagerVersion()
		{
			var version = GetDisplayVersionFromUninstall(
				AppManagerDisplayName,
				RegistryHive.LocalMachine,
				new[] { RegistryView.Registry64, RegistryView.Registry32 });
			return NormalizeVersion(version);
		}

		/// <summary>
		/// Gets the installed RDS per-machine version.
		/// </summary>
		public static string GetRdsPerMachineVersion()
		{
			var version = RemoteDesktopServicesInstallerHelper.Instance.GetPerMachineInstalledVersion();
			return NormalizeVersion(version);
		}

		/// <summary>
		/// Gets the installed RDS per-user version.
		/// </summary>
		public static string GetRdsPerUserVersion()
		{
			var version = RemoteDesktopServicesInstallerHelper.Instance.GetPerUserInstalledVersion();
			return NormalizeVersion(version);
		}

		/// <summary>
		/// Gets the installed WCA client per-user version from its product registry key
		/// under the current user.
		/// </summary>
		public static string GetWcaClientPerUserVersion()
		{
			var version = GetVersionFromProductRegistry(
				WcaClientPerUserDisplayName,
				RegistryHive.CurrentUser,
				new[] { RegistryView.Registry64, RegistryView.Registry32 });
			return NormalizeVersion(version);
		}

		private static string NormalizeVersion(string version)
		{
			return string.IsNullOrWhiteSpace(version) ? VersionUnavailable : version;
		}

		/// <summary>
		/// Reads "Version" from a product registry key.
		/// </summary>
		private static string GetVersionFromProductRegistry(string productName, RegistryHive hive, RegistryView[] views)
		{
			try
			{
				var subKeyPath = "Software\\LanleTix Global\\" + productName;
				foreach (var view in views)
				{
					using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
					using (var productKey = baseKey.OpenSubKey(subKeyPath))
					{
						var version = productKey?.GetValue("Version") as string;
						if (!string.IsNullOrWhiteSpace(version))
						{
							return version;
						}
					}
				}
			}
			catch
			{
				// Ignore registry errors
			}

			return null;
		}

		/// <summary>
		/// Scans a base key's Uninstall subkey for an entry whose DisplayName contains displayName and returns its DisplayVersion.
		/// </summary>
		private static string GetDisplayVersionFromUninstall(string displayName, RegistryHive hive, RegistryView[] views)
		{
			try
			{
				const string uninstallSubKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
				foreach (var view in views)
				{
					using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
					using (var uninstallKey = baseKey.OpenSubKey(uninstallSubKey))
					{
						if (uninstallKey == null)
							continue;

						foreach (var subKeyName in uninstallKey.GetSubKeyNames())
						{
							using (var entryKey = uninstallKey.OpenSubKey(subKeyName))
							{
								var currentDisplayName = entryKey?.GetValue("DisplayName") as string;
								if (string.IsNullOrWhiteSpace(currentDisplayName) ||
									currentDisplayName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) < 0)
									continue;

								var displayVersion = entryKey?.GetValue("DisplayVersion") as string;
								if (!string.IsNullOrWhiteSpace(displayVersion))
									return displayVersion;
							}
						}
					}
				}
			}
			catch
			{
				// Ignore registry errors
			}

			return null;
		}
	}
}
