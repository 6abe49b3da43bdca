using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace TalreVan.Common.Tests
{
    /// <summary>A plain HTTP server on a free loopback port, answering each request with the given handler.</summary>
    sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public LoopbackServer(Func<HttpListenerRequest, HttpListenerResponse, Task<string>> handler)
        {
            // Url has no trailing slash, so callers can append paths such as /Echo, while the
            // listener prefix gets the slash that HttpListener requires.
            Url = "http://127.0.0.1:" + FreePort() + "/api";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        var body = Encoding.UTF8.GetBytes(await handler(context.Request, context.Response));
                        // Write errors are swallowed, for example when the client has already
                        // given up on a slow reply.
                        try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); } catch (Exception) { }
                    });
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Port 0 lets the operating system choose a free port; it is read back and released at
        /// once.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose() => listener.Close();
    }
}
