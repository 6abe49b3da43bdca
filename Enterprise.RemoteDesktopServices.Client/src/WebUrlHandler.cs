/*
 * Opens web pages for the server with the client's default handler, falling back to Internet
 * Explorer and then to an error message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using TalmeRo.Common;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class WebUrlHandler : IMessageHandler
    {
        public void Handle(IEnterpriseChannel channel, Stream messageData)
        {
            string url = new StreamReader(messageData, Encoding.UTF8).ReadToEnd();

            // Only web pages are opened for the server; a local path or another scheme is not run.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                this.Handle(url);
            }
        }

        /// <summary>
        /// Does no scheme check itself; only the stream overload filters. The first catch handles
        /// only native error 1260, and any other non-critical failure, including other Win32
        /// errors, goes to the fallback.
        /// </summary>
        internal void Handle(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) {UseShellExecute = true});
            }
            catch (System.ComponentModel.Win32Exception exc) when (exc.NativeErrorCode == 1260)
            {
                UserNotification.ShowError("The browsers are blocked by group policy. Please contact your system administrator.");
            }
            catch (Exception exc) when (!exc.IsCriticalException())
            {
                try
                {
                    Process.Start("iexplore.exe", url);
                }
                catch (Exception exc2) when (!exc2.IsCriticalException())
                {
                    UserNotification.ShowError("The web page could not be opened.\r\n" +
                                               "Please verify that you have a web browser installed and your internet connection is working.");
                }
            }
        }
    }
}
