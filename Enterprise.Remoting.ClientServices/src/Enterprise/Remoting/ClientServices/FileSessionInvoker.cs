/*
 * Launches a file with the shell's associated application. When a process comes back, its exit
 * code is reported once through the callback. A lock and the disposed flag make the Exited event
 * and Dispose end in a single DisposeCore: the first to arrive unsubscribes and disposes the
 * process, and the other returns.
 */
using System;
using System.Diagnostics;

namespace Enterprise.Remoting.ClientServices
{
    public class FileSessionInvoker : IFileSessionInvoker
    {
        private readonly object syncObject = new object();

        private Process process;
        private Action<int> onProcessExit;
        private bool disposed;

        public Process Invoke(string filePath, Action<int> onSessionEnd = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(filePath) { UseShellExecute = true };

            // With shell execute, Process.Start can return null when no new process is started. In
            // that case no exit is ever reported.
            this.process = Process.Start(startInfo);
            this.onProcessExit = onSessionEnd;

            if (this.process != null)
            {
                // The handler goes on first: enabling the event for a process that has already
                // exited raises Exited at once.
                this.process.Exited += this.Process_Exited;
                this.process.EnableRaisingEvents = true;
            }

            return this.process;
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            // This unlocked check is a fast path. The flag is checked again under the lock.
            if (this.disposed)
            {
                return;
            }

            int exitCode;

            lock (this.syncObject)
            {
                if (this.disposed)
                {
                    return;
                }

                // The exit code is read before the process is disposed. The callback then runs
                // outside the lock.
                exitCode = this.process.ExitCode;
                this.DisposeCore();
            }

            this.onProcessExit?.Invoke(exitCode);
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            lock (this.syncObject)
            {
                this.DisposeCore();
            }
        }

        private void DisposeCore()
        {
            // The flag is set first, so a handler that reaches the lock later returns.
            this.disposed = true;

            if (this.process != null)
            {
                this.process.Exited -= this.Process_Exited;
                this.process.Dispose();
            }
         }
    }
}
