using System.IO;
using System.Net;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// Hands the server's access token to the system at PostUrl in the user's browser: a page that
    /// posts the token there as soon as it opens is written to a temp file and launched.
    /// </summary>
    internal static class SystemToSystemTrustMessageSender
    {
        public static void SendMessage(SystemToSystemTrustMessage message, SystemToSystemTrustMessageLauncher launcher)
        {
            string page = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".html");
            File.WriteAllText(page,
                "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + WebUtility.HtmlEncode(message.PostUrl) + "\">" +
                "<input type=\"hidden\" name=\"" + nameof(message.AccessToken) + "\" value=\"" + WebUtility.HtmlEncode(message.AccessToken) + "\"/></form></body></html>");
            launcher(page);
        }
    }
}
