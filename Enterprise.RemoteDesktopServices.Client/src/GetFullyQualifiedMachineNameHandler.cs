/*
 * Answers a request for this machine's fully qualified name. Inside a remote session it takes the
 * connecting client's name from the session's client info. It then asks DsGetDcName for that
 * computer's DNS domain and appends it. When the session check fails or the name comes back empty,
 * it falls back to the lowercased DNS host name of "LocalHost".
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using TalmeRo.Interop;

namespace Enterprise.RemoteDesktopServices.Client
{
	public class GetFullyQualifiedMachineNameHandler : MessageHandlerWithReturn<string>
	{
		protected override string DoHandle(IEnterpriseChannel channel, System.IO.Stream messageData)
		{
			var terminalService = new TerminalService();

			if (terminalService.IsWTSSession)
			{
				string fqdn = GetSessionClientFQDN();

				if (!string.IsNullOrEmpty(fqdn))
				{
					return fqdn;
				}
			}

			// The fallback when there is no session or no client name. The name is lowercased, so
			// casing does not vary.
			return Dns.GetHostEntry("LocalHost").HostName.ToLowerInvariant();
		}

		public static string GetSessionClientFQDN()
		{
			var terminalService = new TerminalService();
			IntPtr domainControllerInfoPtr = IntPtr.Zero;

			// The client info of the current session; ClientName is the name of the machine the
			// user connects from.
			var clientInfo = terminalService.GetSessionClientInfo<TerminalService.WTSCLIENT>(TerminalService.WTS_INFO_CLASS.WTSClientInfo);

			if (!string.IsNullOrEmpty(clientInfo.ClientName))
			{
				// The flags treat the client name as a single label and ask for DNS names. For
				// example, client "WS1" in domain "dom.local" yields "WS1.dom.local" below.
				var result = NativeMethods.DsGetDcName(
					clientInfo.ClientName,  // computer name
					string.Empty,   // domain name
					IntPtr.Zero,    // domain guid
					string.Empty,   // site name
					NativeMethods.DSGETDCNAME_FLAGS.DS_IS_FLAT_NAME | // treat client name as single label
					NativeMethods.DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME, // return only DNS names
					out domainControllerInfoPtr);

				// Check the return value for success.
				// If not successful, return just the client name.
				if (result == NativeMethods.ERROR_SUCCESS)
				{
					// The structure, strings included, is copied into managed memory before the
					// native buffer is released. Reading it after NetApiBufferFree would touch
					// freed memory.
					var clientDomain = Marshal.PtrToStructure(domainControllerInfoPtr, typeof(NativeMethods.DomainControllerInfo));
					NativeMethods.NetApiBufferFree(domainControllerInfoPtr);

					return clientInfo.ClientName + "." + ((NativeMethods.DomainControllerInfo)clientDomain).DomainName;
				}
				else
				{
					// Any nonzero result leaves the name without a domain suffix.
					return clientInfo.ClientName;
				}
			}

			// An empty or null name is returned as it is, which makes DoHandle use its DNS
			// fallback.
			return clientInfo.ClientName;
		}

		private class NativeMethods
		{
			internal const int ERROR_SUCCESS = 0;

			[DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = false, EntryPoint = "DsGetDcNameW")]
			internal static extern int DsGetDcName(
				[In] string computerName,
				[In] string domainName,
				[In] IntPtr domainGuid,
				[In] string siteName,
				[In] DSGETDCNAME_FLAGS flags,
				out IntPtr domainControllerInfo);

			[DllImport("Netapi32.dll", SetLastError = false)]
			internal static extern int NetApiBufferFree(
				[In] IntPtr buffer);

			/// <summary>
			/// Marshal.PtrToStructure reads the fields by position, so their order and types must
			/// match the native DOMAIN_CONTROLLER_INFOW layout.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			internal struct DomainControllerInfo
			{
				public string DomainControllerName;
				public string DomainControllerAddress;
				public int DomainControllerAddressType;
				public Guid DomainGuid;
				public string DomainName;
				public string DnsForestName;
				public int Flags;
				public string DcSiteName;
				public string ClientSiteName;
			}

			[Flags]
			internal enum DSGETDCNAME_FLAGS : uint
			{
				DS_FORCE_REDISCOVERY = 0x00000001,
				DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
				DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
				DS_GC_SERVER_REQUIRED = 0x00000040,
				DS_PDC_REQUIRED = 0x00000080,
				DS_BACKGROUND_ONLY = 0x00000100,
				DS_IP_REQUIRED = 0x00000200,
				DS_KDC_REQUIRED = 0x00000400,
				DS_TIMESERV_REQUIRED = 0x00000800,
				DS_WRITABLE_REQUIRED = 0x00001000,
				DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
				DS_AVOID_SELF = 0x00004000,
				DS_ONLY_LDAP_NEEDED = 0x00008000,
				DS_IS_FLAT_NAME = 0x00010000,
				DS_IS_DNS_NAME = 0x00020000,
				DS_RETURN_DNS_NAME = 0x40000000,
				DS_RETURN_FLAT_NAME = 0x80000000
			}
		}
	}
}
