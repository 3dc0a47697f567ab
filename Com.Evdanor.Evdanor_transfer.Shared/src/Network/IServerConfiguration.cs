using System;
using System.Security;

using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
	/// <summary>
	/// All configuration required to communicate with a server
	/// </summary>
	public interface IServerConfiguration
	{
		/// <summary>
		/// Task controller for the work using this configuration; extensions on BrainTask accept
		/// null here.
		/// </summary>
		BrainTask Task { get; set; }

		/// <summary>
		/// Server credentials, if needed
		/// </summary>
		SecuredCredentials Credentials { get; set; }

		/// <summary>
		/// Server Protocol, enable validation of certificate
		/// </summary>
		ProtocolType Protocol { get; set; }
		
		/// <summary>
		/// Server Url
		/// </summary>
		string UrlHost { get; set; }

		/// <summary>
		/// Server port
		/// </summary>
		int Port { get; set; }

		/// <summary>
		/// BandWith to use
		/// </summary>
		int Bandwith { get; set; }

		/// <summary>
		/// Number of time allowed to start the response in ms
		/// </summary>
		int TimeOut { get; set; }

		/// <summary>
		/// Root SFtp directory (If empty will be replace by "./"
		/// </summary>
		string SftpDirectory { get; set; }

		/// <summary>
		/// Proxy used to connect to the server
		/// </summary>
		ProxyManager Proxy { get; set; }

		/// <summary>
		/// Sent bytes
		/// </summary>
		long Progress { get; set; }

		/// <summary>
		/// Unique guid, allow using the same configuration in many tasks
		/// </summary>
		Guid Guid { get; set; }
	}
}
