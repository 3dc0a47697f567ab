using System.ComponentModel;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;

namespace Com.Evdanor.Evdanor_transfer.Interface.ViewModel
{
    /// <summary>
    /// Edits one server of the configuration. The server's own changes (a Protocol change also
    /// moves a default Port) are passed on to the view until Close.
    /// </summary>
    public class ServerViewModel : INotifyPropertyChanged
    {
        private readonly Server _server;

        public event PropertyChangedEventHandler PropertyChanged;

        public ServerViewModel(Server server)
        {
            _server = server;
            _server.PropertyChanged += ServerChanged;
        }

        private void ServerChanged(object from, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        private void FirePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void Close()
        {
            _server.PropertyChanged -= ServerChanged;
        }

        public Server GetServer()
        {
            return _server;
        }

        /// <summary>
        /// False while a test or a sign-up of this server is running.
        /// </summary>
        public bool CanTest { get; set; } = true;

        public ProtocolType Protocol
        {
            get => _server.Protocol;
            set => _server.Protocol = value;
        }

        /// <summary>
        /// The address as typed; the server resolves Evdanor host names itself.
        /// </summary>
        public string RealUrl
        {
            get => _server.RealUrl;
            set
            {
                _server.RealUrl = value;
                FirePropertyChanged("RealUrl");
            }
        }

        public int Port
        {
            get => _server.Port;
            set => _server.Port = value;
        }

        public string SftpDirectory
        {
            get => _server.SftpDirectory;
            set => _server.SftpDirectory = value;
        }

        public SecuredCredentials Credentials => _server.Credentials;

        /// <summary>
        /// A server that the authentication manager does not know is not configured.
        /// </summary>
        public BrainAuthStatus GetAuthStatus()
        {
            return EvdanorAuthManager.Singleton?.GetAuthentificationStatus(_server.Guid) ?? BrainAuthStatus.NotConfigured;
        }

        /// <summary>
        /// "user@productName" once the server is configured, as the service answers it; "" before.
        /// </summary>
        public string GetEvdanorServerData()
        {
            if (GetAuthStatus() != BrainAuthStatus.Configured)
                return "";
            SsoJson data = EvdanorAuthManager.Singleton.GetProductInfo(_server.Guid);
            if (data == null)
                return "";
            return data.User.Substring(0, data.User.IndexOf('@')) + "@" + data.ProductName;
        }
    }
}
