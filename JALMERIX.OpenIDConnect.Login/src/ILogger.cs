/*
 * Logging contract with plain, deferred-text and exception-carrying message overloads.
 */
using System;

namespace JALMERIX.OpenIDConnect.Login
{
    public interface ILogger
    {
        void Log(string message);

        void Log(Func<string> message);

        void LogException(string message, Exception ex);
    }
}
