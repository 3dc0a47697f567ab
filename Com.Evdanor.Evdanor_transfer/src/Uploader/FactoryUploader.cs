using System;
using Com.Evdanor.Evdanor_transfer.Network;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	/// <summary>
	/// Class that takes a *ConfigurationServer and constructs the corresponding uploader object.
	/// </summary>
	public class FactoryUploader: IUploaderFactory
	{

		/// <summary>
		/// Returns an uploader matching the configured protocol.
		/// </summary>
		/// <returns>A new IUploader object build using the correct IUploaderFactory subclass.</returns>
		/// <param name="conf">Configuration used to build the <tt>IUploader</tt>.</param>
		public IUploader MakeUploader(IServerConfiguration conf) 
		{
			// Each protocol maps to exactly one uploader. An unlisted value throws instead of
			// falling back, so a new ProtocolType needs its own case here.
			switch (conf.Protocol) {
			case ProtocolType.Http:
				return new HttpUploader(conf);
			case ProtocolType.Https:
				return new HttpsUploader(conf);
            case ProtocolType.HttpsUnsecure:
                return new HttpsEdgeUploader(conf);
            case ProtocolType.HttpsEvdanor:
				return new HttpsBrainUploader(conf);
			case ProtocolType.Sftp:
				return new SftpUploader(conf);
			case ProtocolType.SftpEvdanor:
				return new SftpBrainUploader(conf);
			default:
				throw new NotImplementedException("Type not implemented");
			}
		}

		/// <summary>
		/// Returns the extension to set to the software.
		/// </summary>
		/// <returns>The extension to set.</returns>
		/// <param name="conf">Configuration used.</param>
		public string GetZipExtension(IServerConfiguration conf)
		{
			// Only the two Brain protocols get "mac". Every other protocol, HttpsUnsecure and Sftp
			// included, gets "zip".
			switch (conf.Protocol) {
			case ProtocolType.HttpsEvdanor:
			case ProtocolType.SftpEvdanor:
				return "mac";
			default:
				return "zip";
			}
		}
	}
}
