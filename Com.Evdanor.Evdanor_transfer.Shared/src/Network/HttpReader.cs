using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Reply read from a stream: status line and headers when built, then the body by
    /// Content-Length, chunked, or until the server closes
    /// </summary>
    public class HttpReader
    {
        private const int BlockSize = 64 * 1024;

        private readonly Stream _stream;
        private readonly BrainTask _task;
        private readonly string _statusLine;
        private readonly int _status;
        private readonly string _statusMessage = "";
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        internal HttpReader(HttpMessage origin, Stream stream, BrainTask task)
        {
            Origin = origin;
            _stream = stream;
            _task = task;

            // "HTTP/1.1 200 OK"; anything else leaves the status at 0.
            _statusLine = ReadLine();
            string[] parts = _statusLine.Split(new[] { ' ' }, 3);
            if (parts.Length > 1)
            {
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out _status);
            }
            if (parts.Length > 2)
            {
                _statusMessage = parts[2];
            }

            string line;
            while ((line = ReadLine()) != "")
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    _headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            }
        }

        /// <summary>
        /// Request this reply answers
        /// </summary>
        public HttpMessage Origin { get; }

        /// <summary>
        /// Body read by a subclass; empty until then
        /// </summary>
        protected byte[] Body { get; set; } = new byte[0];

        public int GetStatus()
        {
            return _status;
        }

        public string GetStatusMessage()
        {
            return _statusMessage;
        }

        /// <summary>
        /// Value of the first header of that name (case-insensitive), or "" when there is none
        /// </summary>
        public string GetHeaderValue(string name)
        {
            foreach (var header in _headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return "";
        }

        public string GetBodyStr()
        {
            return Encoding.UTF8.GetString(Body);
        }

        /// <summary>
        /// Copies the body to output. A CONNECT that succeeded, 1xx, 204 and 304 have none.
        /// </summary>
        internal void ReadBody(Stream output)
        {
            var request = Origin as HttpRequest;
            if ((request != null && request.Type == HttpType.Connect && _status / 100 == 2) || _status / 100 == 1 || _status == 204 || _status == 304)
            {
                return;
            }

            if (GetHeaderValue("Transfer-Encoding").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                long size;
                while ((size = long.Parse(ReadLine().Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0)
                {
                    Copy(output, size);
                    ReadLine(); // CRLF closing the chunk
                }
                while (ReadLine() != "")
                {
                    // Trailer headers are skipped.
                }
            }
            else if (long.TryParse(GetHeaderValue("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out long length))
            {
                Copy(output, length);
            }
            else
            {
                Copy(output, -1);
            }
        }

        /// <summary>
        /// Copies length bytes, or everything until the server closes when length is negative
        /// </summary>
        private void Copy(Stream output, long length)
        {
            var buffer = new byte[BlockSize];
            long remaining = length;
            while (length < 0 || remaining > 0)
            {
                if (_task.ShouldClose())
                {
                    throw new BrainTaskException(_task, "HTTP : reading the reply was stopped");
                }
                int read = _stream.Read(buffer, 0, length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, remaining));
                if (read == 0)
                {
                    if (length < 0)
                    {
                        return;
                    }
                    throw new EndOfStreamException("HTTP : connection closed with " + remaining + " bytes of the body missing");
                }
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// Reads up to LF, byte by byte so nothing after the line is taken from the stream; CR is dropped
        /// </summary>
        private string ReadLine()
        {
            var line = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Add((byte)b);
                }
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        public override string ToString()
        {
            var text = new StringBuilder(_statusLine).Append("\r\n");
            foreach (var header in _headers)
            {
                text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            return text.Append("\r\n").Append(GetBodyStr()).ToString();
        }
    }
}
