using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	/// <summary>
	/// Class that handles the HTTP uploading for evdaNor v2.6.
	/// </summary>
	public class HttpsBrainUploader: HttpsUploader
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Com.Evdanor.Evdanor_transfer.Uploader.HttpsBrainUploader"/> class.
		/// </summary>
		/// <param name="conf">Configuration used parameteris this IUploader.</param>
		public HttpsBrainUploader (IServerConfiguration conf) : base (conf)
		{
		}

		/// <summary>
		/// This overriden method handles the relay test @see Com.Evdanor.Evdanor_transfer.Uploader.HttpUploader.Uploader()
		/// </summary>
		/// <param name="status">The last HTTP request status.</param>
		/// <returns>true if the request is accepted or denied due to authorization problems. false 
		/// if the uri seems to cause some problems.</returns>
		protected override bool IsTestValid (int status)
		{
			// 404 is also accepted here, on top of 200, 201 and 204.
			return status == 200 || status == 201 || status == 204 || status == 404;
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
			// Three retries after the first attempt, so at most four requests.
			Upload (task, filename, fileCount, 3);
		}

		private void Upload (BrainTask task, string filename, int fileCount, int remainingTry) {
			var fileInfo = new FileInfo (filename);

			ValidateStream ();
			var productInfo = EvdanorAuthManager.Singleton.GetProductInfo (Configuration.Guid);
			var url = "https://" + Configuration.UrlHost + "/upload/" + productInfo.ProductId;
			if (Configuration.UrlHost.StartsWith ("transfer.")) {
				url = "https://" + Configuration.UrlHost + "/" + productInfo.ProductId + "/upload";
			}
			var response = new HttpRequest(HttpType.Post, url)
                .AddHeader("File-Name", fileInfo.Name)
                .AddHeader("File-Count", fileCount)
                .AddHeader("Connection", "keep-alive")
                .AddHeader("Content-Type", "application/octet-stream")
                .SetBody(fileInfo)
                .GetResponse(CachedStream, task, true, null);
			var status = response.GetStatus();
			if (status != 200 && status != 201) {
				// Only 503 is retried. Other failures, and a 503 with no tries left, throw.
				if (status == 503 && remainingTry > 0) {
					int retryDelay; // Seconds to wait
					// retry-after is read as whole seconds. A missing or non-integer value, such
					// as an HTTP date, falls back to 3 seconds.
					if (!int.TryParse(response.GetHeaderValue("retry-after"), out retryDelay)) {
						retryDelay = 3;
					}
					BrainTask.Root.Wait(new TimeSpan(0, 0, retryDelay));
					LoggerManager.Log.Info("Retrying a request");
					// Each retry runs ValidateStream and the product lookup again, and sends the
					// whole file again from the start.
					Upload(task, filename, fileCount, remainingTry - 1);
				} else {
					throw new Exception("HTTPS response invalid " + 
						status.ToString () + " :\n" + response.GetBodyStr ());
				}
			}
		}
	}
}
