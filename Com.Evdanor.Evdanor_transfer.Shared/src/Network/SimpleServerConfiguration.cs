/*
 * A plain IServerConfiguration with settable properties, as built by HttpTools.GetConfiguration.
 */
using System;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public class SimpleServerConfiguration : IServerConfiguration {
		private BrainTask _internalTask;
		public BrainTask Task {
			get {
				// The first read creates a child named SimplePlaceHolder under BrainTask.Root.
				// Setting null makes the next read create a new one.
				return _internalTask ?? (_internalTask = BrainTask.Root.AddBrainTask("SimplePlaceHolder"));
			}
			set {
				_internalTask = value;
			}
		}

		public SecuredCredentials Credentials { get; set; }
		public ProtocolType Protocol { get; set; }
		public string UrlHost { get; set; }
		public int Port { get; set; }
		public int Bandwith { get; set; }
		public int TimeOut { get; set; }
		public ProxyManager Proxy { get; set; }
		public long Progress { get; set; }
		public Guid Guid { get; set; }
		public string SftpDirectory { get; set; }
	}
}
