/*
 * Sends files to an HTTP server as POST requests and probes it with GET requests, both aimed at
 * the host in the server configuration. A stream from the configuration is cached at construction
 * and passed to each request. ValidateStream runs before each request and swaps that stream for a
 * fresh one when it can no longer both read and write. Upload and TestConnection judge the status
 * code differently, and Dispose releases the cached stream.
 */
using System;
using System.Security.Authentication;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
    public class HttpUploader : IUploader
    {
        protected readonly IServerConfiguration Configuration;
        protected System.IO.Stream CachedStream;

        protected virtual string BuildUri()
        {
            var baseUri = new Uri("http://" + Configuration.UrlHost);

            return baseUri.AbsoluteUri;
        }

        /// <summary>
        /// These success codes apply only to TestConnection; Upload accepts just 200 and 201, so a
        /// 204 passes the test but fails an upload.
        /// </summary>
        protected virtual bool IsTestValid(int status)
        {
            return status == 200 || status == 201 || status == 204;
        }

        public HttpUploader(IServerConfiguration conf)
        {
            Configuration = conf;
            CachedStream = Configuration.GetStream();
        }

        protected void ValidateStream()
        {
            try
            {
                // A stream that still works in both directions is kept, so one connection is
                // reused across calls.
                if (CachedStream.CanWrite && CachedStream.CanRead) return;

                CachedStream.Dispose();
                CachedStream = Configuration.GetStream();
            }
            catch (Exception e)
            {
                // Failures while replacing the stream are logged and not rethrown, so the caller
                // goes on with whatever CachedStream then holds.
                LoggerManager.Log.Error(e);
            }
        }

        public virtual void Upload(BrainTask task, string filename, int fileCount)
        {
            ValidateStream();
            var file = new System.IO.FileInfo(filename);
            // The file name and the count travel as headers, and the file content is the raw body.
            var request = new HttpRequest(HttpType.Post, BuildUri())
                .AddHeader("File-Name", file.Name)
                .AddHeader("File-Count", fileCount)
                .AddHeader("Connection", "keep-alive")
                .AddHeader("Content-Type", "application/octet-stream")
                .SetBody(file);
            var response = HttpClient.GetResponse(request, task, CachedStream, Configuration.Credentials);

            // Any status other than 200 or 201 raises an exception that carries the status and the
            // response body text.
            if (response.GetStatus() != 200 && response.GetStatus() != 201)
                throw new Exception("HTTP response invalid " + response.GetStatus() + " :\n" + response.GetBodyStr());
        }

        public virtual void TestUpload(BrainTask task, string test = "")
        {
            var testfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                "uploadtest" + test + ".trash");
            var file = new System.IO.FileInfo(testfile);
            // A missing file is created empty, so the test sends a zero-length body; a test value
            // of "2" gives uploadtest2.trash in the application base directory.
            if (!file.Exists) file.Create().Close();
            Upload(task, testfile, 1);
        }

        public virtual bool TestConnection(BrainTask task)
        {
            ValidateStream();
            var request = new HttpRequest(HttpType.Get, BuildUri())
                .AddHeader("Accept", "*/*")
                .AddHeader("Connection", "keep-alive");
            var response = HttpClient.GetResponse(request, task, CachedStream, Configuration.Credentials);
            var status = response.GetStatus();
            if (IsTestValid(status))
                return true;
            // Authentication failures throw InvalidCredentialException instead of returning false,
            // so callers can tell bad credentials from other server answers; any other code, such
            // as 500, is logged and gives false.
            switch (status)
            {
                case 401:
                    throw new InvalidCredentialException("401 Authentication required ?");
                case 403:
                    throw new InvalidCredentialException("403 Not Allowed");
                case 407:
                    throw new InvalidCredentialException("407 Proxy-Authentication required");
            }

            LoggerManager.Log.Debug($"Testing connection, HTTP response invalid :\n{response}");
            LoggerManager.Log.Trace($"Request was : {response.Origin}");
            return false;
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // Only the cached stream is released; the disposing flag is not consulted.
            CachedStream?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
