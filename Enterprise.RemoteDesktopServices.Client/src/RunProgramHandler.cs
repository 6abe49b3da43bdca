/*
 * Starts a program on the client from a path and arguments sent by the server; no reply is sent.
 */
using System;
using System.Diagnostics;
using TalmeRo.Common;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class RunProgramHandler : XmlMessageHandler<RunProgramMessage>
    {
        protected override void Handle(IEnterpriseChannel channel, RunProgramMessage message)
        {
            try
            {
                Process.Start(message.filepath, message.arguments);
            }
            catch (Exception e) when (!e.IsCriticalException())
            {
                // Any non-critical failure to start is shown to the user. The message text and the
                // path and arguments, joined by a space, are passed to ShowError as separate
                // arguments.
                UserNotification.ShowError("The program {0} could not be run.\r\n" + 
                                           "Please verify that the path is correct and you have access to that path.", message.filepath + " " + message.arguments);
            }
        }
    }
}
