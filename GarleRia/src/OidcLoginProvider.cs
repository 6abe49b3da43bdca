/*
 * Runs an OpenID Connect browser login with a loopback redirect, keeps the access token in memory,
 * stores it in an encrypted file under local application data, and checks whether the cached token
 * has expired. Subclasses supply the server URL, client ID, scopes and server type, and may supply
 * a domain hint and a base path. PerformLogin fills the in-memory token on success,
 * SaveCachedAccessToken writes it to disk, and GetAccessToken reads it back from disk while the
 * memory copy is null. CancelLogin cancels the shared token source and deletes both cached tokens,
 * and the next PerformLogin replaces the cancelled source.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

using JALMERIX.OpenIDConnect.Login;

using TalreVan.TortaZa;

namespace TalreVan.GarleRia;

internal abstract class OidcLoginProvider : IOidcLoginProvider, IDisposable
{
    /// <summary>
    /// Used only when GetAccessToken reads the token file; writes go through CryptProtectFile.
    /// </summary>
    private IFileEncrypt fileEncrypt;
    /// <summary>
    /// In-memory token; null means it has not been loaded yet or was deleted.
    /// </summary>
    private string accessToken;
    /// <summary>
    /// Shared by PerformLogin, which passes its token to the login, and CancelLogin, which cancels
    /// it.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    private const string EmptyDomainHintMessage = "The domain hint is not configured correctly, please reinstall the client or contact your administrator.";
    private const string SuccessfulMessage = "You've been successfully authenticated. Please close this browser tab, as it is no longer required, and continue to the application.";
    private const string FailedMessage = "Oops, something went wrong. Please try again or contact your System Administrator.";

    protected abstract string[] Scopes { get; }
    protected abstract OIDCLoginRequestMessage.OIDCServer OIDCServerType { get; }
    protected abstract string OIDCServerUrl { get; }
    protected abstract string OIDCClientID { get; }

    public OidcLoginProvider() : this(new FileEncrypt())
    {
    }

    public OidcLoginProvider(IFileEncrypt fileEncrypt)
    {
        this.fileEncrypt = fileEncrypt ?? throw new ArgumentNullException(nameof(fileEncrypt));
    }

    public OIDCLoginResponseMessage PerformLogin(OIDCLoginRequestMessage.LoginPrompt loginPrompt)
    {
        if (cancellationTokenSource.IsCancellationRequested)
        {
            // A cancelled login leaves its source cancelled; this login gets a new one.
            cancellationTokenSource = new CancellationTokenSource();
        }

        try
        {
            // Providers that need no domain hint send an empty one.
            string domainHint = string.Empty;
            if (NeedDomainHint)
            {
                domainHint = GetDomainHint();
                // When a hint is required, a null or empty one ends the login with a failed
                // response before any port is chosen or browser opened.
                if (string.IsNullOrEmpty(domainHint))
                {
                    return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, EmptyDomainHintMessage, string.Empty);
                }
            }

            OIDCLoginRequestMessage request = new OIDCLoginRequestMessage(new Uri(OIDCServerUrl), OIDCClientID, string.Empty, Scopes, loginPrompt, OIDCServerType, SuccessfulMessage, FailedMessage, 90, domainHint, Guid.NewGuid());

            const string loopbackUriPrefix = "http://127.0.0.1:";
            NetworkHelper networkHelper = new NetworkHelper();

            string redirectUri = loopbackUriPrefix + networkHelper.GetAvailablePort() + "/BelraTor/Authorize/";

            OIDCLoginResponseMessage response = new OIDCLogin(redirectUri, RefreshTokenPath, GetOIDCWebLauncher(), new NullLogger(), null, null).PerformLogin(request, cancellationTokenSource.Token);

            if (OIDCLoginResponseMessage.ErrorType.None == response.Error)
            {
                // Cache the retrieved access token
                accessToken = response.AccessToken;
            }

            return response;
        }
        catch (Exception e)
        {
            // Any exception, such as a malformed server URL rejected by the Uri constructor,
            // becomes a failed response with its message, so callers get a response instead of an
            // exception.
            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, e.Message, string.Empty);
        }
    }

    protected virtual string GetDomainHint()
    {
        return string.Empty;
    }

    protected virtual bool NeedDomainHint
    {
        get
        {
            return false;
        }
    }

    internal Process LauncherProcess { get; private set; }

    internal virtual OIDCWebLauncher GetOIDCWebLauncher()
    {
        return new OIDCWebLauncher((string url) =>
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(url) { UseShellExecute = true };
            // Process.Start can return null when shell execution reuses a running process, so
            // LauncherProcess may be null.
            LauncherProcess = Process.Start(processStartInfo);
        });
    }

    public void SaveCachedAccessToken()
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        try
        {
            // Skips the write when the file already decrypts, as UTF-16, to the same token.
            if (File.Exists(AccessTokenPath) && Encoding.Unicode.GetString(CryptProtectFile.DecryptAndRetrieveData(AccessTokenPath)) == accessToken)
            {
                return;
            }

            CryptProtectFile.EncryptAndStoreData(AccessTokenPath, Encoding.Unicode.GetBytes(accessToken));
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so saving never fails the caller.
            ConnectionInfo.Instance.Log($"Could not cache access Token.\r\n{ex}");
        }
    }

    public void CancelLogin()
    {
        cancellationTokenSource.Cancel();

        // Cancelling also removes the refresh token file and both the memory and file copies of
        // the access token.
        DeleteRefreshToken();
        DeleteAccessToken();
    }

    public void DeleteRefreshToken()
    {
        if (File.Exists(RefreshTokenPath))
        {
            try
            {
                File.Delete(RefreshTokenPath);
            }
            catch (IOException ex)
            {
                ConnectionInfo.Instance.Log("Deleting cached refresh token failed, " + ex.Message);
            }
        }
    }

    public void DeleteAccessToken()
    {
        // If the file delete below fails, the next GetAccessToken reloads the token from the file
        // that remains.
        accessToken = null;
        if (File.Exists(AccessTokenPath))
        {
            try
            {
                File.Delete(AccessTokenPath);
            }
            catch (IOException ex)
            {
                ConnectionInfo.Instance.Log("Deleting cached access token failed, " + ex.Message);
            }
        }
    }

    public string GetAccessToken()
    {
        // Only null starts a reload, so an empty cached string is returned unchanged.
        if (accessToken == null)
        {
            try
            {
                if (File.Exists(AccessTokenPath))
                {
                    accessToken = fileEncrypt.DecryptAndRetrieveData(AccessTokenPath);
                }
            }
            catch (CryptographicException ex)
            {
                ConnectionInfo.Instance.Log($"Could not retrieve cached access Token.\r\n{ex}");
            }
        }

        return accessToken;
    }

    public bool IsAccessTokenValid()
    {
        string accessToken = GetAccessToken();
        if (string.IsNullOrEmpty(accessToken))
        {
            return false;
        }

        JwtSecurityTokenHandler jwtSecurityTokenHandler = new JwtSecurityTokenHandler();

        if (!jwtSecurityTokenHandler.CanReadToken(accessToken))
        {
            return false;
        }

        try
        {
            JwtSecurityToken jwtSecurityToken = jwtSecurityTokenHandler.ReadJwtToken(accessToken);
            // Expiry is compared in UTC, so a token whose expiry time has passed counts as invalid
            // even though it can still be read.
            if (jwtSecurityToken.ValidTo < DateTime.UtcNow)
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            ConnectionInfo.Instance.Log($"Failed to read cached access token.\r\n{ex}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// With the default base path, this resolves to the local application data folder, then
    /// "LanleTix Global", then "TorlaTo Client", then "refresh_token.token".
    /// </summary>
    private string RefreshTokenPath => Path.Combine(GetBasePath().Append("refresh_token.token").ToArray());
    private string AccessTokenPath => Path.Combine(GetBasePath().Append("access_token.token").ToArray());

    /// <summary>
    /// Subclasses can override this to move both token files. The returned segments are joined in
    /// order.
    /// </summary>
    protected virtual string[] GetBasePath()
    {
        return new[]{
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanleTix Global",
            "TorlaTo Client",
        };
    }

    public void Dispose()
    {
        // Disposes the current source without cancelling it.
        cancellationTokenSource.Dispose();
    }
}
