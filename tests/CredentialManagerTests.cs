/*
 * Tests CredentialManager's Get, Post and Authenticate against local HttpListener servers and a
 * raw TcpListener. Each test that expects a credential prompt to succeed calls Answer first. The
 * servers challenge with 401 or 407 until the exact Basic header arrives. xUnit builds a new
 * instance for each test, so every test gets its own temporary response file. Dispose clears the
 * environment variables and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TeltaTro.MelsaNex.micm.Tests
{
    public class CredentialManagerTests : IDisposable
    {
        private static readonly IntPtr _owner = new IntPtr(1);
        private static readonly string _basicUserPassword = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
        /// <summary>
        /// GetTempFileName creates an empty file, so a test that fails before the response is saved
        /// still leaves nothing for Dispose to trip over.
        /// </summary>
        private readonly string _responseFilename = Path.GetTempFileName();

        public void Dispose()
        {
            // Clearing both variables after each test keeps one test's answer from reaching the
            // next test's prompt.
            Environment.SetEnvironmentVariable("CREDUI_USERNAME", null);
            Environment.SetEnvironmentVariable("CREDUI_PASSWORD", null);
            File.Delete(_responseFilename);
        }

        private static void Answer(string userName, string password)
        {
            Environment.SetEnvironmentVariable("CREDUI_USERNAME", userName);
            Environment.SetEnvironmentVariable("CREDUI_PASSWORD", password);
        }

        // Serves requests on 127.0.0.1 with the handler, which fills in the response, until disposed; after
        // ten requests it answers no more, so that a client that keeps asking times out instead of hanging the test.
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly Uri Uri;

            public Server(Action<HttpListenerRequest, HttpListenerResponse> handler)
            {
                // Binding to port 0 lets the system choose a free port; it is read and released so
                // that HttpListener can register the same port in its prefix.
                var tcpListener = new TcpListener(IPAddress.Loopback, 0);
                tcpListener.Start();
                int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
                tcpListener.Stop();
                Uri = new Uri("http://127.0.0.1:" + port + "/");
                // The prefix ends in "/" because the Uri has the root path, which HttpListener
                // requires of prefixes.
                _listener.Prefixes.Add(Uri.ToString());
                _listener.Start();
                Task.Run(() =>
                {
                    for (int served = 0; served < 10; served++)
                    {
                        HttpListenerContext context;
                        try
                        {
                            // GetContext throws once Dispose closes the listener, and the return
                            // then ends the serving task.
                            context = _listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        handler(context.Request, context.Response);
                        // Closing sends the response, including one that only has a status and
                        // header set by the handler.
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        // WebProxy never proxies loopback addresses, and the test's proxy and server both listen on 127.0.0.1.
        private sealed class LoopbackWebProxy : WebProxy, IWebProxy
        {
            public LoopbackWebProxy(Uri address) : base(address)
            {
            }

            /// <summary>
            /// Because the class lists IWebProxy again, calls made through that interface map to
            /// these new methods rather than to WebProxy's own methods.
            /// </summary>
            public new Uri GetProxy(Uri destination)
            {
                // Every destination, loopback included, is sent to the proxy address.
                return Address;
            }

            public new bool IsBypassed(Uri host)
            {
                return false;
            }
        }

        /// <summary>
        /// The Authorization header must equal _basicUserPassword exactly. Otherwise the response
        /// is a 401 with a Basic challenge and no body. A matching request gets the body written as
        /// UTF-8.
        /// </summary>
        private static void RequireBasic(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            if (_basicUserPassword != request.Headers["Authorization"])
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void GetAndPostRefuseMissingArguments()
        {
            var manager = new CredentialManager();
            // A zero window handle and a null post file are each expected to be refused before any
            // request is made.
            Assert.Throws<ArgumentException>(() => manager.Get(IntPtr.Zero, new Uri("http://127.0.0.1/"), 5, 5, _responseFilename));
            Assert.Throws<ArgumentNullException>(() => manager.Post(_owner, new Uri("http://127.0.0.1/"), 5, 5, null, _responseFilename));
        }

        [Fact]
        public void GetPromptsForServerCredentialsAndSavesTheBody()
        {
            Answer("user", "secret");
            using (var server = new Server((request, response) => RequireBasic(request, response, "<ok/>")))
            {
                new CredentialManager().Get(_owner, server.Uri, 5, 5, _responseFilename);
            }
            // The file is read after Get has returned and the server has been disposed, so the
            // saved body is complete.
            Assert.Equal("<ok/>", File.ReadAllText(_responseFilename));
        }

        [Fact]
        public void PostSendsTheFileAsUtf8XmlAndSavesTheResponse()
        {
            string postFilename = Path.GetTempFileName();
            // Encoding.UTF8 writes a byte order mark before the text. The expected bytes below
            // come from GetBytes, which adds none, so the test also checks that the mark is not
            // posted.
            File.WriteAllText(postFilename, "<name>Zoë</name>", Encoding.UTF8);
            string contentType = null;
            byte[] received = null;
            Answer("user", "secret");
            try
            {
                using (var server = new Server((request, response) =>
                {
                    var body = new MemoryStream();
                    request.InputStream.CopyTo(body);
                    // These captures are set on the server's thread and read only after the server
                    // has been disposed.
                    contentType = request.ContentType;
                    received = body.ToArray();
                    RequireBasic(request, response, "<saved/>");
                }))
                {
                    CredentialManager.DefaultCredentialManager.Post(_owner, server.Uri, 5, 5, postFilename, _responseFilename);
                }
            }
            finally
            {
                File.Delete(postFilename);
            }
            Assert.Equal("text/xml", contentType);
            Assert.Equal(Encoding.UTF8.GetBytes("<name>Zoë</name>"), received);
            Assert.Equal("<saved/>", File.ReadAllText(_responseFilename));
        }

        [Fact]
        public void AuthenticateCancelsWithoutAnswerAndRethrowsOtherErrors()
        {
            var manager = new CredentialManager();
            using (var server = new Server((request, response) => RequireBasic(request, response, "")))
            using (var missing = new Server((request, response) => response.StatusCode = 404))
            {
                // With both variables null the prompt has no answer, and Authenticate is expected
                // to cancel.
                Answer(null, null);
                Assert.Throws<OperationCanceledException>(() => manager.Authenticate(_owner, server.Uri, 5, 5));
                Answer("user", "secret");
                // With the extra true argument, the call is expected to surface the server's 401
                // even though an answer is now set.
                var webEx = Assert.Throws<WebException>(() => manager.Authenticate(_owner, server.Uri, 5, 5, true));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)webEx.Response).StatusCode);
                // A 404 carries no challenge, so it is expected to come back as a WebException
                // instead of a prompt.
                webEx = Assert.Throws<WebException>(() => manager.Authenticate(_owner, missing.Uri, 5, 5));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)webEx.Response).StatusCode);
            }
        }

        [Fact]
        public void GetAndAuthenticateRetryAFailedHandshakeOnceWithTls12()
        {
            // The server task and the test thread both touch this list, so every access takes the
            // lock.
            var protocols = new List<SecurityProtocolType>();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Notes the protocols that each connection was asked with, reads the start of its ClientHello
            // and answers with a fatal handshake_failure alert.
            Task.Run(() =>
            {
                for (int served = 0; served < 10; served++)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        lock (protocols)
                        {
                            // SecurityProtocol is process-wide, so reading it when a connection
                            // arrives shows what the client was set to for that attempt.
                            protocols.Add(ServicePointManager.SecurityProtocol);
                        }
                        new BinaryReader(client.GetStream()).ReadBytes(5);
                        client.GetStream().Write(new byte[] { 21, 3, 1, 0, 2, 2, 40 }, 0, 7);
                    }
                }
            });
            try
            {
                var uri = new Uri("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
                // The client speaks HTTPS to a socket that only answers with an alert, which is
                // expected to surface as SecureChannelFailure.
                var webEx = Assert.Throws<WebException>(() => new CredentialManager().Get(_owner, uri, 5, 5, _responseFilename));
                Assert.Equal(WebExceptionStatus.SecureChannelFailure, webEx.Status);
                webEx = Assert.Throws<WebException>(() => new CredentialManager().Authenticate(_owner, uri, 5, 5));
                Assert.Equal(WebExceptionStatus.SecureChannelFailure, webEx.Status);
            }
            finally
            {
                listener.Stop();
            }
            lock (protocols)
            {
                // Get and Authenticate should each connect twice, once and then again after the
                // failure. That gives four entries, and entries 1 and 3 are the retries, which
                // must carry Tls12.
                Assert.Equal(4, protocols.Count);
                Assert.Equal(SecurityProtocolType.Tls12, protocols[1]);
                Assert.Equal(SecurityProtocolType.Tls12, protocols[3]);
            }
        }

        [Fact]
        public void ProxyPromptsForProxyCredentials()
        {
            string proxyAuthorization = null;
            // The process-wide default proxy is restored in finally, so later tests see the same
            // value whatever the manager did to it.
            IWebProxy oldProxy = WebRequest.DefaultWebProxy;
            Answer("user", "secret");
            try
            {
                // The origin only supplies an address, because a request that goes through the
                // proxy never reaches it.
                using (var origin = new Server((request, response) => { }))
                using (var proxy = new Server((request, response) =>
                {
                    proxyAuthorization = request.Headers["Proxy-Authorization"];
                    if (_basicUserPassword != proxyAuthorization)
                    {
                        response.StatusCode = 407;
                        response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                        return;
                    }
                    // A request sent through a proxy names the full target URI. Echoing RawUrl
                    // therefore lets the assertion below show that the request went through the
                    // proxy.
                    byte[] bytes = Encoding.UTF8.GetBytes(request.RawUrl);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }))
                {
                    var manager = new CredentialManager { Proxy = new LoopbackWebProxy(proxy.Uri) };
                    manager.Get(_owner, new Uri(origin.Uri, "file.xml"), 5, 5, _responseFilename);
                    Assert.Equal(new Uri(origin.Uri, "file.xml").ToString(), File.ReadAllText(_responseFilename));
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = oldProxy;
            }
            // The header is checked after both servers have been disposed, so the proxy thread has
            // finished writing it.
            Assert.Equal(_basicUserPassword, proxyAuthorization);
        }
    }
}
