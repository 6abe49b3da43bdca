/*
 * Holds the product names, installer file names, upgrade codes and version numbers for the two
 * clients as compile-time constants and parsed Version values.
 */
using System;

namespace Enterprise.RemoteDesktopServices
{
	public static class ClientVersion
	{
		private const string VersionValue = "4.15.25";
		internal const string AssemblyVersion = VersionValue + ".0";
		public const string EncryptedUpgradeCode = "28717CB4C5A912C4C9AE7CDF801B5607";
		public const string ProductName = "CargoWise Remote Desktop Services";
		public const string InstallerName = "CargoWiseRemoteDesktopServicesSetup";
		public const string InstallerExeName = InstallerName + ".exe";
		public const string PerUserEncryptedUpgradeCode = "076C5A5E32D7A4A4AB1AB2E56CFA7010";
		public const string PerUserInstallerName = "CargoWise.RemoteDesktopServices";
		public const string PerUserInstallerExeName = PerUserInstallerName + ".msi";

		public static readonly Version Version = new Version(VersionValue);
	}

	public static class ClientCitrixVersion
	{
		public const string EncryptedUpgradeCode = "D5AF5CC59B5ED5D438A4D9DA408AD386";
		public const string ProductName = "CargoWise Citrix Services";
		public const string InstallerName = "CargoWiseCitrixServicesSetup";
		public const string InstallerExeName = InstallerName + ".exe";

		/// <summary>
		/// Built from numbers rather than from a shared string, so nothing keeps it in step with
		/// any constant above.
		/// </summary>
		public static readonly Version Version = new Version(2, 3, 21);
	}
}
