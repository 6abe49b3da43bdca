/*
 * Signs a user in to an OpenID Connect provider through IdentityModel's OidcClient and caches the
 * refresh token in a DPAPI-protected file under the user's local application data folder. With the
 * Default prompt, a login first tries the cached refresh token; with any other prompt, it deletes
 * that token. When no cached token is used, it prepares an authorize request, opens the browser
 * through the web launcher and waits on an HttpListener at the redirect URI for the provider's
 * callback. The callback URL is turned into tokens, the browser gets the request's success or
 * failure page, and any new refresh token is written back. Timeouts, cancellation and failures in
 * the refresh, prepare, listen and response steps come back as failed OIDCLoginResponseMessage
 * values, not as exceptions.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Xml.Serialization;
using IdentityModel.Client;
using IdentityModel.OidcClient;

namespace JALMERIX.OpenIDConnect.Login;

public sealed class OIDCLogin
{
    private const string fileExtension = ".token";
    /// <summary>
    /// This is the root folder for every token file; ValidateTheRefreshTokenPath rejects any
    /// resolved path outside it.
    /// </summary>
    private static readonly string refreshTokenBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleTix Global");
    
    private readonly string redirectUri;
    /// <summary>
    /// This is the full, validated path of the encrypted refresh token file, shared by the read,
    /// store and remove steps.
    /// </summary>
    private readonly string tokenPath;
    private readonly OIDCWebLauncher webLauncher;
    private readonly ILogger logger;
    private readonly LoginAdditionalParameters loginAdditionalParameters;
    private readonly OIDCClientOptionsFactory oidcClientOptionsFactory;

    /// <summary>
    ///     Request to login to the supplied OpenID Identity Provider and return the Identity and Access Tokens for use to
    ///     authenticate the user in the requested application
    /// </summary>
    /// <param name="redirectURI">The cloud url to which the issued login redirect will point</param>
    /// <param name="refreshTokenSubPath">The path to the token</param>
    /// <param name="webLauncher">If the system is in silent mode, <paramref name="webLauncher"/> should not be null.</param>
    /// <param name="logger"></param>
    /// <param name="oidcClientOptionsFactory"></param>
    /// <param name="loginAdditionalParameters"></param>
    public OIDCLogin(string redirectURI, string refreshTokenSubPath, OIDCWebLauncher? webLauncher, ILogger logger, OIDCClientOptionsFactory? oidcClientOptionsFactory = null, LoginAdditionalParameters? loginAdditionalParameters = null)
    {
        this.redirectUri = redirectURI;
        this.tokenPath = ValidateTheRefreshTokenPath(refreshTokenSubPath);
        this.logger = logger ?? new NullLogger();
        // With no launcher given, the start URL goes to the shell, which opens it in the user's
        // default browser.
        this.webLauncher = webLauncher ?? (startUrl => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(startUrl) { UseShellExecute = true }));
        // The default factory closes over the constructor's redirect URI, so the client options
        // and the listener prefix use the same address.
        this.oidcClientOptionsFactory = oidcClientOptionsFactory ?? ((serverType, requestMessage) => GetOidcClientOptions(serverType, requestMessage, redirectURI));
        // By default no extra authorize parameters are added, though AddAdditionalParameter still
        // appends prompt and domain_hint later.
        this.loginAdditionalParameters = loginAdditionalParameters ?? ((_, _) => new Parameters());
    }

    private string ValidateTheRefreshTokenPath(string refreshTokenSubPath)
    {
        if (string.IsNullOrEmpty(refreshTokenSubPath))
        {
            throw new ArgumentNullException(nameof(refreshTokenSubPath));
        }

        var combinedPath = Path.GetFullPath(Path.Combine(refreshTokenBasePath, refreshTokenSubPath));

        if (!combinedPath.StartsWith(refreshTokenBasePath, StringComparison.InvariantCulture))
        {
            throw new ArgumentException($"The refresh token additional path '{refreshTokenSubPath}' results in an invalid full path {combinedPath}.", nameof(refreshTokenSubPath));
        }


        // The comparison is ordinal and case-sensitive, so 'user.TOKEN' is rejected.
        if (Path.GetExtension(combinedPath) != fileExtension)
        {
            throw new ArgumentException($"The refresh token additional path '{refreshTokenSubPath}' should have '{fileExtension}' extension.", nameof(refreshTokenSubPath));
        }

        return combinedPath;
    }

    /// <summary>
    /// Request to login to the supplied OpenID Identity Provider and return the Identity and Access Tokens for use to authenticate the user in the requested application
    /// </summary>
    /// <param name="loginRequestMessage">Message containing all the IOC Authentication trigger parameters. Defined by the initiator principal</param>
    /// <param name="cancellationToken"></param>
    /// <returns name="OIDCLoginResponseMessage">Message containing the authenticated user information if login succeeded OR if it failed, containing the error information.</returns>
    [SupportedOSPlatform("windows")]
    public OIDCLoginResponseMessage? PerformLogin(OIDCLoginRequestMessage loginRequestMessage, CancellationToken cancellationToken = default)
    {
        // The asynchronous flow runs on a thread-pool thread and this call blocks until it ends;
        // GetResult rethrows the original exception rather than an AggregateException.
        return Task.Run(() => PerformLoginAsync(loginRequestMessage, cancellationToken)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Request to login to the supplied OpenID Identity Provider and return the Identity and Access Tokens for use to authenticate the user in the requested application
    /// </summary>
    /// <param name="loginRequestMessage">Message containing all the IOC Authentication trigger parameters. Defined by the initiator principal</param>
    /// <param name="cancellationToken"></param>
    /// <returns name="OIDCLoginResponseMessage">Message containing the authenticated user information if login succeeded OR if it failed, containing the error information.</returns>
    [SupportedOSPlatform("windows")]
    public async Task<OIDCLoginResponseMessage?> PerformLoginAsync(OIDCLoginRequestMessage? loginRequestMessage, CancellationToken cancellationToken = default)
    {
        // A null request returns null before any logging or token file access.
        if (loginRequestMessage == null) return null;

        // The message is built inside a Func, so the XML serialization runs only if the logger
        // calls it; NullLogger never does.
        logger.Log(() =>
        {
            var serializer = new XmlSerializer(typeof(OIDCLoginRequestMessage));
            var stream = new MemoryStream();
            serializer.Serialize(stream, loginRequestMessage);
            return "Login Request received. Request Message: " + System.Text.Encoding.UTF8.GetString(stream.ToArray());
        });


        // The same options serve both the refresh attempt and the interactive login below.
        var options = oidcClientOptionsFactory(loginRequestMessage.ServerType, loginRequestMessage);
        var oidcClient = new OidcClient(options);
        if (loginRequestMessage.Prompt == OIDCLoginRequestMessage.LoginPrompt.Default)
        {
            // Check if there is an existing refresh token
            try
            {
                // The bytes are decoded as UTF-16 to match StoreRefreshToken. A missing or
                // unreadable file throws into the general catch below, and control goes on to the
                // interactive login.
                var refreshToken = System.Text.Encoding.Unicode.GetString(CryptProtectFile.DecryptAndRetrieveData(tokenPath));
                logger.Log("Retrieved refresh token from cache");

                // An error result is not returned; control leaves the if block and goes on to the
                // browser login.
                var refreshResult = await oidcClient.RefreshTokenAsync(refreshToken, null, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (!refreshResult.IsError)
                {
                    // When the provider returns a new refresh token, the old file is deleted and
                    // the new token stored. When it returns none, the cached token stays.
                    if (!string.IsNullOrEmpty(refreshResult.RefreshToken))
                    {
                        RemoveRefreshToken();
                        StoreRefreshToken(refreshResult.RefreshToken);
                    }
                    logger.Log("Successfully obtained IdentityToken and AccessToken from RefreshToken");
                    return OIDCLoginResponseMessage.CreateSuccessResponse(refreshResult.IdentityToken, refreshResult.AccessToken, refreshResult.AccessTokenExpiration);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the refresh ends the login here instead of falling back to
                // the browser.
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
            }
            catch (Exception ex)
            {
                // Other failures are only logged, so a failed cache read or refresh still leads to
                // the browser login.
                logger.Log(() => "Could not load Refresh Token: " + ex.Message);
            }
        }
        else // Force Login prompt (ignore any existing refresh token)
        {
            logger.Log("Forced Login prompt, remove any existing refresh token");
            try
            {
                // Passing true makes a deletion that still fails after every retry throw, which
                // ends the login with an Exception response.
                RemoveRefreshToken(true);
            }
            catch (Exception ex)
            {
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while attempting to remove existing refresh token", ex.Message);
            }
        }

        // Perform login if no refresh token or refresh failed
        AuthorizeState state;
        try
        {
            logger.Log("Prepare for Login");
            // Caller-supplied parameters come first; AddAdditionalParameter then appends prompt
            // and domain_hint to the same object.
            var parameters = loginAdditionalParameters(loginRequestMessage.ServerType, loginRequestMessage);
            parameters = AddAdditionalParameter(parameters, loginRequestMessage);
            // The returned state carries the start URL plus the values, such as the PKCE code
            // verifier, that ProcessResponseAsync needs to check the callback.
            state = await oidcClient.PrepareLoginAsync(parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogException("Exception while preparing Identity Server login request", ex);
            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while preparing Identity Server login request", ex.Message);
        }

        LoginResult? loginResult = null;
        HttpListenerContext context;
        try
        {
            logger.Log(() => "Start local http listener for redirect on: " + this.redirectUri);

            // The listener is disposed when this try block exits, after the FlushHttpListener call
            // in the inner finally has run.
            using var httpListener = new HttpListener();
            httpListener.Prefixes.Add(this.redirectUri);
            // The listener starts before the browser launches, so the redirect cannot arrive while
            // nothing is listening.
            httpListener.Start();

            logger.Log(() => "Launch webbrowser: " + state.StartUrl);
            this.webLauncher(state.StartUrl);

            // Only one request is awaited, and the first one to reach the redirect URI is treated
            // as the provider's callback.
            var getContextTask = httpListener.GetContextAsync();

            // Create a linked cancellation token source.
            using (var linkedTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var token = linkedTS.Token;
                // TimeoutSeconds is turned into milliseconds, so 120 waits up to 120000 ms. The
                // linked source also ends the delay when the caller cancels.
                var timeoutTask = Task.Delay(loginRequestMessage.TimeoutSeconds * 1000, token);

                try
                {
                    await Task.WhenAny(getContextTask, timeoutTask).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // When the callback wins, the pending delay is cancelled and awaited so it
                    // does not keep running past this block.
                    if (!timeoutTask.IsCompleted)
                    {
                        linkedTS.Cancel();
                        try
                        {
                            await timeoutTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
            }

            // A pending context means the delay finished first, through either the timeout or the
            // caller's token.
            if (!getContextTask.IsCompleted || cancellationToken.IsCancellationRequested) // Timeout or cancellation
            {
                // Stopping the listener makes the pending GetContextAsync fail, and that failure
                // is awaited and discarded so it is observed.
                httpListener.Stop();
                try
                {
                    await getContextTask.ConfigureAwait(false);
                }
                catch (Exception)
                {
                }

                // Caller cancellation throws here, and the outer catch maps it to an
                // OperationCanceled response; otherwise the wait timed out.
                cancellationToken.ThrowIfCancellationRequested();

                logger.Log(() => $"Timeout. Authentication did not complete in the allocated time. {loginRequestMessage.TimeoutSeconds} seconds");
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Timeout, "Timeout", "Authentication did not complete in the allocated time");
            }

            context = getContextTask.Result;
            try
            {
                // Only the path is logged, leaving out the query string that carries the
                // authorization response.
                logger.Log(() => "Process identity server response: " + context.Request.Url?.GetLeftPart(UriPartial.Path));
                // The full callback URL, query included, goes to ProcessResponseAsync with the
                // saved state, which checks the response and exchanges the code for tokens.
                loginResult = await oidcClient.ProcessResponseAsync(context.Request.Url?.AbsoluteUri, state, null, cancellationToken).ConfigureAwait(false);

                if (loginResult.IsError)
                {
                    logger.Log(() => "Login Failure. " + loginResult.Error + ", " + loginResult.ErrorDescription);
                    return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.LoginFailed, loginResult.Error, loginResult.ErrorDescription);
                }
            }
            catch (Exception ex)
            {
                logger.LogException("Exception while processing Identity Server response", ex);
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while processing Identity Server response", ex.Message);
            }
            finally
            {
                // This finally runs on success, on a login error and on an exception alike. The
                // success page is chosen only when a non-error result exists, and the failure page
                // otherwise, including when loginResult is still null.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(loginResult is { IsError: false } 
                                                                     ? loginRequestMessage.SuccessfulResponseString 
                                                                     : loginRequestMessage.FailedResponseString);
                context.Response.SendChunked = true;
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = data.Length;
                // Close sends the body and ends the response; FlushHttpListener then runs while
                // the listener is still open.
                context.Response.Close(data, true);
                await FlushHttpListener(httpListener, this.redirectUri, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogException("Exception while waiting for Identity Server login response", ex);
            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while waiting for Identity Server login response", ex.Message);
        }

        // Only a non-error ProcessResponseAsync result reaches this line, so loginResult is set. A
        // failed store is logged but does not fail the login.
        StoreRefreshToken(loginResult.RefreshToken);
        logger.Log("Successfully obtained IdentityToken and AccessToken from user login");
        return OIDCLoginResponseMessage.CreateSuccessResponse(loginResult.IdentityToken, loginResult.AccessToken, loginResult.AccessTokenExpiration);
    }
    
    /// <summary>
    /// Builds the default options: authority, client id and space-separated scopes from the
    /// request, the given redirect URI, and per-provider policy changes.
    /// </summary>
    internal static OidcClientOptions GetOidcClientOptions(OIDCLoginRequestMessage.OIDCServer serverType, OIDCLoginRequestMessage? loginRequestMessage, string redirectUri)
    {
        var scopes = GetScope(loginRequestMessage.Scopes, serverType);
        OidcClientOptions options = new()
        {
            Authority = loginRequestMessage.Authority,
            ClientId = loginRequestMessage.ClientID,
            RedirectUri = redirectUri,
            Scope = scopes,
        };

        // Okta and Azure relax the discovery checks, while the other listed servers, and any value
        // not listed, keep the library defaults.
        switch (serverType)
        {
            case OIDCLoginRequestMessage.OIDCServer.Okta:
                options.Policy = new Policy()
                                 {
                                     Discovery = new DiscoveryPolicy()
                                                 {
                                                     ValidateEndpoints = false
                                                 }
                                 };
                break;
            case OIDCLoginRequestMessage.OIDCServer.Azure:
                // Setting LoadProfile to false skips the userinfo call, and issuer name checks are
                // turned off for both discovery and token validation.
                options.LoadProfile = false;
                options.Policy = new Policy
                                 {
                                     ValidateTokenIssuerName = false,
                                     Discovery = new DiscoveryPolicy
                                                 {
                                                     ValidateIssuerName = false,
                                                     ValidateEndpoints = false
                                                 }
                                 };
                break;
            case OIDCLoginRequestMessage.OIDCServer.ADFS: // Active Directory Federation Server (AD FS) Configuration
                break;
            case OIDCLoginRequestMessage.OIDCServer.Generic: // Generic OpenID Connect Server
                break;
            case OIDCLoginRequestMessage.OIDCServer.OneLogin: // OneLogin
                break;
            case OIDCLoginRequestMessage.OIDCServer.LanleTixIdP:
                break;
        }
        return options;
    }

    private void RemoveRefreshToken(bool reThrowException = false)
    {
        // MAXRETRY counts retries after the first attempt, so deletion is tried up to four times,
        // 100 ms apart. A failure at retry 3 gives 3 + 1 > 3, which stops the retries.
        const int MAXRETRY = 3;
        int retry = 0;
        TryRemoveRefreshToken(ref retry);

        return;

        void TryRemoveRefreshToken(ref int retry)
        {
            try
            {
                // File.Delete does not throw for a missing file, but it throws
                // DirectoryNotFoundException for a missing folder, which is treated as nothing to
                // remove.
                File.Delete(tokenPath);
                this.logger.Log("Refresh token removed");
            }
            catch (DirectoryNotFoundException)
            {
                this.logger.Log("Refresh token did not exist");
            }
            catch (Exception ex)
            {
                this.logger.LogException("IO Exception while trying to remove refresh token", ex);
                if (retry + 1 > MAXRETRY)
                {
                    if (reThrowException)
                    {
                        // The last failure goes to the caller only when reThrowException is true;
                        // otherwise it is only logged.
                        throw;
                    }

                    return;
                }

                Thread.Sleep(100);
                retry++;
                this.logger.Log("Retry to remove refresh token, retry count = " + retry);
                TryRemoveRefreshToken(ref retry);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private void StoreRefreshToken(string? refreshToken)
    {
        // A null or empty token leaves any existing file as it is.
        if (!string.IsNullOrEmpty(refreshToken))
        {
            try
            {
                this.logger.Log("Store RefreshToken");
                // The token is stored as UTF-16 bytes, which matches the decode at the start of
                // PerformLoginAsync; any error is logged and swallowed.
                CryptProtectFile.EncryptAndStoreData(tokenPath, System.Text.Encoding.Unicode.GetBytes(refreshToken));
            }
            catch (Exception ex)
            {
                this.logger.LogException("Could not store Refresh Token", ex);
            }
        }
        else
        {
            this.logger.Log("No refresh token was returned and none was stored");
        }
    }

    /// <summary>
    /// Null scopes give an empty string. For OneLogin, offline_access is dropped in any letter
    /// case, so [openid, OFFLINE_ACCESS, profile] becomes 'openid profile'. Other servers join
    /// every scope as given.
    /// </summary>
    private static string GetScope(IEnumerable<string>? scopes, OIDCLoginRequestMessage.OIDCServer serverType) => serverType switch
    {
        _ when scopes == null => string.Empty,
        OIDCLoginRequestMessage.OIDCServer.OneLogin => string.Join(" ", scopes.Where(s => !string.Equals(s, @"offline_access", StringComparison.OrdinalIgnoreCase))),
        _ => string.Join(" ", scopes),
    };
    
    /// <summary>
    /// This mutates and returns the same Parameters instance. prompt is added only for a
    /// non-Default prompt, using PromptQueryValue, and domain_hint only when it is non-empty.
    /// </summary>
    private Parameters AddAdditionalParameter(Parameters parameters, OIDCLoginRequestMessage loginRequestMessage)
    {
        if (loginRequestMessage.Prompt != OIDCLoginRequestMessage.LoginPrompt.Default)
        {
            parameters.Add("prompt", loginRequestMessage.PromptQueryValue);
            this.logger.Log("Additional Parameter: prompt=" + loginRequestMessage.PromptQueryValue);
        }

        if (!string.IsNullOrEmpty(loginRequestMessage.DomainHint))
        {
            parameters.Add("domain_hint", loginRequestMessage.DomainHint);
        }

        return parameters;
    }
    
    /// <summary>
    /// Sends a GET from this process to its own listener at the redirect URL and answers it with
    /// status 500. Each wait is bounded by 5000 ms and by the caller's token, and a side that timed
    /// out is cleaned up by stopping the listener or cancelling the request.
    /// </summary>
    private async Task FlushHttpListener(HttpListener httpListener, string listeningURL, CancellationToken cancellationToken)
    {
        // The server-side accept starts before the client request is sent, so the request has a
        // pending GetContextAsync to land on.
        var flushTaskServerSide = httpListener.GetContextAsync();
        using (var clientFlushTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            using (var httpClient = new HttpClient())
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, listeningURL))
                {
                    var flushTaskClientSide = httpClient.SendAsync(requestMessage, clientFlushTS.Token);

                    using var ts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var token = ts.Token;
                    var timeoutTask = Task.Delay(5000, token);

                    try
                    {
                        // This waits until the self-request completes or 5000 ms pass, whichever
                        // comes first.
                        await Task.WhenAny(timeoutTask, flushTaskClientSide).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        if (!timeoutTask.IsCompleted)
                        {
                            ts.Cancel();
                            try
                            {
                                await timeoutTask.ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                    }

                    // If nothing reached the listener, it is stopped, the failed accept is awaited
                    // and discarded, and the flush ends.
                    if (!flushTaskServerSide.IsCompleted || cancellationToken.IsCancellationRequested) // Timeout or cancellation
                    {
                        httpListener.Stop();

                        try
                        {
                            await flushTaskServerSide.ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                        }

                        return;
                    }

                    // The accepted self-request gets an empty 500 response, which lets the pending
                    // client send complete.
                    var context = await flushTaskServerSide.ConfigureAwait(false);
                    context.Response.StatusCode = 500;
                    context.Response.Close();

                    using var tstwo = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var tokentwo = tstwo.Token;
                    var timeoutTaskTwo = Task.Delay(5000, tokentwo);

                    try
                    {
                        await Task.WhenAny(timeoutTaskTwo, flushTaskClientSide).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        if (!timeoutTaskTwo.IsCompleted)
                        {
                            tstwo.Cancel();
                            try
                            {
                                await timeoutTaskTwo.ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                    }

                    // A client request still pending after the second wait is cancelled and
                    // awaited, and its cancellation is swallowed.
                    if (!flushTaskClientSide.IsCompleted || clientFlushTS.Token.IsCancellationRequested) // Timeout or cancellation
                    {
                        clientFlushTS.Cancel();
                        try
                        {
                            await flushTaskClientSide.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
            }
        }
    }
}
