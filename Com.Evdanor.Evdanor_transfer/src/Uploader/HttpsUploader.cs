using System;
using Com.Evdanor.Evdanor_transfer.Network;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	/// <summary>
	/// Class that handles the HTTPS uploading.
	/// </summary>
	public class HttpsUploader:HttpUploader
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Com.Evdanor.Evdanor_transfer.Uploader.HttpsUploader"/> class.
		/// </summary>
		/// <param name="conf">Configuration used parameteris this IUploader.</param>
		public HttpsUploader (IServerConfiguration conf) : base (conf)
		{
		}

		/// <summary>
		/// Builds the URL from the configuration.
		/// </summary>
		/// <returns>A new string, conforming to the format scheme/host:port/path.</returns>
		protected override string BuildUri ()
		{
			Uri uri;

			uri = new Uri ("https://" + Configuration.UrlHost);
			return uri.AbsoluteUri;
		}

		/// <summary>
		/// This overriden method handles the relay test @see Com.Evdanor.Evdanor_transfer.Uploader.HttpUploader.Uploader()
		/// </summary>
		/// <param name="status">The last HTTP request status.</param>
		/// <returns>true if the request is accepted or denied due to authorization problems. false 
		/// if the uri seems to cause some problems.</returns>
		protected override bool IsTestValid (int status)
		{
			// Only these success statuses pass the test. 404 fails here, unlike in the Brain
			// variant.
			return status == 200 || status == 201 || status == 204;
		}
	}
}
