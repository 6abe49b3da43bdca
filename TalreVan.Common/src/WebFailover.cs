/*
 * Runs HTTP GET and POST calls against a set of equivalent base URLs and returns the first
 * successful JSON result. ExecuteWebMethod starts the primary URL plus a RetryTimeout delay, and
 * each completion or timeout starts the next queued URL, so slow or failing servers overlap with
 * backups instead of running strictly one after another. Each request goes through
 * ExecuteWithoutFailover<T>, which builds a fresh HttpClient, applies headers and an optional
 * load-balancer cookie kept per authority in WebFailoverGlobals, and turns any status other than
 * 200 or 204 into WebFaultException<string>. Certificate failures are rejected and reported
 * through BuildSslDiagnostics and the abstract SendCertificateErrorLog, while logging hooks are
 * virtual no-ops for subclasses.
 */
using System.Diagnostics;
using System.Linq;

namespace TalreVan.Common
{
    public abstract class WebFailover<I>
    {
        /// <summary>
        /// Static members of a generic class exist once per closed type, so the value is kept in
        /// WebFailoverGlobals; every WebFailover&lt;I&gt; shares one user name, which
        /// BuildSslDiagnostics adds to its summaries.
        /// </summary>
        public static string CurrentWcaUserName
        {
            get => WebFailoverGlobals.CurrentWcaUserName;
            set => WebFailoverGlobals.CurrentWcaUserName = value;
        }

        /// <summary>
        /// Delay after which ExecuteWebMethod starts the next URL while the primary is still
        /// running; five seconds unless the constructor overrides it.
        /// </summary>
        protected System.TimeSpan RetryTimeout = System.TimeSpan.FromSeconds(5);
        /// <summary>
        /// Applied as HttpClient.Timeout, so one request that takes longer fails with a canceled or
        /// timeout exception and counts as a failed URL.
        /// </summary>
        protected System.TimeSpan RequestTimeout = System.TimeSpan.FromMinutes(1);
        /// <summary>
        /// When true, requests send and responses update the load-balancer cookie stored per
        /// authority, so later calls to the same host reach the same backend.
        /// </summary>
        protected internal bool EnableStickySessionCookies { get; set; }

        public WebFailover() : this(null, null)
        {
        }

        /// <summary>
        /// Each argument left null keeps its field default, so new
        /// WebFailover(TimeSpan.FromSeconds(2)) changes only the retry delay.
        /// </summary>
        public WebFailover(System.TimeSpan? retryTimeout = null, System.TimeSpan? requestTimeout = null)
        {
            if (retryTimeout.HasValue)
            {
                RetryTimeout = retryTimeout.Value;
            }
            if (requestTimeout.HasValue)
            {
                RequestTimeout = requestTimeout.Value;
            }
        }

