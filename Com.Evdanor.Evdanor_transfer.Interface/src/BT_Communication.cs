using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Interface
{
    /// <summary>
    /// Client of the service's control API, on http://127.0.0.1:&lt;Port of configuration.json&gt;/.
    /// </summary>
    public static class BT_Communication
    {
        /// <summary>
        /// The service's own password until the interface sets another one.
        /// </summary>
        private static readonly SecureString Password = new SecureString();

        static BT_Communication()
        {
            Password.FromString(TransferManager.DefaultPassword);
        }

        /// <summary>
        /// Asks the service to test the server with the given proxy; 200 when it answered.
        /// </summary>
        public static HttpReader TestConfiguration(ServerConfigurationCommunication configuration)
        {
            return Post("/testServer", configuration);
        }

        /// <summary>
        /// Asks the service to start the Evdanor sign-up of the server; its body is the URL the
        /// user opens.
        /// </summary>
        public static HttpReader GetCertificate(ServerConfigurationCommunication configuration)
        {
            return Post("/evdanorAuth", configuration);
        }

        /// <summary>
        /// The body is the configuration's JSON in UTF-8, encrypted for the service, and the
        /// evdanor-transfer header carries the authentication challenge. Passwords go as plain
        /// ${...}: the service runs as another user, who cannot read them protected for this one.
        /// </summary>
        private static HttpReader Post(string function, ServerConfigurationCommunication configuration)
        {
            string staticJson = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, TransferManager.DefaultStaticJsonFile);
            ServiceSettings settings = FileTools.CheckFile(staticJson) ? ConfigurationManager.LoadFrom<ServiceSettings>(staticJson) : new ServiceSettings();

            string json;
            try
            {
                SecuredCredentials.OutputSecured = false;
                json = ConfigurationManager.Serialize(configuration);
            }
            finally
            {
                SecuredCredentials.OutputSecured = true;
            }
            byte[] body = CryptoManager.EncryptWithPublic(Encoding.UTF8.GetBytes(json));
            using (var client = new TcpClient("127.0.0.1", settings.port))
            {
                return new HttpRequest(HttpType.Post, $"http://127.0.0.1:{settings.port}{function}")
                    .AddHeader("evdanor-transfer", AuthenticationChallenge.GenerateAuthenticationChallenge(Password))
                    .SetBody(body)
                    .GetResponse(client.GetStream());
            }
        }
    }
}
