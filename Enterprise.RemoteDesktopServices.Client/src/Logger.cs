/*
 * Adapts ILogger onto UserNotification. Messages are logged under "OIDC", and plain strings are
 * logged with enableExtraConnectionHistoryLog set to false. Exceptions are written as errors.
 */
using System;
using JALMERIX.OpenIDConnect.Login;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal sealed class Logger : ILogger
    {
        public void Log(string message)
        {
            UserNotification.WriteLog("OIDC", message, enableExtraConnectionHistoryLog: false);
        }

        public void Log(Func<string> message)
        {
            UserNotification.WriteLog("OIDC", message);
        }

        public void LogException(string message, Exception ex)
        {
            UserNotification.WriteError(message, ex);
        }
    }
}
