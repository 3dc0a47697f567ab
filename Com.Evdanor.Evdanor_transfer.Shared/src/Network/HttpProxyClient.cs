/*
 * Tunnels a connection through an HTTP proxy with the CONNECT method. CreateConnection passes this
 * object to ProxyConnector.GetClient, which opens the TCP link to the proxy and then calls
 * SendConnectionCmd. That call stores the client in _tcpClient, which GetStream reads, so the
 * handshake can only run after it. A reply other than 200 is logged and raised as a
 * ProxyException. When a username is set, authentication is negotiated before the reply is read.
 */
using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public class HttpProxyClient : IConnectableProxy {
		#region Constructors

		/// <summary>
		/// Rejects an empty host and any port outside 1 to 65535. The credentials are stored as
		/// given and are only used when the username is non-empty.
		/// </summary>
		public HttpProxyClient(
			string proxyHost,
			int proxyPort,
			string proxyUsername,
			string proxyPassword) {
			if (String.IsNullOrEmpty(proxyHost))
				throw new ArgumentNullException("proxyHost");
			if (proxyPort <= 0 || proxyPort > 65535)
				throw new ArgumentOutOfRangeException("proxyPort", "port must be greater than zero and less than 65535");

			_proxyHost = proxyHost;
			_proxyPort = proxyPort;
			_proxyUsername = proxyUsername;
			_proxyPassword = proxyPassword;
		}

		/// <summary>
		/// With no credentials, SendConnectionCommand sends the CONNECT request without
		/// authentication.
		/// </summary>
		public HttpProxyClient(string proxyHost, int proxyPort) {
			if (String.IsNullOrEmpty(proxyHost))
				throw new ArgumentNullException("proxyHost");
			if (proxyPort <= 0 || proxyPort > 65535)
				throw new ArgumentOutOfRangeException("proxyPort", "port must be greater than zero and less than 65535");

			_proxyHost = proxyHost;
			_proxyPort = proxyPort;
		}

		#endregion

		#region Fields

		private string _proxyHost;
		private int _proxyPort;
		private readonly string _proxyUsername;
		private readonly string _proxyPassword;

		#endregion

		#region Properties

		public string ProxyHost {
			get {
				return _proxyHost;
			}
			set {
				_proxyHost = value;
			}
		}

		public int ProxyPort {
			get {
				return _proxyPort;
			}
			set {
				_proxyPort = value;
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Stays null until SendConnectionCmd assigns it. GetStream is virtual, so a derived class
		/// can return a different stream over the same client.
		/// </summary>
		protected ThrottledTcpClient _tcpClient = null;

		protected virtual Stream GetStream() {
			return _tcpClient.GetStream();
		}


		public ThrottledTcpClient CreateConnection(IServerConfiguration configuration) {
			return ProxyConnector.GetClient(this, configuration);
		}

		/// <summary>
		/// The client must be stored first, because SendConnectionCommand reads its stream and, on
		/// failure, its Configuration, which ProxyConnector sets before this call.
		/// </summary>
		public void SendConnectionCmd(ThrottledTcpClient client, string destHost, int destPort) {
			_tcpClient = client;
			SendConnectionCommand(destHost, destPort);
		}

		/// <summary>
		/// Send HTTP CONNECT command to proxy server
		/// </summary>
		private void SendConnectionCommand(string host, int port) {
			// Send connect command to HTTP proxy
			var stream = GetStream();

			// The CONNECT target is host:port, for example files.acme.example:443.
			var request = new HttpRequest(HttpType.Connect, String.Format("{0}:{1}", host, port));

			HttpReader reader;
			if (!String.IsNullOrEmpty(_proxyUsername))
			{
				// The credentials are built with an empty string as their first argument.
				// NegotiateAuthentication then returns the reader for the final reply.
				reader = request.NegotiateAuthentication(new SecuredCredentials("", _proxyUsername, _proxyPassword), stream);
			}
			else
			{
				reader = request.GetResponse(stream);
			}
			

			// Evaluate response

			var status = reader.GetStatus();
			var statusMessage = reader.GetStatusMessage();

			// Status 0 is reported as an unrecognised reply and 502 gets a gateway hint. Any other
			// code is quoted together with its status message.
			if (status != 200) {
				LoggerManager.Log.Warning(reader.ToString());
				string message;
				switch (status) {
					case 0:
						message = String.Format(
							"Proxy destination {0} on port {1} failed to return a recognized HTTP response code.  Server response: {2}",
							_tcpClient.Configuration.UrlHost, _tcpClient.Configuration.Port, statusMessage);
						break;
					case 502:
						message = String.Format(
							"Proxy destination {0} on port {1}  responded with a 502 code - Bad Gateway.  If you are connecting to a Microsoft ISA destination please refer to knowledge based article Q283284 for more information.  Server response: {2}",
							_tcpClient.Configuration.UrlHost, _tcpClient.Configuration.Port, statusMessage);
						break;
					default:
						message = String.Format("Proxy destination {0} on port {1}  responded with a {2} code - {3}",
							_tcpClient.Configuration.UrlHost, _tcpClient.Configuration.Port,
							status, statusMessage);
						break;
				}
				throw new ProxyException(message);
			}
		}
		#endregion
		#region IProxyClient Members

		/// <summary>
		/// Virtual so that a derived client can report its own ProxyType.
		/// </summary>
		public virtual ProxyType Type {
			get {
				return ProxyType.Http;
			}
		}

		#endregion
	}
}
