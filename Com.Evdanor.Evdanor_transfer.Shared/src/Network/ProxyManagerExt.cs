/*
 * Extension methods that resolve a null ProxyManager to ProxyManager.SingleProxy and open a client
 * or a stream for an IServerConfiguration. GetTcpClient takes a client from the resolved manager
 * and connects it, where a timeout of 0 means ThrottledTcpClient.DEFAULT_CONNECTION_TIMEOUT.
 * Streams come from the static factory.
 */
using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class ProxyManagerExt {
		public static ProxyManager GetProxyManager(this ProxyManager self) {
			return self ?? ProxyManager.SingleProxy;
		}

		public static bool IsNullOrDefault(this ProxyManager self) {
			// A null manager counts as the default, because it is first resolved to SingleProxy.
			return self.GetProxyManager() == ProxyManager.SingleProxy;
		}

		public static ThrottledTcpClient GetTcpClient(this IServerConfiguration self, int connectionTimeout) {
			ThrottledTcpClient ret = null;
			try {
				ret = self.Proxy.GetProxyManager().Connect(self);
				if (connectionTimeout != 0) {
					ret.Connect(null, -1, connectionTimeout);
				} else {
					ret.Connect(null, -1, ThrottledTcpClient.DEFAULT_CONNECTION_TIMEOUT);
				}
			} catch (System.Exception ex) {
				// The partly connected client is closed before the error is wrapped.
				ret?.Close();
				throw new System.Exception("Failed getting a valid connection, see inner exception for more details", ex);
			}
			return ret;
		}


		public static ThrottledTcpClient GetTcpClient(this IServerConfiguration self) {
			return self.GetTcpClient(0);
		}

		/// <summary>
		/// This is a public static field, so replacing it changes every later GetStream call in the
		/// process.
		/// </summary>
		public static IStreamFactory factory = new StreamFactory();

		public static Stream GetStream(this IServerConfiguration self, int connectionTimeout) {
			return factory.GetStream(self, connectionTimeout);
		}

		public static Stream GetStream(this IServerConfiguration self) {
			return self.GetStream(0);
		}

	}
}
