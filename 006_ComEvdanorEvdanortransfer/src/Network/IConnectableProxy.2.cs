namespace Com.Evdanor.Evdanor_transfer.Network
{
	/// <summary>
	/// Connectable proxy can send an HTTP CONNECT command 
	/// </summary>
	public interface IConnectableProxy : IProxyClient
	{
		/// <summary>
		/// Sends the CONNECT request for destHost:destPort over an existing client.
		/// </summary>
		void SendConnectionCmd( ThrottledTcpClient client , string destHost, int destPort);
	}
}
