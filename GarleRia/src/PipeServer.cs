/*
 * Serves one string to one reader over a named pipe in the background, then closes. The pipe name
 * is scoped to the current Windows session, and only the current user is granted access. The pipe
 * accepts a single connection, and waiting for it gives up after five minutes. The whole exchange
 * runs inside one try block, so failures are logged and the returned task still completes
 * normally.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using TalreVan.TortaZa;

namespace TalreVan.GarleRia;

internal class PipeServer
{
    public static Task RunServerAsync(string pipeServerName, string payload)
    {
        // Task.Run keeps the pipe setup and the wait for a client off the caller's thread. Callers
        // can await the task, or ignore it.
        return Task.Run(async () =>
        {
            try
            {
                // The name is prefixed with the session id, so session 2 with the name "abc" gives
                // "2\abc". A client must build the same prefix to find the pipe.
                string serverName = Process.GetCurrentProcess().SessionId.ToString() + "\\" + pipeServerName;

                PipeAccessRule pipeAccessRule = new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
                // A new PipeSecurity has no rules of its own, so the single allow rule added next
                // is the only explicit grant: full control for the current user's SID.
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(pipeAccessRule);

                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // The pipe is outbound only and uses byte mode with asynchronous I/O. Passing zero
                // for both buffer sizes leaves them to the system.
                using (var server = NamedPipeServerStreamAcl.Create(
                    serverName,
                    PipeDirection.Out,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0,
                    pipeSecurity))
                {
                    // If no client connects within the five-minute token, this throws
                    // OperationCanceledException, which the catch below logs.
                    await server.WaitForConnectionAsync(cts.Token);

                    // The payload is sent as raw UTF-8 with no length prefix or terminator, so the
                    // reader knows it has all of it only when the server disconnects.
                    byte[] buffer = Encoding.UTF8.GetBytes(payload);
                    await server.WriteAsync(buffer, 0, buffer.Length);
                    ConnectionInfo.Instance.Log("Transmit token expiration date successfully.");

                    server.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                ConnectionInfo.Instance.Log("Error when transmitting token expiration date: " + ex.Message);
            }
        });
    }
}
