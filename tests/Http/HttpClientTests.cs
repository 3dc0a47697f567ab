using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class HttpClientTests
    {
        /// <summary>
        /// A request as the loopback server read it
        /// </summary>
        private class Received
        {
            /// <summary>
            /// Header names are matched without regard to case. When a name repeats, the later
            /// value replaces the earlier one.
            /// </summary>
            public string RequestLine;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body;
        }

        /// <summary>
        /// Accepts one connection and answers each request on it with the reply the handler builds,
        /// until the client closes. Returns the port and the task that serves.
        /// </summary>
        private static Tuple<int, Task<List<Received>>> Serve(Func<Received, string> handler)
        {
            // Port 0 lets the system choose a free port. The chosen port is read back from
            // LocalEndpoint once the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The task only completes when the client closes the connection. Reading its Result
            // therefore blocks until then and returns the requests in the order they arrived.
            var served = Task.Run(() =>
            {
                var requests = new List<Received>();
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    string line;
                    // ReadLine returns null at end of stream, which ends the loop once the client
                    // closes.
                    while ((line = ReadLine(stream)) != null)
                    {
                        var request = new Received { RequestLine = line };
                        while ((line = ReadLine(stream)) != "")
                        {
                            int colon = line.IndexOf(':');
                            request.Headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                        }
                        // Without a Content-Length header the body is empty, so chunked request
                        // bodies are not read.
                        request.Body = new byte[request.Headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
                        // A single Read may return fewer bytes than asked for, so the loop reads
                        // until the body is full.
                        for (int read = 0; read < request.Body.Length;)
                        {
                            read += stream.Read(request.Body, read, request.Body.Length - read);
                        }
                        requests.Add(request);
                        // The handler's text is sent as is. It must be a complete response with
                        // its own status line, headers and framing.
                        byte[] reply = Encoding.UTF8.GetBytes(handler(request));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                listener.Stop();
                return requests;
            });
            return Tuple.Create(port, served);
        }

        /// <summary>
        /// Reads one byte at a time, so nothing after the newline is consumed and the body stays on
        /// the stream for the Read loop. Carriage returns are dropped and each byte becomes a char,
        /// so "Host: a\r\n" gives "Host: a". At end of stream it returns null, even if part of a
        /// line was read.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b == -1)
                {
                    return null;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        [Fact]
        public void RequestWithAFileBodyGetsAReplyByContentLength()
        {
            string path = Path.GetTempFileName();
            // 200000 bytes cycling through 0 to 255, because the cast to byte keeps only the low 8
            // bits of i.
            byte[] content = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, content);
            var server = Serve(request => "HTTP/1.1 201 Created\r\nX-Reply: yes\r\nContent-Length: 5\r\n\r\nhello");

            HttpResponse reply;
            using (var client = new TcpClient("127.0.0.1", server.Item1))
            {
                reply = new HttpRequest(HttpType.Post, "http://127.0.0.1:" + server.Item1 + "/upload/42?x=1")
                    .AddHeader("File-Name", "data.bin")
                    .AddHeader("File-Count", 3)
                    .SetBody(new FileInfo(path))
                    .GetResponse(client.GetStream());
            }
            // Single also checks that exactly one request came over the connection.
            Received received = server.Item2.Result.Single();
            File.Delete(path);

            // The request line carries only the path and query. The Host header built from the URL
            // carries the address and port.
            Assert.Equal("POST /upload/42?x=1 HTTP/1.1", received.RequestLine);
            Assert.Equal("127.0.0.1:" + server.Item1, received.Headers["Host"]);
            Assert.Equal("data.bin", received.Headers["File-Name"]);
            Assert.Equal("3", received.Headers["File-Count"]);
            Assert.Equal(content, received.Body);
            Assert.Equal(201, reply.GetStatus());
            Assert.Equal("Created", reply.GetStatusMessage());
            // The reply's header lookup ignores case, since "x-reply" finds "X-Reply".
            Assert.Equal("yes", reply.GetHeaderValue("x-reply"));
            Assert.Equal("hello", reply.GetBodyStr());
        }

        [Fact]
        public void ChunkedReplyLeavesTheNextReplyOnTheStream()
        {
            // Chunk sizes are hex: 5 gives "hello" and 6 gives " world". The second chunk carries
            // the extension ";ext=1", and the zero chunk is followed by a trailer header and an
            // empty line. The queue hands out the replies in request order.
            var replies = new Queue<string>(new[]
            {
                "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6;ext=1\r\n world\r\n0\r\nX-Trailer: t\r\n\r\n",
                "HTTP/1.1 302 Found\r\nLocation: https://elsewhere/\r\nContent-Length: 0\r\n\r\n"
            });
            var server = Serve(request => replies.Dequeue());

            using (var client = new TcpClient("127.0.0.1", server.Item1))
            {
                Stream stream = client.GetStream();
                HttpReader chunked = new HttpRequest(HttpType.Get, "http://127.0.0.1:" + server.Item1 + "/a").GetResponse(stream);
                // The second request is sent before the first body is read. Its reply must be
                // parsed from the bytes that follow the first reply's trailer.
                HttpReader redirect = new HttpRequest(HttpType.Get, "http://127.0.0.1:" + server.Item1 + "/b").GetResponse(stream);

                Assert.Equal("hello world", chunked.GetBodyStr());
                Assert.Equal(302, redirect.GetStatus());
                Assert.Equal("https://elsewhere/", redirect.GetHeaderValue("Location"));
            }
            // Both requests arrived on the one accepted connection.
            Assert.Equal(2, server.Item2.Result.Count);
        }

        /// <summary>
        /// A body of 3 MB written at once on a connection throttled to 30 MB/s goes in one chunk
        /// followed by a pause of 100 ms.
        /// </summary>
        [Theory]
        [InlineData("http://127.0.0.1", Peers.StandInHttp)]
        [InlineData("https://localhost", Peers.StandInHttps)]
        public void AThrottledWriteOfMoreThan2MB(string server, int port)
        {
            string url = server + ":" + port + "/";
            IServerConfiguration configuration = HttpTools.GetConfiguration(url, true);
            // 30000000 bytes per second. At that rate the 3000000-byte body takes 3000000 /
            // 30000000 = 0.1 s, the pause the summary names.
            configuration.Bandwith = 30000000;
            string name = "throttled-" + Guid.NewGuid().ToString("N") + ".bin";
            // i * 7 stays under int.MaxValue for i below 3000000, and the cast keeps its low 8
            // bits.
            byte[] content = Enumerable.Range(0, 3000000).Select(i => (byte)(i * 7)).ToArray();

            HttpResponse reply;
            using (Stream stream = configuration.GetStream())
            {
                reply = new HttpRequest(HttpType.Post, url).AddHeader("File-Name", name).SetBody(content).GetResponse(stream);
            }

            Assert.Equal(200, reply.GetStatus());
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(Peers.Received, name)));
        }

        /// <summary>
        /// An authentication header without parameters, such as NTLM's or Negotiate's first.
        /// </summary>
        [Fact]
        public void AnAuthenticationHeaderWithoutParameters()
        {
            // With no parameters, the whole header value is returned under the key "value".
            Assert.Equal("Negotiate", HttpTools.ParseAuthenticationHeader("Negotiate").Get("value"));
        }

        [Theory]
        [InlineData("secret", 200)]
        [InlineData("wrong", 401)]
        public void UnauthorizedIsAnsweredWithBasicOnTheSameStream(string password, int status)
        {
            // The handler answers 200 only when the Authorization header equals exactly this Basic
            // value for "user:secret". Anything else gets a 401 with a Basic challenge.
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret"));
            var server = Serve(request => request.Headers.TryGetValue("Authorization", out string auth) && auth == expected
                ? "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"
                : "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"test\"\r\nContent-Length: 6\r\n\r\ndenied");

            HttpResponse reply;
            using (var client = new TcpClient("127.0.0.1", server.Item1))
            {
                var request = new HttpRequest(HttpType.Get, "http://127.0.0.1:" + server.Item1 + "/");
                // The client sends the request, reads the 401 on the same stream and sends it
                // again with Basic credentials. With the wrong password the second attempt also
                // gets 401.
                reply = HttpClient.GetResponse(request, null, client.GetStream(), new SecuredCredentials("", "user", password));
            }

            Assert.Equal(status, reply.GetStatus());
            // Exactly two requests, so the client retries once and then stops, whichever status
            // the retry gets.
            Assert.Equal(2, server.Item2.Result.Count);
            // The first request goes without credentials; only the retry after the challenge
            // carries them.
            Assert.False(server.Item2.Result[0].Headers.ContainsKey("Authorization"));
        }
    }
}
