using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	/// <summary>
	/// Class that handles the HTTPS uploading to evdanor solutions edge.
	/// </summary>
	public class HttpsEdgeUploader : HttpsUploader
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Com.Evdanor.Evdanor_transfer.Uploader.HttpsEdgeUploader"/> class.
		/// </summary>
		/// <param name="conf">Configuration used parameteris this IUploader.</param>
		public HttpsEdgeUploader (IServerConfiguration conf) : base (conf)
		{
		}

        /// <summary>
        /// Uploads the Zip using this processor.
        /// </summary>
        /// <param name="task">Task that is used for progress handling.</param>
        /// <param name="filename">Name of the zip.</param>
        /// <param name="fileCount">Number of files in the archive. 1 if it is not an archive.</param>
        /// <exception cref="System.Exception">If something went wrong in the execution.</exception>
		public override void Upload(BrainTask task, string filename, int fileCount)
		{
			int status;
			HttpReader response;

			// Called before CachedStream is handed to the request below.
			ValidateStream ();
			var fileInfo = new FileInfo (filename);
            // Posts to the bare host URI from BuildUri. File-Name carries only the last part of
            // filename, without its directory.
            response = HttpClient.GetResponse(new HttpRequest(HttpType.Post, BuildUri())
                .AddHeader("File-Name", fileInfo.Name)
                .AddHeader("File-Count", fileCount)
                .AddHeader("Connection", "keep-alive")
                .AddHeader("Content-Type", "text/plain")
                .SetBody(fileInfo), task, CachedStream, Configuration.Credentials);
            status = response.GetStatus();
            // Only 200 and 201 count as success. Any other status, 204 or 503 included, throws
            // with the response body, and this uploader never retries.
            if (status != 200 && status != 201) {    
				throw new Exception ("HTTP response invalid " +
					status.ToString () + " :\n" + response.GetBodyStr ());
			}
		}
	}
}
