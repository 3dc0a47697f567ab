/*
 * Maps a ProxyManager's settings to the IProxyClient matching its ProxyType. The public method
 * logs the choice, then calls the overload with credentials when a user name is set and the one
 * without otherwise. Both overloads map None and Pac to DirectClient and build Redirect and Socks4
 * clients from host and port alone. They differ only in whether the Http, Https, Socks4A and
 * Socks5 clients receive credentials. An unlisted type throws.
 */
using System;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class ProxyClientFactory {
		/// <summary>
		/// Creates the IProxyClient object.
		/// </summary>
		/// <param name="proxy">The proxy settings.</param>
		/// <returns>IProxyClient</returns>

		public static IProxyClient CreateProxyClient(ProxyManager proxy)
		{
			// Only the user, host, port and type are logged at Debug. The fully serialized
			// settings go out at MegaTrace.
			if (proxy.ProxyType != ProxyType.None) {
				LoggerManager.Log.Debug("Creating proxy client : " + proxy.ProxyCredentials?.User + "@" + proxy.ProxyHost + ":" + proxy.ProxyPort + " (" + proxy.ProxyType + ")");
				LoggerManager.Log.Write(LoggerLevel.MegaTrace, "Full proxy data : " + ConfigurationManager.Serialize(proxy));
			} else {
				LoggerManager.Log.Debug("Creating direct connection :)");
			}
			// With ?., null credentials count the same as an empty user. In that case the password
			// is never read, and otherwise it is converted from SecurePassword to a plain string
			// here.
			return String.IsNullOrEmpty(proxy.ProxyCredentials?.User) ? CreateProxyClient(proxy.ProxyType, proxy.ProxyHost, proxy.ProxyPort)
				: CreateProxyClient(proxy.ProxyType, proxy.ProxyHost, proxy.ProxyPort, proxy.ProxyCredentials.User, proxy.ProxyCredentials.SecurePassword.ToUnsecureString());
		}


		private static IProxyClient CreateProxyClient(ProxyType type, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword) {
			switch (type) {
				case ProxyType.None:
					return new DirectClient();
				// A Pac setting is served by a direct connection here, exactly like None.
				case ProxyType.Pac:
					return new DirectClient();
				case ProxyType.Redirect:
					return new RedirectProxyClient(proxyHost, proxyPort);
				case ProxyType.Http:
					return new HttpProxyClient(proxyHost, proxyPort, proxyUsername, proxyPassword);
				case ProxyType.Https:
					return new HttpsProxyClient(proxyHost, proxyPort, proxyUsername, proxyPassword);
				case ProxyType.Socks4:
					return new Socks4ProxyClient(proxyHost, proxyPort);
				case ProxyType.Socks4A:
					// A Socks4A client receives the user name but no password.
					return new Socks4AProxyClient(proxyHost, proxyPort, proxyUsername);
				case ProxyType.Socks5:
					return new Socks5ProxyClient(proxyHost, proxyPort, proxyUsername, proxyPassword);
				default:
					throw new Exception(String.Format("Unknown proxy type {0}.", type));
			}
		}

		private static IProxyClient CreateProxyClient(ProxyType type, string proxyHost, int proxyPort) {
			switch (type) {
				case ProxyType.None:
					return new DirectClient();
				case ProxyType.Pac:
					return new DirectClient();
				case ProxyType.Redirect:
					return new RedirectProxyClient(proxyHost, proxyPort);
				case ProxyType.Http:
					return new HttpProxyClient(proxyHost, proxyPort);
				case ProxyType.Https:
					return new HttpsProxyClient(proxyHost, proxyPort);
				case ProxyType.Socks4:
					return new Socks4ProxyClient(proxyHost, proxyPort);
				case ProxyType.Socks4A:
					return new Socks4AProxyClient(proxyHost, proxyPort);
				case ProxyType.Socks5:
					return new Socks5ProxyClient(proxyHost, proxyPort);
				default:
					throw new Exception(String.Format("Unknown proxy type {0}.", type));
			}
		}
	}
}
