/*
 * Tests WebFailover's failover behaviour against LoopbackServer instances and ports nobody listens
 * on. Client derives from WebFailover<object>, passing a retry timeout and a fixed ten seconds. It
 * always calls the "Echo" method, starting from the first URL of the list. An unreachable URL
 * moves the call to the next one, and so does a reply slower than the retry timeout. A server's
 * sticky cookie goes back on the next call, and a non-200 answer becomes
 * WebFaultException<string>. A known security fault stops further attempts, and when every URL
 * fails the last error is thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace TalreVan.Common.Tests
{
    public class WebFailoverTests
    {
        public class Reply
        {
            public string Name { get; set; }
        }

        sealed class Client : WebFailover<object>
        {
            /// <summary>
            /// The retry timeout defaults to 3000 ms; tests that need a quick move to the next URL
            /// pass 300.
            /// </summary>
            public Client(bool sticky, int retryMilliseconds = 3000) : base(TimeSpan.FromMilliseconds(retryMilliseconds), TimeSpan.FromSeconds(10))
            {
                EnableStickySessionCookies = sticky;
            }

            public Task<T> Call<T>(string[] urls, HttpRequestMethod method, Dictionary<string, object> body = null)
                => ExecuteWebMethod<T>(urls[0], urls, "Echo", method, body);

            /// <summary>
            /// Certificate errors are not logged in these tests.
            /// </summary>
            public override void SendCertificateErrorLog(string baseServiceUrl, string error, string subject, string issuer, string thumbprint) { }
        }

        /// <summary>
        /// The free port is released right away, so no server from this test listens there and the
        /// request fails.
        /// </summary>
        static string Closed() => "http://127.0.0.1:" + LoopbackServer.FreePort() + "/api";

        [Fact]
        public async Task FailedBaseUrl_FailsOverToNext()
        {
            string received = null;
            using var good = new LoopbackServer(async (req, res) =>
            {
                // The POST body, JSON built from the dictionary, is captured for comparison after
                // the call.
                received = await new StreamReader(req.InputStream).ReadToEndAsync();
                // Echoing the path shows the method name was appended to the base URL: /api plus
                // /Echo.
                return "{\"Name\":\"" + req.Url.AbsolutePath + "\"}";
            });

            var reply = await new Client(false).Call<Reply>(new[] { Closed(), good.Url }, HttpRequestMethod.Post, new Dictionary<string, object> { ["User"] = "bob" });

            Assert.Equal("/api/Echo", reply.Name);
            Assert.Equal("{\"User\":\"bob\"}", received);
        }

        [Fact]
        public async Task SlowBaseUrl_FailsOverAfterRetryTimeout()
        {
            using var slow = new LoopbackServer(async (req, res) => { await Task.Delay(5000); return "{\"Name\":\"slow\"}"; });
            using var fast = new LoopbackServer((req, res) => Task.FromResult("{\"Name\":\"fast\"}"));

            var watch = Stopwatch.StartNew();
            // With a 300 ms retry timeout the call leaves the server that sleeps five seconds for
            // the fast one. Staying under four seconds shows it did not wait for the slow reply.
            var reply = await new Client(false, 300).Call<Reply>(new[] { slow.Url, fast.Url }, HttpRequestMethod.Get);

            Assert.Equal("fast", reply.Name);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        }

        [Fact]
        public async Task StickyCookie_IsSentBackToTheSameServer()
        {
            var cookies = new List<string>();
            using var server = new LoopbackServer((req, res) =>
            {
                cookies.Add(req.Headers["Cookie"]);
                // Only the name=value part is expected back on the next request, without the path
                // and httponly attributes.
                res.Headers.Add("Set-Cookie", "WCACFE=node7; path=/; httponly");
                return Task.FromResult("{}");
            });

            var client = new Client(true);
            await client.Call<Reply>(new[] { server.Url }, HttpRequestMethod.Get);
            await client.Call<Reply>(new[] { server.Url }, HttpRequestMethod.Get);

            // The first request carries no Cookie header, and the second returns the value the
            // server set.
            Assert.Equal(new[] { null, "WCACFE=node7" }, cookies);
        }

        [Fact]
        public async Task Non200_IsWebFaultWithBodyAndStatus()
        {
            // The body is a JSON string, so the fault's Detail is its decoded text, and the
            // message also names the status.
            using var server = new LoopbackServer((req, res) => { res.StatusCode = 401; return Task.FromResult("\"Token expired\""); });

            var fault = await Assert.ThrowsAsync<WebFaultException<string>>(() => new Client(false).Call<Reply>(new[] { server.Url }, HttpRequestMethod.Get));

            Assert.Equal(HttpStatusCode.Unauthorized, fault.StatusCode);
            Assert.Equal("Token expired", fault.Detail);
            Assert.Contains("Unauthorized", fault.Message);
            Assert.Equal("Token expired", fault.GetUserFriendlyErrorMessage());
        }

        [Fact]
        public async Task KnownSecurityFault_IsNotRetriedElsewhere()
        {
            var calls = 0;
            // Answers 403 with the well-known locked-out text, while the second server only counts
            // the requests it gets.
            using var denying = new LoopbackServer((req, res) => { res.StatusCode = 403; return Task.FromResult("\"" + WellKnownErrorMessages.UserLockedOut + "\""); });
            using var other = new LoopbackServer((req, res) => { calls++; return Task.FromResult("{}"); });

            var fault = await Assert.ThrowsAsync<WebFaultException<string>>(() => new Client(false).Call<Reply>(new[] { denying.Url, other.Url }, HttpRequestMethod.Get));

            Assert.Equal(WellKnownErrorMessages.UserLockedOut, fault.Detail);
            // Zero calls shows the known security fault was thrown without trying the second URL.
            Assert.Equal(0, calls);
        }

        [Fact]
        public async Task AllBaseUrlsFailing_ThrowsLastError()
        {
            using var broken = new LoopbackServer((req, res) => { res.StatusCode = 500; return Task.FromResult("\"boom\""); });

            // The first URL is unreachable and the second answers 500, so the thrown fault is the
            // 500 from the last URL tried.
            var fault = await Assert.ThrowsAsync<WebFaultException<string>>(() => new Client(false, 300).Call<Reply>(new[] { Closed(), broken.Url }, HttpRequestMethod.Get));

            Assert.Equal(HttpStatusCode.InternalServerError, fault.StatusCode);
        }
    }
}
