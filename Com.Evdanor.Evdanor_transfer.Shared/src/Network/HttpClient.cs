using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Sends HTTP requests on given streams, or on a direct one
    /// </summary>
    public static class HttpClient
    {
        /// <summary>
        /// Sends the request on the stream. With credentials, a 401 or 407 is answered through
        /// <see cref="HttpAuthManager.NegotiateAuth"/>.
        /// </summary>
        public static HttpResponse GetResponse(HttpRequest request, BrainTask task, Stream stream, SecuredCredentials credentials = null)
        {
            if (credentials == null)
            {
                return request.GetResponse(stream, task);
            }
            // Every reply read by HttpMessage.GetResponse is an HttpResponse.
            return (HttpResponse)HttpAuthManager.NegotiateAuth(stream, request, credentials);
        }

        /// <summary>
        /// Sends the request on a stream of its own, opened without any proxy (PAC included), and
        /// closes it
        /// </summary>
        /// <param name="timeout">Connection, read and write timeout; null keeps the defaults</param>
        public static HttpResponse GetDirectResponse(HttpMessage request, BrainTask task, TimeSpan? timeout)
        {
            using (Stream stream = HttpTools.GetDirectStream(request.Url, timeout == null ? 0 : (int)timeout.Value.TotalMilliseconds))
            {
                return request.GetResponse(stream, task, false, timeout);
            }
        }

        /// <summary>
        /// Writes the body of the reply to the file at path; a status other than 200 throws
        /// </summary>
        public static void Download(HttpRequest request, string path, BrainTask task, Stream stream)
        {
            request.Send(stream, task);
            var reader = new HttpReader(request, stream, task);
            if (reader.GetStatus() != 200)
            {
                throw new Exception("HTTP : download of " + request + " failed : " + reader.GetStatus() + " " + reader.GetStatusMessage());
            }
            using (FileStream file = File.Create(path))
            {
                reader.ReadBody(file);
            }
        }
    }
}
