/*
 * Opens a TCP connection to a proxy and asks it to reach the configured server. The client
 * connects to the proxy's host and port, stores the configuration, then the proxy's
 * SendConnectionCmd performs the handshake. Any failure closes the partly opened client and is
 * rethrown as a ProxyException naming the target and the proxy.
 */
using System;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class ProxyConnector {
		public static ThrottledTcpClient GetClient(IConnectableProxy proxyConf, IServerConfiguration configuration) {
			if (String.IsNullOrEmpty(configuration.UrlHost))
				throw new ArgumentNullException("UrlHost");
			if (configuration.Port <= 0 || configuration.Port > 65535)
				throw new ArgumentOutOfRangeException("UrlHost", "port must be greater than zero and less than 65535");

			ThrottledTcpClient ret = null;
			try {
				ret = ThrottledTcpClient.GetTcpClient();
				ret.Connect(proxyConf.ProxyHost, proxyConf.ProxyPort, ThrottledTcpClient.DEFAULT_CONNECTION_TIMEOUT);
				ret.Configuration = configuration;
				// Configuration must be set before this call, because HttpProxyClient reads it for
				// its error messages. The destination goes through HttpTools.GetHost, which
				// brackets IPv6 hosts.
				proxyConf.SendConnectionCmd(ret, HttpTools.GetHost(configuration.UrlHost), configuration.Port);
				return ret;
			} catch (Exception err) {
				ret?.Close();
				throw new ProxyException(String.Format("Connection to host {0} on port {1} failed.\nUsing proxy type {2} {3}:{4}",
					configuration.UrlHost,
					configuration.Port,
					proxyConf.Type,
					proxyConf.ProxyHost,
					proxyConf.ProxyPort), err);
			}
		}
	}
}
