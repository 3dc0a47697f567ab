/*
 * Builds the interface's view models over real core objects and checks that their setters write
 * through to those objects. The tests record PropertyChanged names in a list to check which
 * notifications are raised and in what order. A transfer manager is created over a new temporary
 * path for each test. One test adds an entry to the process-wide EvdanorAuthManager singleton and
 * removes it again before the test ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Interface.ViewModel;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The interface's view models on real core objects. FilesUploader keeps its proxy in the
    /// process-wide ProxyManager.SingleProxy: the proxy test puts its own there and restores it.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// A server as the configuration file gives it, not registered with the running servers.
        /// </summary>
        private static Server LoadServer(string protocol, int port)
        {
            // Only GUID, Protocol and Port are set. Each call gets a new GUID, so two loaded
            // servers never share an id.
            return JsonConvert.DeserializeObject<Server>($"{{\"GUID\":\"{Guid.NewGuid()}\",\"Protocol\":\"{protocol}\",\"Port\":{port}}}");
        }

        private static TransferManager NewTransferManager()
        {
            // The same random path is passed as both of the manager's folders.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            return new TransferManager(dir, dir);
        }

        [Fact]
        public void ProxyTypeMapsToTheProxyManagerAndPacKeepsItsOwnAddressAndUser()
        {
            var saved = ProxyManager.SingleProxy;
            try
            {
                var manager = NewTransferManager();
                manager.FileUploader.Proxy = new ProxyManager("proxy.local", 3128, ProxyType.Http);
                var viewModel = new GeneralConfigViewModel(manager);
                var changes = new List<string>();
                viewModel.PropertyChanged += (from, args) => changes.Add(args.PropertyName);
                Assert.Equal(ProxyTypeInterface.Http, viewModel.Proxy);

                // Each interface value maps to the ProxyType of the same name, except Redirection,
                // which maps to Redirect. Reading the view model back returns the value that was
                // set.
                foreach (ProxyTypeInterface type in Enum.GetValues(typeof(ProxyTypeInterface)))
                {
                    viewModel.Proxy = type;
                    Assert.Equal(type == ProxyTypeInterface.Redirection ? "Redirect" : type.ToString(), manager.FileUploader.Proxy.ProxyType.ToString());
                    Assert.Equal(type, viewModel.Proxy);
                }
                Assert.Contains("ProxyType", changes);

                // Under Socks5, the address and user go to the uploader's proxy. Under Pac, they
                // go to PacProxyUrl and PacUser and leave the proxy's host and user as they were.
                viewModel.Proxy = ProxyTypeInterface.Socks5;
                viewModel.ProxyAddress = "10.0.0.1";
                viewModel.ProxyUser = "bob";
                viewModel.Proxy = ProxyTypeInterface.Pac;
                viewModel.ProxyAddress = "http://10.0.0.2/proxy.pac";
                viewModel.ProxyUser = "pac";
                Assert.Equal("10.0.0.1", manager.FileUploader.Proxy.ProxyHost);
                Assert.Equal("bob", manager.FileUploader.Proxy.ProxyCredentials.User);
                Assert.Equal("http://10.0.0.2/proxy.pac", manager.FileUploader.PacProxyUrl);
                Assert.Equal("pac", manager.FileUploader.PacUser.User);
                // Clears the PAC user that was set above.
                manager.FileUploader.PacUser = null;
            }
            finally
            {
                ProxyManager.SingleProxy = saved;
            }
        }

        [Fact]
        public void CompressionAndBandwithWriteTheUploader()
        {
            var manager = NewTransferManager();
            // A nonzero bandwidth makes the view model report throttling as on.
            manager.FileUploader.Bandwith = 100;
            var viewModel = new GeneralConfigViewModel(manager);
            var changes = new List<string>();
            viewModel.PropertyChanged += (from, args) => changes.Add(args.PropertyName);

            viewModel.Compression = true;
            viewModel.CompressionMultiple = true;
            Assert.True(manager.FileUploader.CompressMultiple);
            // Turning compression off also makes CompressionMultiple read false.
            viewModel.Compression = false;
            Assert.False(manager.FileUploader.Compress);
            Assert.False(viewModel.CompressionMultiple);

            Assert.True(viewModel.BandwithThrottled);
            viewModel.BandwithThrottled = false;
            Assert.Equal(0, manager.FileUploader.Bandwith);
            // Exactly one notification per setter call, in call order. Turning compression off
            // raises only "Compression".
            Assert.Equal(new[] { "Compression", "CompressionMultiple", "Compression", "BandwithThrottled" }, changes);
        }

        [Fact]
        public void BuildSelectsTheChosenServersOrNoneWhenSendingToAll()
        {
            // Two servers alike except for their GUIDs, so selection can only go by id.
            var servers = new List<Server> { LoadServer("https", 443), LoadServer("https", 443) };

            var chosen = new ObservableCollection<SelectedServerModels>();
            // Build fills the collection in the order of the server list, and marks only the
            // servers whose GUID is in the list. With a null list, all servers appear and none is
            // marked.
            SelectedServerModels.Build(ref chosen, servers, new List<Guid> { servers[1].Guid });
            Assert.Equal(servers.Select(s => s.Guid), chosen.Select(m => m.Id));
            Assert.Equal(new[] { false, true }, chosen.Select(m => m.IsSelected));

            var all = new ObservableCollection<SelectedServerModels>();
            SelectedServerModels.Build(ref all, servers, null);
            Assert.Equal(2, all.Count);
            Assert.DoesNotContain(all, m => m.IsSelected);
        }

        [Fact]
        public void ServerViewModelEditsTheServerAndStopsForwardingOnceClosed()
        {
            var server = LoadServer("sftp", 22);
            var viewModel = new ServerViewModel(server);
            var changes = new List<string>();
            viewModel.PropertyChanged += (from, args) => changes.Add(args.PropertyName);

            // Switching to Https also sets the port to 443. "Port" is raised before "Protocol".
            viewModel.Protocol = ProtocolType.Https;
            Assert.Equal(ProtocolType.Https, server.Protocol);
            Assert.Equal(443, viewModel.Port);
            Assert.Equal(new[] { "Port", "Protocol" }, changes);

            // Credential edits reach the server's own Credentials, since GetServer returns the
            // same instance.
            viewModel.Credentials.User = "alice";
            viewModel.Credentials.SetPassword("secret");
            Assert.Equal("alice", server.Credentials.User);
            Assert.Same(server, viewModel.GetServer());

            // After Close, a change made directly on the server raises no notification, so the
            // count stays at 2.
            viewModel.Close();
            server.Protocol = ProtocolType.Sftp;
            Assert.Equal(2, changes.Count);
        }

        [Fact]
        public void EvdanorServerDataIsUserAtProductOnceConfigured()
        {
            // The singleton is process-wide and is enabled only if no earlier code has done it.
            if (EvdanorAuthManager.Singleton == null)
                EvdanorAuthManager.EnableAuthentication();
            var generator = new RsaKeyPairGenerator();
            // A 512-bit RSA key pair for the auth entry added below.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 512));
            var configured = LoadServer("httpsEvdanor", 443);
            EvdanorAuthManager.Singleton.Add(configured.Guid, new SsoJson { User = "alice@corp.example", ProductName = "acme" }, "", generator.GenerateKeyPair());

            var viewModel = new ServerViewModel(configured);
            Assert.Equal(BrainAuthStatus.Configured, viewModel.GetAuthStatus());
            // The server data joins the part of the user before "@" with the product name.
            Assert.Equal("alice@acme", viewModel.GetEvdanorServerData());
            // Removes the entry so that the shared singleton keeps nothing from this test.
            EvdanorAuthManager.Singleton.Delete(configured.Guid);

            var fresh = new ServerViewModel(LoadServer("httpsEvdanor", 443));
            Assert.Equal(BrainAuthStatus.NotConfigured, fresh.GetAuthStatus());
            // A server with no auth entry reads as not configured, with empty server data.
            Assert.Equal("", fresh.GetEvdanorServerData());
        }
    }
}
