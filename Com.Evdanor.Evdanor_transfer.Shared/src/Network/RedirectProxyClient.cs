/*
 * Proxy client of type Redirect. ProxyConnector opens the TCP link straight to ProxyHost and
 * ProxyPort, and no handshake follows because SendConnectionCmd does nothing.
 */
namespace Com.Evdanor.Evdanor_transfer.Network {
	public class RedirectProxyClient : IConnectableProxy {
		#region IProxyClient Members

		public ProxyType Type {
			get {
				return ProxyType.Redirect;
			}
		}

		public string ProxyHost { get; set; }

		public int ProxyPort { get; set; }

		public RedirectProxyClient(string host, int port) {
			ProxyHost = host;
			ProxyPort = port;
		}

		public ThrottledTcpClient CreateConnection(IServerConfiguration configuration) {
			return ProxyConnector.GetClient(this, configuration);
		}

		public void SendConnectionCmd(ThrottledTcpClient client, string destHost, int destPort) {
		}
		#endregion
	}
}
