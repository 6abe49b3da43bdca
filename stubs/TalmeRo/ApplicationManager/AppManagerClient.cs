// Stand-in for the maker's Application Manager service client (TalmeRo.ApplicationManager.Common).
// The real service runs the invocable elevated in a Windows service; this one loads the named type
// from the assembly path, holds the named mutex and runs it in-process.
using System;
using System.Reflection;
using System.Threading;

namespace TalmeRo.ApplicationManager.Common
{
    public sealed class AppManagerClient : IDisposable
    {
        public AppManagerResult Invoke(string assemblyPath, string typeFullName, object state, MutexRequest mutexRequest)
        {
            var type = Assembly.LoadFrom(assemblyPath).GetType(typeFullName, true);
            var invocable = (IAppManagerInvocable)Activator.CreateInstance(type);

            using (var mutex = new Mutex(false, mutexRequest.Name))
            {
                mutex.WaitOne();
                try
                {
                    return invocable.Invoke(true, state);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
