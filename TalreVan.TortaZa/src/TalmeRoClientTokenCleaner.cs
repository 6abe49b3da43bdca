using System;
using System.ComponentModel;
using System.Diagnostics;

namespace TalreVan.TortaZa
{
	/// <summary>
	/// Handles deleting tokens from the desktop client's OAuth token cache.
	///
	/// Instead of adding an API surface, we just run the client's config
	/// executable headlessly with a command-line flag and it deletes its
	/// own keychain entries.
	/// </summary>
	public static class TalmeRoClientTokenCleaner
	{
		internal const string ProdConfigExe = "talmeroclient-config.exe";
		internal const string SandConfigExe = "talmeroclientsand-config.exe";
		internal const string DeleteTokensArg = "--delete-tokens";

		/// <summary>
		/// Deletes tokens stored by the desktop client. It is fine to call this
		/// method when the relevant client is not actually installed.
		/// </summary>
		/// <param name="alsoInvokeSandChannel">set to true to also affect the
		/// sandbox/test install of the client that uses a separate
		/// keychain item.</param>
		public static void DeleteAllCachedTokens(bool alsoInvokeSandChannel)
		{
			DeleteAllCachedTokens(alsoInvokeSandChannel, TryStartProcess);
		}

		// Provides a hook for testing.
		internal static void DeleteAllCachedTokens(
			bool alsoInvokeSandChannel, Action<string, string> processStarter)
		{
			TryDeleteTokens(processStarter, ProdConfigExe);
			if (alsoInvokeSandChannel)
			{
				TryDeleteTokens(processStarter, SandConfigExe);
			}
		}

		private static void TryDeleteTokens(
			Action<string, string> processStarter, string exeName)
		{
			// If the client isn't installed at all then no tokens would be
			// stored by it, so we ignore the case where, for example, a Win32Exception
			// is thrown due to our attempt to run a non-existent program.
			try
			{
				processStarter(exeName, DeleteTokensArg);
			}
			catch (Win32Exception)
			{

			}
			catch (InvalidOperationException)
			{
			}
		}

		private static void TryStartProcess(string exeName, string arguments)
		{
			var startInfo = new ProcessStartInfo();
			startInfo.FileName = exeName;
			startInfo.Arguments = arguments;
			startInfo.UseShellExecute = false;

			// hide the window.
			startInfo.CreateNoWindow = true;

			using (var process = Process.Start(startInfo))
			{
			}
		}
	}
}
