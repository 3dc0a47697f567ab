using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Network
{
	/// <summary>
	/// Allow to open a sendable stream form a server configuration
	/// </summary>
	public interface IStreamFactory
	{
		/// <summary>
		/// Open a stream ready to send data
		/// </summary>
		/// <param name="configuration">Server configuration</param>
		/// <param name="connectionTimeout">Timeout</param>
		/// <returns>An open stream</returns>
		Stream GetStream( IServerConfiguration configuration , int connectionTimeout );
	}
}
