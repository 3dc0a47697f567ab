using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using System.Threading.Tasks;

namespace Com.Evdanor.Evdanor_transfer.Core.InterProcess
{
    /// <summary>
    /// Carries a server and its proxy choice so the connection can be tested with that proxy.
    /// </summary>
    public class ServerConfigurationCommunication
    {
        public Server Server;

        private ProxyManager _internal;
        public ProxyManager Proxy
        {
            get
            {
                return _internal.GetProxyManager();
            }
            set
            {
                // Assigning null is ignored, so the previously stored proxy is kept.
                if (value != null)
                {
                    _internal = value;
                }
            }
        }

        public ServerConfigurationCommunication()
        { }

        public ServerConfigurationCommunication(Server server, ProxyManager proxy)
        {
            this.Server = server;
            this.Proxy = proxy;
        }

        /// <summary>
        /// Test connection to current server.
        /// </summary>
        /// <exception cref="ConfigurationException">
        /// When the server don't has a currect configuration argument such as servername or protocol
        /// </exception>
        /// <exception cref="Com.Evdanor.Evdanor_transfer.Network.ConnectionError">
        /// When a connection problem occur
        /// </exception>
        public void Test()
        {
            // Copies the stored proxy onto Server before the uploader is built, so the test
            // connection goes through it.
            this.ActiveInternalProxy();
            // Falls back to the root task when the server has none; the test then runs as a child
            // task named "Upload Tester".
            BrainTask parentTask = Server.Task ?? BrainTask.Root;
            // The uploader is disposed when the test ends, even when TestUpload throws.
            using (IUploader uploader = UploaderManager.Factory.MakeUploader(Server))
            {
                uploader.TestUpload(parentTask.AddBrainTask("Upload Tester"), "");
            }
        }

        /// <summary>
        /// Set the configuration to fit with the new proxy
        /// </summary>
        public void ActiveInternalProxy()
        { Server.Proxy = _internal; }
    }
}
