/*
 * Answers a request for this machine's local connection address. It lists the active TCP
 * connections together with the ids of the processes that own them, and keeps only those owned by
 * the current process. It returns the local address of the first of these, or an empty string when
 * there is none or when any step throws.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal sealed class WTSClientAddressHandler : XmlMessageHandlerWithReturn<string, string>
    {
        protected override string DoHandle(IEnterpriseChannel channel, string message)
        {
            try
            {
                int currentProcessId = GetCurrentProcessId();

                List<TcpConnectionInfo> activeTcpConnections = NetworkUtils.GetActiveTcpConnectionsWithProcessIds();
                var activeConnectionsForCurrentProcess = activeTcpConnections.FindAll(c => c.ProcessId == currentProcessId);
                return activeConnectionsForCurrentProcess.Count == 0 ? string.Empty : activeConnectionsForCurrentProcess[0].LocalAddress.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static int GetCurrentProcessId()
        {
            return System.Diagnostics.Process.GetCurrentProcess().Id;
        }
    }
}
