using System.Net.Sockets;

namespace Com.Evdanor.Evdanor_transfer.Network
{
	/// <summary>
	/// Client used to create TCP Tunnel through a proxy
	/// </summary>
	public interface IProxyClient
	{
		/// <summary>
		/// Host and port of the proxy itself, not of the destination server.
		/// </summary>
		string ProxyHost { get; set; }
		int ProxyPort { get; set; }

		/// <summary>
		/// Proxy type (Socks4, Socks5, Http or None )
		/// </summary>
		ProxyType Type { get; }

		/// <summary>
		/// Create one connection from a server configuration, the connection is open
		/// </summary>
		/// <param name="configuration">Destination server the proxy should proxy</param>
		/// <returns>An opened connection</returns>
		ThrottledTcpClient CreateConnection(IServerConfiguration configuration);
	}
}
