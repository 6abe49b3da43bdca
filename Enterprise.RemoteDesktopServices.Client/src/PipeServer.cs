/*
 * Runs an endless accept loop for a named pipe scoped to the current Windows session and hands
 * each connected stream to a caller-supplied handler on a background task. A semaphore caps live
 * pipe instances at five. When five are open the loop waits, and it resumes once a handler
 * finishes and releases its slot. The loop ends only when creating or waiting on a pipe throws,
 * and that error is logged.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal static class PipeServer
    {
        public static async Task RunServerAsync(string pipeServerName, PipeSecurity pipeSecurity, Func<NamedPipeServerStream, Task> clientHandler)
        {
            // There are five slots, and each is held from pipe creation until the handler's
            // finally block disposes the pipe.
            var maxPipes = new SemaphoreSlim(5);
            while (true)
            {
                await maxPipes.WaitAsync();
                // Prefixing the session id keeps different sessions from sharing one pipe name.
                // MaxAllowedServerInstances lets several instances coexist, so the semaphore is
                // what actually limits them.
                var pipeServer = new NamedPipeServerStream($"{Process.GetCurrentProcess().SessionId}\\{pipeServerName}", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
                try
                {

                    await pipeServer.WaitForConnectionAsync();
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Handler exceptions are swallowed so one failing client cannot stop
                            // the accept loop, and disposal and release still run.
                            await clientHandler(pipeServer);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            pipeServer.Dispose();
                            maxPipes.Release();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The pipe and its slot are released before the loop is left.
                    pipeServer.Dispose();
                    maxPipes.Release();
                    UserNotification.WriteError("Pipe Waiter Error", ex);
                    break; // Break getting new pipes. Perhaps server being shut down?
                }
            }
        }
    }
}
