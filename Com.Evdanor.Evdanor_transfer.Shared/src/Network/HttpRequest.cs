/*
 * Builds an HTTP/1.1 request through chained setters and writes it on a caller's stream when
 * HttpMessage.GetResponse or HttpClient calls Send. Headers and the body source are only stored
 * until Send, which composes the request line, Host, the added headers and a Content-Length taken
 * from the body, then streams the body. Authentication goes through HttpAuthManager with this
 * request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// HTTP request: request line with the URL's path (host:port for CONNECT), Host, the headers added
    /// and a body from bytes or from a file
    /// </summary>
    public class HttpRequest : HttpMessage
    {
        private const int BlockSize = 64 * 1024;

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private byte[] _body;
        private FileInfo _file;

        public HttpRequest(HttpType type, string url) : base(url)
        {
            Type = type;
        }

        internal HttpType Type { get; }

        /// <summary>
        /// Adds a header, replacing any header of the same name
        /// </summary>
        public HttpRequest AddHeader(string name, string value)
        {
            // Names are compared case-insensitively, so adding "content-type" after "Content-Type"
            // leaves only the later value; the other headers keep their order.
            _headers.RemoveAll(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public HttpRequest AddHeader(string name, int value)
        {
            return AddHeader(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public HttpRequest SetBody(byte[] body)
        {
            _body = body;
            // Setting one body source clears the other, so Send writes at most one and
            // Content-Length matches it.
            _file = null;
            return this;
        }

        /// <summary>
        /// The file is read when the request is sent, block by block
        /// </summary>
        public HttpRequest SetBody(FileInfo file)
        {
            _file = file;
            _body = null;
            return this;
        }

        /// <summary>
        /// Sends the request and answers a 401 or 407 with the credentials
        /// </summary>
        public HttpReader NegotiateAuthentication(SecuredCredentials cred, Stream stream)
        {
            return HttpAuthManager.NegotiateAuth(stream, this, cred);
        }

        internal override void Send(Stream stream, BrainTask task)
        {
            // For CONNECT the URL is sent unchanged as both the target and the Host value, so it
            // is expected as host:port.
            string target = Url;
            string host = Url;
            if (Type != HttpType.Connect)
            {
                // Same rule as HttpTools: a URL without scheme is https.
                var uri = new Uri(Url.Contains(Uri.SchemeDelimiter) ? Url : Uri.UriSchemeHttps + Uri.SchemeDelimiter + Url);
                target = uri.PathAndQuery;
                // The port is appended only when it differs from the scheme's default: a
                // schemeless URL with path /up?x=1 and port 8443 gives "PUT /up?x=1 HTTP/1.1" and
                // a Host ending in ":8443".
                host = HttpTools.GetHost(uri) + (uri.IsDefaultPort ? "" : ":" + uri.Port);
            }

            var head = new StringBuilder();
            head.Append(Type.ToString().ToUpperInvariant()).Append(' ').Append(target).Append(" HTTP/1.1\r\n");
            head.Append("Host: ").Append(host).Append("\r\n");
            foreach (var header in _headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            // The file's length is read before the file is opened. With no body, POST, PUT and
            // PATCH still send Content-Length 0 so the server does not wait for a body, while
            // other methods send none.
            long? length = _file?.Length ?? _body?.Length;
            if (length == null && (Type == HttpType.Post || Type == HttpType.Put || Type == HttpType.Patch))
            {
                length = 0;
            }
            if (length != null)
            {
                head.Append("Content-Length: ").Append(length.Value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }
            head.Append("\r\n");

            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (_body != null)
            {
                stream.Write(_body, 0, _body.Length);
            }
            if (_file != null)
            {
                using (FileStream file = _file.OpenRead())
                {
                    var buffer = new byte[BlockSize];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The stop is checked after each block is read and before it is written,
                        // so a stopped upload leaves the request partly sent on the stream.
                        if (task.ShouldClose())
                        {
                            throw new BrainTaskException(task, "HTTP : sending " + _file.Name + " was stopped");
                        }
                        stream.Write(buffer, 0, read);
                    }
                }
            }
            // Flushing pushes buffered bytes out before the caller starts reading the reply from
            // the same stream.
            stream.Flush();
        }

        public override string ToString()
        {
            return Type.ToString().ToUpperInvariant() + " " + Url;
        }
    }
}