        /// <summary>
        /// Read on every request; when the ExecutingCommandLine variable equals "true" in any
        /// letter case, each GET or POST response is echoed to the console.
        /// </summary>
        private static bool CommandLineMode
        {
            get
            {
                return string.Equals(System.Environment.GetEnvironmentVariable("ExecutingCommandLine"), "true", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A new handler and client are built per request and disposed by the caller's using block,
        /// with Windows default credentials and certificate revocation checking turned off.
        /// </summary>
        protected virtual System.Net.Http.HttpClient GetHttpClient()
        {
            var httpClientHandler = new System.Net.Http.HttpClientHandler()
            {
                UseDefaultCredentials = true,
                CheckCertificateRevocationList = false,
            };
            // With cookies enabled the handler's own cookie container overrides a manually set
            // Cookie header, so it is turned off here to let InjectStickySessionCookie's header
            // through.
            if (EnableStickySessionCookies)
            {
                httpClientHandler.UseCookies = false;
            }
            // SslProtocols.None leaves the TLS version choice to the operating system.
            httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.None;
            // The handler's callback is null at this point, so the combination is just
            // ValidateServerCertificate; any certificate with policy errors is rejected and
            // reported.
            httpClientHandler.ServerCertificateCustomValidationCallback = httpClientHandler.ServerCertificateCustomValidationCallback + this.ValidateServerCertificate;

            var httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            httpClient.Timeout = this.RequestTimeout;
            // When HttpContext reports Configured and the current incoming request has an
            // Authorization header, that value is copied onto every outgoing call made with this
            // client.
            if (HttpContext.Configured && HttpContext.Current is not null && HttpContext.Current.Request is not null && HttpContext.Current.Request.Headers.TryGetValue("Authorization", out var auth))
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", auth.ToString());
            }

            return httpClient;
        }

        /// <summary>
        /// Races requests across URLs. Example with primary A and others B and C: A and a
        /// five-second delay start; the delay ends first and B starts; A then fails and C starts;
        /// if B succeeds its result is returned. With no success the loop ends when every task is
        /// done and the last recorded exception is thrown.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<T> ExecuteWebMethod<T>(string primaryUrl, System.Collections.Generic.IEnumerable<string> allUrls, string serviceMethod, HttpRequestMethod httpMethod, System.Collections.Generic.Dictionary<string, object> body = null, System.Collections.Generic.Dictionary<string, string> headers = null)
        {
            var tasks = new System.Collections.Generic.List<TaskWithWrapper<T>>();
            var taskList = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
            // The primary URL is removed from the backup queue, compared without case, so it is
            // not tried twice; other duplicates stay, and the queue keeps allUrls order.
            var urlList = new System.Collections.Generic.Queue<string>(allUrls.Where(url => !url.Equals(primaryUrl, System.StringComparison.OrdinalIgnoreCase)));
            System.Exception lastException = null;

            StartNewTask(primaryUrl, ref tasks, serviceMethod, httpMethod, body, headers);
            // Only one timeout task is created per call, so after it fires, further URLs start
            // only when a running request finishes.
            StartNewTimeoutTask(ref tasks);

            while (tasks.Count > 0)
            {
                // WhenAny returns the finished task itself, so the wrapper is found again by
                // reference and removed; the loop ends once both requests and the timer are gone.
                var doneTask = await System.Threading.Tasks.Task.WhenAny(tasks.Select(x => x.MyTask));
                var completeTask = tasks.FirstOrDefault(x => x.MyTask == doneTask);
                tasks.Remove(completeTask);

                if (doneTask is not null)
                {
                    taskList.Remove(doneTask);
                    if (!completeTask.IsTimeoutTask)
                    {
                        // The first request to finish without fault or cancellation wins;
                        // non-timeout tasks come from ExecuteWithoutFailover<T>, so the cast to
                        // Task<T> holds.
                        if (!doneTask.IsFaulted && !doneTask.IsCanceled)
                        {
                            LogConnection(completeTask.MyUrl, completeTask.ServiceMethod, completeTask.HttpRequestMethod, completeTask.MyStopwatch.Elapsed, ex: null);
                            CancelRemainingTask(tasks);
                            return await (System.Threading.Tasks.Task<T>)doneTask;
                        }
                        else if (WellKnownErrorMessages.IsKnownMessageSecurityException(doneTask.Exception?.InnerException))
                        {
                            // A well-known credential or account message ends the whole call at
                            // once and is rethrown unwrapped instead of starting another URL.
                            LogConnection(completeTask.MyUrl, completeTask.ServiceMethod, completeTask.HttpRequestMethod, completeTask.MyStopwatch.Elapsed, ex: null);
                            CancelRemainingTask(tasks);
                            throw doneTask.Exception.InnerException;
                        }
                        // Failures are passed to LogConnection with their inner exception, and the
                        // elapsed time is measured from when the wrapper was started.
                        LogConnection(completeTask.MyUrl, completeTask.ServiceMethod, completeTask.HttpRequestMethod, completeTask.MyStopwatch.Elapsed, doneTask.Exception?.InnerException);
                        // A canceled task has a null Exception and leaves the earlier failure in
                        // place.
                        lastException = doneTask.Exception?.InnerException ?? lastException;
                    }
                }

                // Runs after every completion, including the timer's, so each finished task frees
                // a slot for one queued URL.
                if (urlList.Count > 0)
                {
                    var nextUrl = urlList.Dequeue();
                    StartNewTask(nextUrl, ref tasks, serviceMethod, httpMethod, body, headers);
                }
            }

            // Reached when no task recorded an exception, for example when every request was
            // canceled.
            if (lastException is null)
            {
                lastException = new System.ApplicationException("Calls failed on all URLs");
            }

            throw lastException;
        }

        /// <summary>
        /// The list is passed by ref but only modified in place; the wrapper has already begun its
        /// request when constructed, and Start mainly starts the stopwatch.
        /// </summary>
        private void StartNewTask<T>(string nextUrl, ref System.Collections.Generic.List<TaskWithWrapper<T>> tasks, string serviceMethod, HttpRequestMethod httpMethod, System.Collections.Generic.Dictionary<string, object> body = null, System.Collections.Generic.Dictionary<string, string> headers = null)
        {
            var newTask = new TaskWithWrapper<T>(nextUrl, this, serviceMethod, httpMethod, body, headers);
            tasks.Add(newTask);
            newTask.Start();
        }

        /// <summary>
        /// The timeout wrapper has no URL or service method; its task is a Task.Delay of
        /// RetryTimeout that CancelRemainingTask can cancel.
        /// </summary>
        private void StartNewTimeoutTask<T>(ref System.Collections.Generic.List<TaskWithWrapper<T>> tasks)
        {
            var newTask = new TaskWithWrapper<T>(nextUrl: null, this, serviceMethod: null, HttpRequestMethod.Get, body: null, headers: null, isTimeoutTask: true);
            tasks.Add(newTask);
            newTask.Start();
        }

        /// <summary>
        /// Pairs a running task with the URL, service method, verb and stopwatch that
        /// ExecuteWebMethod needs for logging once the task finishes.
        /// </summary>
        protected class TaskWithWrapper<T>
        {
            public TaskWithWrapper(string nextUrl, WebFailover<I> webFailover, string serviceMethod, HttpRequestMethod httpMethod, System.Collections.Generic.Dictionary<string, object> body = null, System.Collections.Generic.Dictionary<string, string> headers = null, bool isTimeoutTask = false)
            {
                MyUrl = nextUrl;
                MyStopwatch = new Stopwatch();
                this.IsTimeoutTask = isTimeoutTask;
                ServiceMethod = serviceMethod;
                HttpRequestMethod = httpMethod;
                if (isTimeoutTask)
                {
                    // The cancellation source is a field initializer, and those run before the
                    // constructor body, so its Token is valid here.
                    MyTask = System.Threading.Tasks.Task.Delay(webFailover.RetryTimeout, cancellationTokenSource.Token);
                }
                else
                {
                    // Calling the async method starts the request immediately, which makes the
                    // wrapper's task already running rather than in Created state.
                    MyTask = webFailover.ExecuteWithoutFailover<T>(nextUrl, ServiceMethod, HttpRequestMethod, body, headers);
                }
            }
            public System.Threading.Tasks.Task MyTask { get; }
            public Stopwatch MyStopwatch { get; }
            public string MyUrl { get; }
            public bool IsTimeoutTask { get; }
            public string ServiceMethod { get; }
            public HttpRequestMethod HttpRequestMethod { get; }

            /// <summary>
            /// Only the timeout wrapper passes this token to anything; request wrappers create a
            /// source that is never used by their task.
            /// </summary>
            public System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource();

            /// <summary>
            /// Task.Start is only legal on a task still in Created state, and tasks from async
            /// methods or Task.Delay are already running, so the guard avoids
            /// InvalidOperationException.
            /// </summary>
            public void Start()
            {
                if (!MyTask.IsCompleted && MyTask.Status == System.Threading.Tasks.TaskStatus.Created)
                {
                    MyTask.Start();
                }

                MyStopwatch.Start();
            }

            public void Done()
            {
                MyStopwatch.Stop();
            }

        }

        /// <summary>
        /// Only the timer is cancelled; request tasks keep running to completion, and their results
        /// are discarded.
        /// </summary>
        protected void CancelRemainingTask<T>(System.Collections.Generic.List<TaskWithWrapper<T>> tasks)
        {
            foreach (var task in tasks)
            {
                if (task.IsTimeoutTask)
                {
                    task.cancellationTokenSource.Cancel();
                }

                // Reading t.Exception marks a late fault as observed, so abandoned requests do not
                // raise unobserved task exceptions.
                task.MyTask.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        var x = t.Exception.InnerException;
                    }
                });
            }
        }

