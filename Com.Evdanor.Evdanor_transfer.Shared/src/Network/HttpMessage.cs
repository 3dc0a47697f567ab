using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// HTTP/1.1 message written on a stream opened by the caller; its reply is read from the same stream
    /// </summary>
    public abstract class HttpMessage
    {
        protected HttpMessage(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Target of the message, as given by the caller
        /// </summary>
        internal string Url { get; }

        /// <summary>
        /// Writes the whole message on the stream
        /// </summary>
        internal abstract void Send(Stream stream, BrainTask task);

        /// <summary>
        /// Sends the message and reads the whole reply. Redirects and authentication requests are
        /// returned as they are.
        /// </summary>
        /// <param name="stream">Open stream to the server (or through its proxy)</param>
        /// <param name="task">Stops the transfer when it is stopped</param>
        /// <param name="closeStream">Closes the stream once the reply is read</param>
        /// <param name="timeout">Read and write timeout of the stream</param>
        public HttpResponse GetResponse(Stream stream, BrainTask task = null, bool closeStream = false, TimeSpan? timeout = null)
        {
            try
            {
                if (timeout != null && stream.CanTimeout)
                {
                    stream.ReadTimeout = (int)timeout.Value.TotalMilliseconds;
                    stream.WriteTimeout = (int)timeout.Value.TotalMilliseconds;
                }
                Send(stream, task);
                return new HttpResponse(this, stream, task);
            }
            finally
            {
                if (closeStream)
                {
                    stream.Dispose();
                }
            }
        }
    }
}
