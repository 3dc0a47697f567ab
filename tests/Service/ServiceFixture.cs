using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Service;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The service starts once per process (OnStop stops BrainTask.Root): its tests share it.
    /// </summary>
    [Xunit.CollectionDefinition("Service")]
    public class ServiceCollection : Xunit.ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The service started through its own OnStart in the tests' program folder, on its own port,
    /// and stopped through OnStop; Call is a control API client as the interface builds one.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// EVDANOR_TEST_PORT lets two checkouts run their tests side by side.
        /// </summary>
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("EVDANOR_TEST_PORT") ?? "14288");
        public static readonly string Folder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public static readonly string ConfigFile = Path.Combine(Folder, TransferManager.DefaultJsonFile);

        private class HostedService : EvdanorTransfer
        {
            public void Begin() => OnStart(new string[0]);
            public void End() => OnStop();
        }

        private readonly HostedService _service = new HostedService();

        public ServiceFixture()
        {
            File.Delete(ConfigFile);
            new ServiceSettings { port = Port }.SaveTo(Path.Combine(Folder, TransferManager.DefaultStaticJsonFile));
            _service.Begin();
            // The listener starts on its own task: wait until it accepts.
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) { }
                    break;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        public void Dispose()
        {
            _service.End();
        }

        public static SecureString Secure(string password)
        {
            var secure = new SecureString();
            secure.FromString(password);
            return secure;
        }

        /// <summary>
        /// Sends one request; a challenge is made with the given password, a POST body is encrypted
        /// for the service.
        /// </summary>
        public static HttpResponse Call(HttpType type, string path, string body = null, string password = null, bool encrypt = true)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var request = new HttpRequest(type, $"http://127.0.0.1:{Port}{path}");
                if (password != null)
                    request.AddHeader("evdanor-transfer", AuthenticationChallenge.GenerateAuthenticationChallenge(Secure(password)));
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.SetBody(encrypt ? CryptoManager.EncryptWithPublic(bytes) : bytes);
                }
                return request.GetResponse(client.GetStream());
            }
        }
    }
}
