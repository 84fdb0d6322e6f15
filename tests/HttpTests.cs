/*
 * Tests SimpleHttpRequest against a real HttpListener on the loopback address. Each test takes a
 * free port and starts a listener there. It begins Serve before sending, so the single request is
 * answered, and then awaits both the client's response and what the server received. A port that
 * is freed and then never listened on gives the refused-connection case.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WebView2AutoCADPlugin;
using Xunit;

namespace TestWebPlugin.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS choose an unused port, which is read back and released so
        /// a listener can take it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Answers one request on 127.0.0.1 and gives what arrived.</summary>
        private static async Task<(HttpListenerRequest Request, string Body)> Serve(HttpListener listener, int status, string answer)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // The whole body is read before replying, so the returned string holds exactly what
            // the client sent.
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response sends it, which is what lets the client's SendAsync complete.
            context.Response.Close();
            return (context.Request, body);
        }

        private static HttpListener Listen(out string url)
        {
            // HttpListener only accepts prefixes that end in '/', hence the trailing slash.
            url = $"http://127.0.0.1:{FreePort()}/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        [Fact]
        public async Task PostSendsJsonBodyCookieAndHeadersAndReadsTheAnswer()
        {
            using (HttpListener listener = Listen(out string url))
            {
                // Serve runs up to its first await, leaving GetContextAsync pending; the request
                // is answered while SendAsync waits, and the captured request is read afterwards.
                var served = Serve(listener, 200, "{\"name\":\"门M1\",\"count\":2}");
                HttpResponse response = await new SimpleHttpRequest
                {
                    Url = url + "blocks",
                    Method = HttpMethod.Post,
                    Cookies = "token=abc",
                    Headers = { ["X-App"] = "cad" },
                    Body = new { id = 7 }
                }.SendAsync();
                var (request, body) = await served;

                // The Body object is serialized to compact JSON, so new { id = 7 } must arrive as
                // {"id":7}.
                Assert.Equal("{\"id\":7}", body);
                Assert.Equal("token=abc", request.Headers["Cookie"]);
                Assert.Equal("cad", request.Headers["X-App"]);
                // The test sets no user agent, so this value comes from SimpleHttpRequest itself.
                Assert.Equal("AutoCAD-Plugin/1.0", request.UserAgent);
                Assert.True(response.IsSuccess);
                Assert.Equal("门M1", response.Deserialize<Dictionary<string, object>>()["name"]);
            }
        }

        [Fact]
        public async Task ErrorStatusAndUnreachablePortGiveFailedResponses()
        {
            // Nothing listens on the freshly freed port, so the connection fails and the response
            // carries the error message rather than throwing.
            HttpResponse refused = await new SimpleHttpRequest { Url = $"http://127.0.0.1:{FreePort()}/" }.SendAsync();
            Assert.False(refused.IsSuccess);
            Assert.StartsWith("HTTP请求错误", refused.ErrorMessage);

            using (HttpListener listener = Listen(out string url))
            {
                var served = Serve(listener, 500, "oops");
                HttpResponse response = await new SimpleHttpRequest { Url = url }.SendAsync();
                await served;
                Assert.False(response.IsSuccess);
                // A 500 still gives its status and body; only IsSuccess is false, and Deserialize
                // gives null for the non-JSON text "oops".
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal("oops", response.Content);
                Assert.Null(response.Deserialize<Dictionary<string, object>>());
            }
        }
    }
}
