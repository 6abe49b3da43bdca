/*
 * Implements IProcessStarter by passing the start info straight to Process.Start and returning its
 * result.
 */
using System.Diagnostics;

namespace TalreVan.WinzorClientStartup.Launch
{
    internal class ProcessStarter : IProcessStarter
    {
        public Process Start(ProcessStartInfo processStartInfo)
        {
            return Process.Start(processStartInfo);
        }
    }
}
