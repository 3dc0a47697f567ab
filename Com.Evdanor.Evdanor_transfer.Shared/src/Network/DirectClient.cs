/*
 * Represents a connection without a proxy: it reports ProxyType.None and hands connection creation
 * straight to ThrottledTcpClient.GetTcpClient with the server configuration.
 */
namespace Com.Evdanor.Evdanor_transfer.Network {
	/// <summary>
	/// Class that represents direct connection (no proxy)
	/// </summary>
	public class DirectClient : IProxyClient{

		#region IProxyClient Members

		public string ProxyHost { get; set; }

		public int ProxyPort { get; set; }

		public ProxyType Type {
			get {
				return ProxyType.None;
			}
		}
		
		public ThrottledTcpClient CreateConnection(IServerConfiguration configuration) {
			return ThrottledTcpClient.GetTcpClient(configuration);
		}

		#endregion
	}
}
