/*
 * Declares starting a process from a ProcessStartInfo behind an interface.
 */
using System.Diagnostics;

namespace TalreVan.WinzorClientStartup.Launch
{
    public interface IProcessStarter
    {
        Process Start(ProcessStartInfo processStartInfo);
    }
}
