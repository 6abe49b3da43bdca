/*
 * Logging contract: a message, optionally with the exception behind it.
 */
using System;

namespace Enterprise.RemoteDesktopServices
{
    public interface ILogService
    {
        void Log(string message);

        void Log(string message, Exception ex);
    }
}
