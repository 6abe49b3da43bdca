/*
 * Checks through Microsoft Graph, with one signed-in account's access token, whether that account
 * can reach an Office 365 item that is being dragged: the account's mailbox owner must be the
 * item's identity (any owner when the item names none). The owner's id is handed back.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Graph;
using TalmeRo.Common;
using TalmeRo.Interop.DataObjects;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal sealed class GraphClientHelper
    {
        readonly GraphServiceClient client;

        public GraphClientHelper(string accessToken)
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client = new GraphServiceClient(httpClient);
        }

        public bool TryAccess(ZDataObjectMicrosoftOffice365 dataObject, int attachmentEmailFetchLimit, bool isTranslatedEmailAttachmentIdSupported, out string objectOwnerId)
        {
            objectOwnerId = null;
            try
            {
                var owner = client.Me.GetAsync().GetAwaiter().GetResult();
                string identity = dataObject.GetIdentity();
                if (owner == null || !(string.IsNullOrEmpty(identity) || (owner.UserPrincipalName ?? string.Empty).StartsWith(identity + "@", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return false;
                }

                objectOwnerId = owner.Id;
                return true;
            }
            catch (Exception ex) when (!ex.IsCriticalException())
            {
                UserNotification.WriteError("Microsoft Graph access failed", ex);
                return false;
            }
        }
    }
}
