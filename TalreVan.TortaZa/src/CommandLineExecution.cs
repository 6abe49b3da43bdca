/*
 * Handles the GetClientIp command-line mode: with more than three arguments and the second equal
 * to GetClientIp in any case, the third and fourth go to the security client, and the IP and
 * base64 signature are printed, tab separated, before the process exits.
 */
using System;
using System.Threading.Tasks;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
	public static class CommandLineExecution
	{
		public static async Task ExecuteCommandLine(TorlaToSecurityClient client)
		{
			if (client == null)
			{
				throw new ArgumentNullException(nameof(client));
			}

			string[] args = SystemFunctions.Instance.GetCommandLineArgs();

			if (args.Length > 3 && args[1].Equals("GetClientIp", StringComparison.OrdinalIgnoreCase))
			{
				await ExecuteGetClientIp(client, args);
			}
		}

		private static async Task ExecuteGetClientIp(TorlaToSecurityClient client, string[] args)
		{
			try
			{
				var result = await client.GetClientIPAddress(args[2], args[3]);
				Console.Write(result.ClientIPAddress);
				Console.Write("\t");
				Console.WriteLine(Convert.ToBase64String(result.Signature));
			}
			catch(Exception ex)
			{
				// Errors go to standard error; Exit is reached after either branch.
				Console.Error.WriteLine(ex.GetUserFriendlyErrorMessage());
			}

			SystemFunctions.Instance.Exit();
		}
	}
}
