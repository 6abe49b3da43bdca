/*
 * Hosts a per-process named pipe server that runs links and reports the licence key, and records
 * this instance's details in the current user's registry. RegisterServer starts one background
 * loop and UnregisterServer cancels it, both under a lock and through the shared cancellation
 * source. Each request is one UTF-8 message of tab-separated fields, answered by at most one
 * message, and the client is disconnected after every request.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Enterprise.URLHandler
{
	public static class URLHandlerServiceRegistration
	{
		public static readonly string HandlerPrefix = "edientUrlHandlerService";

		/// <summary>
		/// Serialises RegisterServer and UnregisterServer so the registered flag and the
		/// cancellation source change together.
		/// </summary>
		private static readonly object remotingServiceRegistrationSyncRoot = new object();

		private static CancellationTokenSource cancellationTokenSource;

		public static bool IsRemotingServerRegistered { get; private set; }

		public static string RegisteredLicenseKeyIdentifier { get; private set; }

		/// <summary>
		/// When true, RegisterServer only sets the registered flag and starts no pipe.
		/// </summary>
		public static bool IsRunningUrlAuthenticationTest { get; set; }

		public const string RDPFileName = "ediEnterprise.rdp";

		public static void RegisterServer(IEnterpriseUrlHandlerService service, Action serviceStartEventHandler = null)
		{
			lock (remotingServiceRegistrationSyncRoot)
			{
				if (false == IsRemotingServerRegistered)
				{
					if (IsRunningUrlAuthenticationTest)
					{
						IsRemotingServerRegistered = true;
						return;
					}

					cancellationTokenSource = new CancellationTokenSource();
					// The method runs synchronously up to its first pending await, so the pipe
					// exists and the start handler has run, inside the lock, before this returns;
					// a pipe that could not be made has already faulted the task.
					var serverTask = StartServerAsync(service, serviceStartEventHandler, cancellationTokenSource.Token);
					IsRemotingServerRegistered = !serverTask.IsFaulted;
				}
			}
		}

		public static void UnregisterServer()
		{
			lock (remotingServiceRegistrationSyncRoot)
			{
				if (IsRemotingServerRegistered)
				{
					// Cancelling makes the pending WaitForConnectionAsync throw, which ends the
					// loop and disposes the pipe.
					cancellationTokenSource.Cancel();
					IsRemotingServerRegistered = false;
				}
			}
		}

		/// <summary>
		/// Names the pipe per process, e.g. id 4321 gives edientUrlHandlerService_4321;
		/// RegisterInstance stores the same id as PID.
		/// </summary>
		public static string GetNamedPipe(int processId)
		{
			return $@"{HandlerPrefix}_{processId}";
		}

		private static async Task StartServerAsync(IEnterpriseUrlHandlerService service, Action serviceStartEventHandler, CancellationToken cancellationToken)
		{
			// Grants read-write to LocalSystem and full control to the current user; no other rule
			// is added.
			var pipeSecurity = new PipeSecurity();
			var systemRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
			pipeSecurity.AddAccessRule(systemRule);
			var userRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
			pipeSecurity.AddAccessRule(userRule);

			// One server instance in message mode, so each client write arrives as one message
			// whose end IsMessageComplete reports.
			using (var pipeService = new NamedPipeServerStream(GetNamedPipe(GetProcessId()),
				direction: PipeDirection.InOut,
				maxNumberOfServerInstances: 1,
				transmissionMode: PipeTransmissionMode.Message,
				options: PipeOptions.Asynchronous,
				inBufferSize: 0,
				outBufferSize: 0,
				pipeSecurity: pipeSecurity))
			{
				serviceStartEventHandler?.Invoke();

				while (false == cancellationToken.IsCancellationRequested)
				{
					await pipeService.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

					try
					{
						var buffer = new byte[1024];
						int bytesRead = 0;
						var messageBuilder = new StringBuilder();

						do
						{
							bytesRead = pipeService.Read(buffer, 0, buffer.Length);

							if (bytesRead > 0)
								messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, bytesRead));
						}
						while (false == pipeService.IsMessageComplete);

						var message = messageBuilder.ToString();
						// ExecuteUrl, a link and true joined by tabs gives three fields; a tab
						// inside the link gives four, so no branch matches and the client gets no
						// reply.
						var requestMessageArray = message.Split('\t');

						if ("ExecuteUrl" == requestMessageArray[0] && 3 == requestMessageArray.Length)
						{
							// bool.Parse accepts only true or false in any letter case; anything
							// else throws and is answered as an error. The reply is True or False.
							var result = service.ExecuteUrl(requestMessageArray[1], bool.Parse(requestMessageArray[2]));
							var resultBuffer = Encoding.UTF8.GetBytes(result.ToString());

							pipeService.Write(resultBuffer, 0, resultBuffer.Length);
						}
						else if ("LicenceKeyIdentifier" == requestMessageArray[0])
						{
							var resultBuffer = Encoding.UTF8.GetBytes(service.LicenceKeyIdentifier);

							pipeService.Write(resultBuffer, 0, resultBuffer.Length);
						}
					}
					catch (Exception exception)
					{
						if (pipeService.IsConnected)
						{
							try
							{
								// Error replies are !, the exception type name and its message,
								// tab-separated, plus two more fields when both extra properties
								// exist.
								string messageString = "!\t" + exception.GetType().Name + "\t" + exception.Message;

								//Custom properties for interpreting with client
								PropertyInfo remoteExceptionTypeInfo = exception.GetType().GetProperty("RemoteExceptionType");
								PropertyInfo remoteExceptionMessageInfo = exception.GetType().GetProperty("RemoteExceptionMessage");

								if (remoteExceptionTypeInfo != null && remoteExceptionMessageInfo != null)
								{
									messageString += string.Format("\t{0}\t{1}",
										remoteExceptionTypeInfo.GetValue(exception),
										remoteExceptionMessageInfo.GetValue(exception));
								}

								byte[] messageBytes = Encoding.UTF8.GetBytes(messageString);
								pipeService.Write(messageBytes, 0, messageBytes.Length);
							}
							catch
							{}
						}
					}
					finally
					{
						// Disconnecting frees the single instance so the loop can wait for the
						// next client; it discards what the client has not read yet, so the reply
						// is drained first.
						if (pipeService.IsConnected)
						{
							try
							{
								pipeService.WaitForPipeDrain();
							}
							catch (System.IO.IOException)
							{}
						}
						pipeService.Disconnect();
					}
				}
			}
		}

		public static void RegisterInstance(string licenseKeyIdentifier, string branchCode, string startParameters, string applicationType, string domain, string instance, string launchUrl)
		{
			// Stored even when null or empty, though nothing is written to the registry then.
			RegisteredLicenseKeyIdentifier = licenseKeyIdentifier;

			// Access and I/O failures are swallowed, leaving the registry values partial or absent
			// without telling the caller.
			try
			{
				if (false == string.IsNullOrEmpty(licenseKeyIdentifier))
				{
					// One subkey per licence key, so instances with different keys keep separate
					// values.
					using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\EdiEnterprise.edient\shell\open\command\" + licenseKeyIdentifier))
					{
						if (null != key)
						{
							if (false == string.IsNullOrEmpty(startParameters))
								key.SetValue("StartParameters", startParameters);
							if (false == string.IsNullOrEmpty(branchCode))
								key.SetValue("BranchCode", branchCode);

							// Stored as an integer value, the same id that GetNamedPipe builds the
							// pipe name from.
							key.SetValue("PID", GetProcessId());

							WriteToRegistryIfNotNullOrWhiteSpace(key, "ApplicationType", applicationType);
							WriteToRegistryIfNotNullOrWhiteSpace(key, "Domain", domain);
							WriteToRegistryIfNotNullOrWhiteSpace(key, "Instance", instance);

							// Equals on the constant is false for a null type, so Launch-URL is
							// written only for CWWEB.
							if (ApplicationType.TalmeRoWeb.Equals(applicationType))
								WriteToRegistryIfNotNullOrWhiteSpace(key, "Launch-URL", launchUrl);
						}
					}
				}
			}
			catch (System.UnauthorizedAccessException)
			{
			}
			catch (System.IO.IOException)
			{
			}
		}

		private static void WriteToRegistryIfNotNullOrWhiteSpace(RegistryKey key, string name, string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
				key.SetValue(name, value);
		}

		private static int GetProcessId()
		{
			return Process.GetCurrentProcess().Id;
		}

		/// <summary>
		/// Returns null rather than throwing when parentKey is null.
		/// </summary>
		private static RegistryKey CreateSubKey(RegistryKey parentKey, string subKeyName)
		{
			return parentKey?.CreateSubKey(subKeyName);
		}
	}
}
