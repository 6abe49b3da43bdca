/*
 * Gets access tokens through MSAL and uses them to check access to a data object. A public client
 * app is built once per application id and kept in clientApps. Each app is tied to its own token
 * cache file, so tokens outlive the process. A token request goes to the cached accounts and then
 * to the operating system account, first silently and then through an interactive account picker.
 * TryAccessDataObject passes each token to GraphClientHelper until one account can reach the
 * object.
 */
using TalmeRo.Interop.DataObjects;
using Identity=JALMERIX.OpenIDConnect.Login;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class MicrosoftIdentityHelper
    {
        #region Attributes

        private static readonly string redirectUriForDesktop = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        private static readonly string uri = "https://login.microsoftonline.com/";
        /// <summary>
        /// The string is split on both commas and spaces with empty entries dropped, so "User.Read,
        /// Mail.ReadBasic" becomes two scopes with no blank entry between them; every token request
        /// asks for this whole set.
        /// </summary>
        private static readonly string[] scopes = "User.Read, Mail.ReadBasic, Mail.Read, Files.Read, Files.Read.All, Files.Read.Selected, Files.ReadWrite, Files.ReadWrite.All, Files.ReadWrite.AppFolder, Files.ReadWrite.Selected, Sites.Read.All, Sites.ReadWrite.All".Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        private static MicrosoftIdentityHelper instance = null;
        private static readonly TraceSource traceSource = new TraceSource("MSAL.CacheTrace.JALMERIX");
        private static ConcurrentDictionary<string, IPublicClientApplication> clientApps = new ConcurrentDictionary<string, IPublicClientApplication>();

        #endregion

        /// <summary>
        /// Created on the first read; the setter replaces the instance, and later reads return the
        /// replacement.
        /// </summary>
        internal static MicrosoftIdentityHelper Instance
        {
            get
            {
                return instance ?? (instance = new MicrosoftIdentityHelper());
            }
            set
            {
                instance = value;
            }
        }

        #region Methods

        /// <summary>
        /// The app is built only when the client id is missing from clientApps, and the cache is
        /// keyed by client id alone, so a later call with another tenant id gets the app built for
        /// the first tenant. A null or empty tenant becomes "common", so the authority is the base
        /// URI followed by "common".
        /// </summary>
        private static IPublicClientApplication GetOrCreateClientApp(string clientId, string tenantId)
        {
            if (!clientApps.ContainsKey(clientId))
            {
                tenantId = string.IsNullOrEmpty(tenantId) ? "common" : tenantId;
                
                IPublicClientApplication client = PublicClientApplicationBuilder.Create(clientId)
                                                                                .WithAuthority(uri + tenantId, true)
                                                                                .WithRedirectUri(redirectUriForDesktop)
                                                                                .Build();

                // This hooks up the cross-platform cache into MSAL
                var cacheHelper = CreateCacheHelperAsync(clientId).GetAwaiter().GetResult();
                // The cache helper is waited on synchronously because this method is not async,
                // and it is registered before the app is stored, so no caller ever gets an app
                // without its persistent cache.
                cacheHelper.RegisterCache(client.UserTokenCache);

                clientApps[clientId] = client;
            }

            return clientApps[clientId];
        }

        private static async Task<MsalCacheHelper> CreateCacheHelperAsync(string clientId)
        {
            // There is one cache file per client id: an assembly named A with client id c gives
            // "A.c.msalcache.bin" in the user's root directory.
            var cacheName = Assembly.GetExecutingAssembly().GetName().Name + "." + clientId + ".msalcache.bin";
            var cacheStoragePath = MsalCacheHelper.UserRootDirectory;
            var storageProperties = new StorageCreationPropertiesBuilder(cacheName, cacheStoragePath).Build();
            // ConfigureAwait(false) keeps the continuation off the caller's context, which the
            // blocking wait in GetOrCreateClientApp is holding.
            return await MsalCacheHelper.CreateAsync(storageProperties, traceSource).ConfigureAwait(false);
        }

        private async Task<IEnumerable<IAccount>> GetAllAccountsAsync(IPublicClientApplication clientApp)
        {
            var accounts = await clientApp.GetAccountsAsync();

            // The operating system account goes after the cached ones, so FirstOrDefault prefers a
            // cached account and falls back to the OS account.
            return accounts.Append(PublicClientApplication.OperatingSystemAccount);
        }

        /// <summary>
        /// Uses the first account from GetAllAccountsAsync, and returns null when there is no
        /// account or when GetAccessTokenCore gets no token.
        /// </summary>
        internal string GetAccessToken(ChannelData channelData)
        {
            var clientApp = GetOrCreateClientApp(channelData.ApplicationId, channelData.TenantId);
            var firstAccount = GetAllAccountsAsync(clientApp).GetAwaiter().GetResult().FirstOrDefault();
            if (firstAccount == null)
            {
                return null;
            }

            return GetAccessTokenCore(clientApp, firstAccount).GetAwaiter().GetResult();
        }

        internal virtual bool TryAccessDataObject(ChannelData channelData, ZDataObjectMicrosoftOffice365 dataObject, out string token, out string ownerId)
        {
            var clientApp = GetOrCreateClientApp(channelData.ApplicationId, channelData.TenantId);
            var accounts = GetAllAccountsAsync(clientApp).GetAwaiter().GetResult();

            var identity = dataObject.GetIdentity();
            var targetAccount = string.IsNullOrEmpty(identity) ? accounts.FirstOrDefault() : accounts.FirstOrDefault(account => account.Username != null && account.Username.StartsWith(identity + "@", StringComparison.InvariantCultureIgnoreCase));

            // A matching account's result is final: if its access fails, this returns false
            // without trying the other accounts.
            if (targetAccount != null)
            {
                token = GetAccessTokenCore(clientApp, targetAccount).GetAwaiter().GetResult();
                return TryAccessCore(token, dataObject, channelData.AttachmentEmailFetchLimit, BackwardCompatibility.IsTranslatedEmailAttachmentIdSupported(channelData), out ownerId);
            }

            // With no match, the accounts are tried in order with the OS account last. The first
            // one that grants access wins, and its token and owner id stay in the out values.
            foreach (var account in accounts)
            {
                token = GetAccessTokenCore(clientApp, account).GetAwaiter().GetResult();
                if (TryAccessCore(token, dataObject, channelData.AttachmentEmailFetchLimit, BackwardCompatibility.IsTranslatedEmailAttachmentIdSupported(channelData), out ownerId))
                {
                    return true;
                }
            }

            token = null;
            ownerId = null;
            return false;
        }

        private bool TryAccessCore(string accessToken,
                                      ZDataObjectMicrosoftOffice365 dataObject,
                                      int attachmentEmailFetchLimit,
                                      bool isTranslatedEmailAttachmentIdSupported,
                                      out string objectOwnerId)
        {
            // An empty token means no sign-in succeeded, so no GraphClientHelper is created.
            if (string.IsNullOrEmpty(accessToken))
            {
                objectOwnerId = null;
                return false;
            }

            var helper = new GraphClientHelper(accessToken);
            if (!helper.TryAccess(dataObject, attachmentEmailFetchLimit, isTranslatedEmailAttachmentIdSupported, out objectOwnerId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Silent acquisition comes first. Only MsalUiRequiredException leads to the interactive
        /// prompt, which opens on the given account and asks to select one. Every failure is logged
        /// instead of thrown, so callers just get null.
        /// </summary>
        internal virtual async Task<string> GetAccessTokenCore(IPublicClientApplication clientApp, IAccount account)
        {
            AuthenticationResult authResult = null;

            try
            {
                authResult = await clientApp.AcquireTokenSilent(scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    authResult = await clientApp.AcquireTokenInteractive(scopes).WithAccount(account).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                }
                catch (Exception ex)
                {
                    UserNotification.WriteError("Error Acquiring Token Interactive", ex);
                }
            }
            catch (Exception ex)
            {
                UserNotification.WriteError("Error Acquiring Token Silently", ex);
            }

            return authResult?.AccessToken;
        }

        #endregion
    }
}
