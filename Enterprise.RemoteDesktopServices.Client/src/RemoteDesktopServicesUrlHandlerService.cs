/*
 * Sends a URL as an "EURL" message over each remote channel in turn and reports whether any
 * channel returned true. Each channel gets 30 seconds, and a true result stops the search. Remote
 * exceptions are kept, so one can be thrown if no channel succeeds. Deriving from
 * MarshalByRefObject lets callers in another application domain use it by reference.
 */
using System;
using System.Text;
using Enterprise.URLHandler;

namespace Enterprise.RemoteDesktopServices.Client
{
    public class RemoteDesktopServicesUrlHandlerService : MarshalByRefObject, global::Enterprise.URLHandler.IEnterpriseUrlHandlerService
    {
        /// <summary>
        /// This is virtual so the channel list can be substituted.
        /// </summary>
        protected internal virtual MessageChannel[] GetMessageChannels()
        {
            return WtsPlugin.AllChannels;
        }

        public bool ExecuteUrl(string url, bool wait)
        {
            var success = false;
            var terminate = false;
            RDPRemoteException remoteException = null;
            // When wait is set, "&Wait=True" is appended unchanged, so "x?a=1" becomes
            // "x?a=1&Wait=True".
            var message = Encoding.UTF8.GetBytes(wait ? url + "&Wait=True" : url);
            var channels = GetMessageChannels();
            if (channels.Length == 0)
            {
                // Having no channels throws instead of returning false.
                throw new MessageChannelException();
            }

            foreach (var channel in channels)
            {
                try
                {
                    var result = channel.BeginSendMessage<bool>("EURL", message);
                    // A channel that times out is skipped and nothing is recorded.
                    if (result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                    {
                        // check for exception
                        if (result.AsyncState is RDPRemoteException rre)  // save exception
                        {
                            // Licence-key and credential errors are kept only while nothing else
                            // has set terminate, so they never replace another kept error.
                            if (rre.RemoteExceptionType == "NotSupportedLicenceKeyException" || rre.RemoteExceptionType == "InvalidUrlCredentialsException")
                            {
                                if (!terminate)
                                {
                                    remoteException = rre;
                                }
                            }
                            else
                            {
                                // Other remote errors set terminate and replace the kept
                                // exception. The exception is left unset when an earlier channel
                                // already completed with a result, which set terminate and cleared
                                // it.
                                if (!terminate || remoteException != null)
                                {
                                    terminate = true;
                                    remoteException = rre;
                                }
                            }

                            continue;
                        }

                        // check for success
                        if (result.IsCompleted)
                        {
                            // A completed result clears any kept exception, so a false result
                            // returns false unless a later channel records a new error.
                            success = (bool)result.AsyncState;
                            terminate = true;
                            remoteException = null;
                            if (success)
                                break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }

            // no successful channel results.  Throw exception if we have one.
            if (!success && remoteException != null)
            {
                // If no channel succeeded and an error was kept, that remote exception is thrown
                // instead of returning false.
                throw remoteException;
            }

            return success;
        }
        public string LicenceKeyIdentifier => URLHandlerServiceRegistration.RegisteredLicenseKeyIdentifier;
    }
}
