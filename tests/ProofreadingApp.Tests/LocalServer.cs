/*
 * Serves HTTP on a free loopback port for client tests. A background loop takes each request,
 * records its method, path with query and UTF-8 body, then answers with the status and body given
 * to the constructor. Dispose closes the listener, which makes GetContextAsync throw and ends the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ProofreadingApp.Tests
{
    /// <summary>
    /// A web server on 127.0.0.1 that records each request and answers it with the given status and body.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalServer(int status = 200, string body = "{}")
        {
            // Url ends in a slash, as HttpListener prefixes require. BacklogServiceTests pass it
            // either as is or with one more slash added.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () => {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, this await throws, and returning ends the
                    // background task.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        // The request is recorded before the response is sent, so it is already in
                        // the list when the client's await completes. The lock guards the list
                        // against the test thread.
                        lock (Requests) Requests.Add((context.Request.HttpMethod, context.Request.Url.PathAndQuery, reader.ReadToEnd()));
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response ends it, and that lets the client call return.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public List<(string Method, string PathAndQuery, string Body)> Requests { get; } = new List<(string, string, string)>();

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is read back, then the probe stops so
            // the port can be bound again.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
