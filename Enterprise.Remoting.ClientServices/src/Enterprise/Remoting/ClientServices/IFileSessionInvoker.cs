/*
 * Launches a file, and disposing it releases what the launch holds.
 */
using System;
using System.Diagnostics;

namespace Enterprise.Remoting.ClientServices
{
    public interface IFileSessionInvoker : IDisposable
    {
        Process Invoke(string filePath, Action<int> onProcessExit = null);
    }
}
