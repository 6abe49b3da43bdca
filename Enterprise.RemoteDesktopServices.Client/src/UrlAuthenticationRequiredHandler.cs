/*
 * Answers with the current UrlAuthenticationMutex.IsUrlAuthenticationRequired flag, ignoring the
 * message data.
 */
using System.IO;
using Enterprise.URLHandler;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class UrlAuthenticationRequiredHandler : MessageHandlerWithReturn<bool>
    {
        protected override bool DoHandle(IEnterpriseChannel channel, Stream messageData)
        {
            return UrlAuthenticationMutex.IsUrlAuthenticationRequired;
        }
    }
}