        /// <summary>
        /// Non-generic form for calls with no result: it runs the generic version with object and
        /// discards the value, keeping the same status and error rules.
        /// </summary>
        protected async System.Threading.Tasks.Task ExecuteWithoutFailover(string url, string serviceMethod, HttpRequestMethod httpMethod, System.Collections.Generic.Dictionary<string, object> body = null, System.Collections.Generic.Dictionary<string, string> headers = null)
        {
            await ExecuteWithoutFailover<object>(url, serviceMethod, httpMethod, body, headers);
        }

        /// <summary>
        /// Prepares a response body for one console line: null or empty gives an empty string, and
        /// CR and LF become spaces.
        /// </summary>
        private static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // replace any carriage return or new line characters with space
            var builder = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                builder.Append(c == '\r' || c == '\n' ? ' ' : c);
            }

            var sanitized = builder.ToString();
            // A 600-character body becomes its first 500 characters plus "...", 503 in all;
            // exactly 500 characters are returned unchanged.
            const int maxLength = 500;
            return sanitized.Length <= maxLength
                ? sanitized
                : sanitized[..maxLength] + "...";
        }

        /// <summary>
        /// Only 200 OK and 204 No Content pass; any other code, including 201 or 304, becomes
        /// WebFaultException&lt;string&gt; carrying the body and the status.
        /// </summary>
        private static void ThrowHttpException(System.Net.HttpStatusCode response, string content)
        {
            switch (response)
            {
                case System.Net.HttpStatusCode.OK:
                case System.Net.HttpStatusCode.NoContent:
                    break;
                default:
                    throw new WebFaultException<string>(content, response);
            }
        }

        /// <summary>
        /// Makes one request to one base URL with no retry; a null serviceMethod throws
        /// ArgumentNullException before any client is created.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<T> ExecuteWithoutFailover<T>(string url, string serviceMethod, HttpRequestMethod httpMethod, System.Collections.Generic.Dictionary<string, object> body = null, System.Collections.Generic.Dictionary<string, string> headers = null)
        {
            if (serviceMethod is not null)
            {
                var callUrl = url + "/" + serviceMethod;
                using (var myClient = GetHttpClient())
                {
                    if (headers is not null)
                    {
                        foreach (var k in headers.Keys)
                        {
                            // Headers go on the per-request client's defaults, and
                            // TryAddWithoutValidation skips header format checks, so values reach
                            // the request as given.
                            myClient.DefaultRequestHeaders.TryAddWithoutValidation(k, headers[k]);
                        }
                    }
                    if (EnableStickySessionCookies)
                    {
                        InjectStickySessionCookie(myClient, url);
                    }
                    switch (httpMethod)
                    {
                        case HttpRequestMethod.Get:
                            {
                                var response = await myClient.GetAsync(callUrl);
                                try
                                {
                                    var strResult = await response.Content.ReadAsStringAsync();
                                    if (CommandLineMode)
                                    {
                                        System.Console.WriteLine($"HTTP {(int)response.StatusCode} {response.StatusCode} {serviceMethod} {Truncate(strResult)}");
                                    }
                                    // The cookie is captured before the status check so that error
                                    // responses also update stickiness.
                                    if (EnableStickySessionCookies)
                                    {
                                        ProcessStickySessionResponse(url, response);
                                    }
                                    // Surrounding quotes are trimmed so a JSON string body such as
                                    // "\"The username or password is incorrect.\"" matches
                                    // WellKnownErrorMessages exactly.
                                    ThrowHttpException(response.StatusCode, strResult.Trim('"'));
                                    // For GET an empty body gives default(T), while a non-empty
                                    // body that is not valid JSON for T throws JsonException out
                                    // of the call.
                                    if (string.IsNullOrEmpty(strResult))
                                    {
                                        return default;
                                    }

                                    return System.Text.Json.JsonSerializer.Deserialize<T>(strResult);
                                }
                                finally
                                {
                                    response?.Dispose();
                                }
                            }
                        case HttpRequestMethod.Post:
                            {
                                // A null naming policy keeps the dictionary keys exactly as given
                                // instead of converting them to camelCase.
                                var options = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = null };
                                var content = System.Net.Http.Json.JsonContent.Create(body, options: options);
                                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                                var response = await myClient.PostAsync(callUrl, content);
                                try
                                {
                                    using (var stream = await response.Content.ReadAsStreamAsync())
                                    {
                                        var sr = new System.IO.StreamReader(stream);
                                        var strResult = await sr.ReadToEndAsync();
                                        if (CommandLineMode)
                                        {
                                            System.Console.WriteLine($"HTTP {(int)response.StatusCode} {response.StatusCode} {serviceMethod} {Truncate(strResult)}");
                                        }
                                        if (EnableStickySessionCookies)
                                        {
                                            ProcessStickySessionResponse(url, response);
                                        }
                                        // Same status rule as GET; a failing status throws before
                                        // any deserialization.
                                        ThrowHttpException(response.StatusCode, strResult.Trim('"'));
                                        try
                                        {
                                            // Deserializing an empty body, as with 204, throws
                                            // JsonException; POST maps that and any other invalid
                                            // JSON to default(T) rather than failing.
                                            return System.Text.Json.JsonSerializer.Deserialize<T>(strResult);
                                        }
                                        catch (System.Text.Json.JsonException)
                                        {
                                            return default;
                                        }
                                    }
                                }
                                finally
                                {
                                    response?.Dispose();
                                }
                            }
                        // Put and Delete are enum values but have no branch, so they fail here
                        // with ArgumentException.
                        default:
                            throw new System.ArgumentException("Invalid httpMethod", nameof(httpMethod));
                    }
                }
            }
            else
            {
                throw new System.ArgumentNullException(nameof(serviceMethod));
            }
        }

        /// <summary>
        /// No-op hook called once per finished request, with a null exception on success or on a
        /// known security error.
        /// </summary>
        protected virtual void LogConnection(string url, string serviceMethod, HttpRequestMethod httpMethod, System.TimeSpan rtt, System.Exception ex)
        {
        }

        /// <summary>
        /// When enabled, the load balancer cookie value stored for the URL's authority is
        /// injected into the HTTP request so the LB can consistently route to the same resource.
        /// </summary>
        /// <param name="client">HttpClient</param>
        /// <param name="url">Current base URL</param>
        private void InjectStickySessionCookie(System.Net.Http.HttpClient client, string url)
        {
            try
            {
                // Authority is host plus any non-default port, so cookies are kept per server and
                // port; a malformed URL throws, the error is logged, and the request goes out
                // without a cookie.
                var authority = new System.Uri(url).Authority;
                if (WebFailoverGlobals.LastLbCookieValuesByAuthority.TryGetValue(authority, out var value))
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", $"{WebFailoverGlobals.LoadBalancerCookieName}={value}");
                }
            }
            catch (System.Exception ex)
            {
                LogStickySessionError(GetAuthorityOrUrl(url), ex);
            }
        }

        /// <summary>
        /// Scans Set-Cookie headers for the load-balancer cookie name and stores the first match's
        /// value for the URL's authority; responses without Set-Cookie are left alone.
        /// </summary>
        protected void ProcessStickySessionResponse(string url, System.Net.Http.HttpResponseMessage response)
        {
            try
            {
                if (!response.Headers.TryGetValues("Set-Cookie", out var cookies))
                {
                    return;
                }

                var authority = new System.Uri(url).Authority;
                // The trailing "=" makes the prefix test match only the full cookie name, not a
                // longer name that starts with it.
                var cookieName = WebFailoverGlobals.LoadBalancerCookieName + "=";
                foreach (var cookie in cookies)
                {
                    if (cookie.StartsWith(cookieName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // header values such as:
                        // WCACFE=<value>; expires=Mon, 05-Jan-2026 19:09:24 GMT; path=/; samesite=none; httponly; secure
                        // extract cookie out of header
                        var value = cookie[cookieName.Length..];
                        // Attributes after the first semicolon are dropped; for "NAME=abc; path=/"
                        // the stored value is "abc".
                        var index = value.IndexOf(';');
                        if (index >= 0)
                        {
                            value = value[..index];
                        }
                        // Protect against possible CRLF injection if a server sends weird cookie data
                        if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
                        {
                            // A value containing CR or LF is not stored, and no further cookies
                            // from this response are examined.
                            return;
                        }
                        string previous = null;
                        // The update factory records the old value so a change can be logged; on
                        // first insert it does not run and previous stays null.
                        WebFailoverGlobals.LastLbCookieValuesByAuthority.AddOrUpdate(
                            authority,
                            addValueFactory: _ => value,
                            updateValueFactory: (_, existing) =>
                            {
                                previous = existing;
                                return value;
                            });
                        // Logs both a first value (previous null) and a real change, but not a
                        // repeat of the same value; the name is passed without its "=".
                        if (previous != value)
                        {
                            LogCookieChange(authority, cookieName.TrimEnd('='), previous, value);
                        }
                        return;
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogStickySessionError(GetAuthorityOrUrl(url), ex);
            }
        }

        /// <summary>
        /// Used only to label sticky-session errors; an unparsable URL falls back to the raw
        /// string.
        /// </summary>
        private static string GetAuthorityOrUrl(string url)
        {
            try
            {
                return new System.Uri(url).Authority;
            }
            catch (System.Exception)
            {
                return url; 
            }
        }

        /// <summary>
        /// No-op hooks that subclasses can override to record cookie changes and sticky-session
        /// failures.
        /// </summary>
        protected virtual void LogCookieChange(string authority, string cookieName, string previousValue, string newValue)
        {
        }

        protected virtual void LogStickySessionError(string authority, System.Exception ex)
        {
        }

        /// <summary>
        /// Accepts only a certificate with no policy errors; any error leads to a diagnostic
        /// summary being sent and the connection being refused.
        /// </summary>
        internal bool ValidateServerCertificate(
            System.Net.Http.HttpRequestMessage requestSender,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            try
            {
                var host = requestSender?.RequestUri?.Host;
                var summary = BuildSslDiagnostics(sslPolicyErrors, certificate, chain, host);
                // The thumbprint falls back to the certificate hash string, and a missing request
                // URI is sent as an empty string.
                SendCertificateErrorLog(requestSender?.RequestUri?.AbsoluteUri ?? string.Empty, summary, certificate?.Subject, certificate?.Issuer, certificate?.Thumbprint ?? certificate?.GetCertHashString());
            }
            catch
            {
                // Intentionally swallow logging errors; they should not mask the original failure.
            }

            return false;
        }

        /// <summary>
        /// Builds a semicolon-separated summary such as "Errors=RemoteCertificateNameMismatch;
        /// NotBefore=...; NotAfter=...; Host=a.test; CNMatch=No". It adds parts only for flags that
        /// are set and data that is present, and returns "Errors=None" when there are no errors.
        /// </summary>
        public static string BuildSslDiagnostics(System.Net.Security.SslPolicyErrors errors, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, string host)
        {
            var sb = new System.Text.StringBuilder();
            if (errors == System.Net.Security.SslPolicyErrors.None)
            {
                sb.Append("Errors=None");
                return sb.ToString();
            }
            sb.Append("Errors=");
            var flags = new System.Collections.Generic.List<string>();
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)) flags.Add("RemoteCertificateNotAvailable");
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) flags.Add("RemoteCertificateNameMismatch");
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)) flags.Add("RemoteCertificateChainErrors");
            sb.Append(string.Join("|", flags));
            // The shared user name is included only when it is not blank.
            if (!string.IsNullOrWhiteSpace(CurrentWcaUserName))
            {
                sb.Append("; WCAUserName=").Append(CurrentWcaUserName);
            }
            if (certificate != null)
            {
                // A plain X509Certificate is wrapped in an X509Certificate2 to get validity dates;
                // the "u" format gives universal sortable text ending in Z.
                var cert2 = certificate as System.Security.Cryptography.X509Certificates.X509Certificate2 ?? new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
                sb.Append("; NotBefore=").Append(cert2.NotBefore.ToUniversalTime().ToString("u"));
                sb.Append("; NotAfter=").Append(cert2.NotAfter.ToUniversalTime().ToString("u"));
                try
                {
                    var sanExt = cert2.Extensions.Cast<System.Security.Cryptography.X509Certificates.X509Extension>().FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
                    if (sanExt != null)
                    {
                        var sanRaw = new System.Security.Cryptography.AsnEncodedData(sanExt.Oid, sanExt.RawData).Format(true);
                        // Format(true) gives one line per name, which are joined with ", " and
                        // stripped of a trailing comma.
                        var san = sanRaw.Replace(System.Environment.NewLine, ", ").Trim().TrimEnd(',');
                        if (!string.IsNullOrWhiteSpace(san)) sb.Append("; SANs=").Append(san);
                    }
                }
                catch { /* ignore */ }
                // Host and name comparison appear only for a name mismatch with a known host;
                // CNMatch is "Exact" when the DNS name reported by GetNameInfo equals the host in
                // any letter case.
                if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) && !string.IsNullOrEmpty(host))
                {
                    sb.Append("; Host=").Append(host);
                    var cn = cert2.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.DnsName, false);
                    sb.Append("; CNMatch=").Append(string.Equals(cn, host, System.StringComparison.OrdinalIgnoreCase) ? "Exact" : "No");
                }
            }
            else
            {
                sb.Append("; Certificate=NULL");
            }
            // Chain details appear only for chain errors with a chain object; a null ChainStatus
            // or one with no entries is written as "[None]".
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) && chain != null)
            {
                try
                {
                    sb.Append("; ChainStatus=[");
                    if (chain.ChainStatus != null && chain.ChainStatus.Length > 0)
                    {
                        // Each status is written with its trimmed information text in parentheses
                        // when that text is present, for example "UntrustedRoot(reason)".
                        sb.Append(string.Join(", ", chain.ChainStatus.Select(s => s.Status.ToString() + (string.IsNullOrWhiteSpace(s.StatusInformation) ? "" : "(" + s.StatusInformation.Trim() + ")"))));
                    }
                    else
                    {
                        sb.Append("None");
                    }
                    sb.Append("]");
                    if (chain.ChainElements != null && chain.ChainElements.Count > 0)
                    {
                        sb.Append("; ChainElements=[");
                        for (var i = 0; i < chain.ChainElements.Count; i++)
                        {
                            var el = chain.ChainElements[i];
                            // Elements are listed leaf first with their index, for example
                            // "0:CN=leaf(OK), 1:CN=root(UntrustedRoot)"; an element with no status
                            // reads OK.
                            var st = el.ChainElementStatus != null && el.ChainElementStatus.Length > 0 ? string.Join("|", el.ChainElementStatus.Select(s => s.Status.ToString())) : "OK";
                            sb.Append(i).Append(":").Append(el.Certificate.Subject).Append("(").Append(st).Append(")");
                            if (i < chain.ChainElements.Count - 1) sb.Append(", ");
                        }
                        sb.Append("]");
                    }
                }
                catch
                {
                    // On an exception, text already appended stays in the summary and this marker
                    // follows it.
                    sb.Append("; ChainParseError");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Subclasses must provide delivery of the certificate error summary that
        /// ValidateServerCertificate produces.
        /// </summary>
        public abstract void SendCertificateErrorLog(string baseServiceUrl, string error, string subject, string issuer, string thumbprint);
    }
}
