/*
 * Reads a whole reply into memory: the base constructor takes the status line and headers, then
 * the body is copied into Body, which stays empty for replies without one.
 */
using System.IO;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Reply whose body is read into memory
    /// </summary>
    public class HttpResponse : HttpReader
    {
        internal HttpResponse(HttpMessage origin, Stream stream, BrainTask task) : base(origin, stream, task)
        {
            using (var body = new MemoryStream())
            {
                ReadBody(body);
                Body = body.ToArray();
            }
        }
    }
}
