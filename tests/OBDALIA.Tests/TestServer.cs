/*
 * The server finds a free port by binding a TcpListener to port 0, reads the port the system
 * chose, releases it, and then starts an HttpListener on that URL. A background task serves
 * requests one at a time until Dispose closes the listener. The closed listener makes GetContext
 * throw, which ends the loop. Each request is recorded before the answer function is called, so
 * Received also sees requests whose answer is an error status.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace OBDALIA.Tests
{
    // An HTTP server on 127.0.0.1 that plays the services for one test. The answer function gets
    // "METHOD /path?query" and gives the status code and body; every request is recorded with its body.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public string Url { get; }

        public TestServer(Func<string, Tuple<int, string>> answer)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }

                    // The answer function sees only the method and the path with its query. The
                    // recorded entry also has the body appended after a space, so Received can
                    // match on form data.
                    var request = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        Requests.Enqueue(request + " " + reader.ReadToEnd());
                    }

                    var reply = answer(request);
                    var body = Encoding.UTF8.GetBytes(reply.Item2);
                    context.Response.StatusCode = reply.Item1;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Matching is by prefix, so callers can check a request without knowing trailing values
        /// such as tokens.
        /// </summary>
        public bool Received(string start)
        {
            return Requests.Any(request => request.StartsWith(start));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
