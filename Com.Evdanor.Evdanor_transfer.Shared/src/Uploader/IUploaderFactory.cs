/*
 * Builds an uploader for a server configuration and reports a zip file extension for that
 * configuration.
 */
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	public interface IUploaderFactory
	{
		IUploader MakeUploader( IServerConfiguration conf);
		string GetZipExtension(IServerConfiguration conf);
	}
}
