/*
 * Holds the proxy settings (type, host, port and credentials), which map to JSON properties, and
 * turns them into a proxy client that opens connections. Every property setter marks the settings
 * as changed, and Connect builds a new client through ProxyClientFactory while that flag is set or
 * when no client exists yet. When a PAC script is loaded and the configuration's proxy is a
 * default PAC entry, Connect resolves a concrete proxy from the script instead. Dispose releases
 * the credentials.
 */
#region

#region

using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network.Pac;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

#endregion

#endregion

namespace Com.Evdanor.Evdanor_transfer.Network
{
    public class ProxyManager : IDisposable
    {
        private IProxyClient _proxy;
        /// <summary>
        /// Set to true by every setter and by the constructor, and read by Connect to decide
        /// whether to recreate _proxy.
        /// </summary>
        private bool _hasChanged;

        [JsonProperty("ProxyType"), DefaultValue(ProxyType.None)]
        public ProxyType ProxyType
        {
            get { return _proxyType; }
            set
            {
                _proxyType = value;
                _hasChanged = true;
            }
        }

        [JsonProperty("ProxyAdress"), DefaultValue("127.0.0.1")]
        public string ProxyHost
        {
            get { return _proxyHost; }
            set
            {
                _proxyHost = value;
                // Drops everything from the first slash, so "proxy.local/path" becomes
                // "proxy.local".
                var idx = _proxyHost.IndexOf("/");
                if (idx != -1)
                {
                    _proxyHost = _proxyHost.Substring(0, idx);
                }
                _hasChanged = true;
            }
        }

        [JsonProperty("ProxyPort"), DefaultValue(9050)]
        public int ProxyPort
        {
            get { return _proxyPort; }
            set {
                _proxyPort = value;
                _hasChanged = true;
            }
        }

        [JsonProperty("ProxyCredentials")]
        public SecuredCredentials ProxyCredentials
        {
            get { return _proxyCredentials; }
            set
            {
                _proxyCredentials = value;
                _hasChanged = true;
            }
        }

        #region Memebers
        private ProxyType _proxyType;
        private string _proxyHost;
        private int _proxyPort;
        /// <summary>
        /// The constructor replaces this initial value with empty credentials.
        /// </summary>
        private SecuredCredentials _proxyCredentials = new SecuredCredentials(".", "", "");
        #endregion

        public ProxyManager(string host, int port, ProxyType type)
        {
            // Assigning through the properties applies the host trimming and sets the change flag.
            this.ProxyType = type;
            ProxyHost = host;
            ProxyPort = port;
            this.ProxyCredentials = new SecuredCredentials("", "", "");
            _hasChanged = true;
        }

        public void Setup(ProxyType type,string host,int port)
        {
            this.ProxyType = type;
            ProxyHost = host;
            ProxyPort = port;
        }
        public ThrottledTcpClient Connect(IServerConfiguration configuration)
        {


            // This branch runs only when a PAC script is loaded and the configuration's proxy
            // manager is of PAC type and still default.
            if (PacParser.PacEcmaScript != null && (configuration.Proxy.GetProxyManager().ProxyType == ProxyType.Pac && configuration.Proxy.IsNullOrDefault()))
            {               
                // Replaces the configuration's proxy with the one chosen from the PAC script. The
                // new manager's own client is then built and cached on that manager rather than on
                // this one.
                configuration.Proxy = PacParser.GetProxyFromConfig(configuration);
                configuration.Proxy._proxy = ProxyClientFactory.CreateProxyClient(configuration.Proxy);
                return configuration.Proxy._proxy.CreateConnection(configuration);
            }
            else
            {
                if (_hasChanged || _proxy == null)
                {
                    _proxy = ProxyClientFactory.CreateProxyClient(this);
                }
                return _proxy.CreateConnection(configuration);
            }
        }
        public static ProxyManager SingleProxy = new ProxyManager("127.0.0.1", 999, ProxyType.None);
        protected virtual void Dispose(bool disposing)
        {
            // The null-conditional call plus clearing the field makes a second Dispose call do
            // nothing.
            _proxyCredentials?.Dispose();
            _proxyCredentials = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
