namespace Com.Evdanor.Evdanor_transfer.Network {
	/// <summary>
	/// The interface for Proxy objects that can establish connection to
	/// </summary>
	public interface IConnectableProxy : IProxyClient {
		/// <summary>
		/// Creates the tcp client.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns></returns>
		ThrottledTcpClient CreateConnection(IServerConfiguration configuration);

		/// <summary>
		/// Sends the connection command.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="destHost">The dest host.</param>
		/// <param name="destPort">The dest port.</param>
		void SendConnectionCmd(ThrottledTcpClient client, string destHost, int destPort);
	}
}
