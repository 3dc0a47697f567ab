using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Network.Pac;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using ProtocolType = Com.Evdanor.Evdanor_transfer.Network.ProtocolType;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The PAC script: its helper functions, and the proxy it picks for each URL.
    /// </summary>
    public class PacTests
    {
        /// <summary>
        /// The configuration file's Pac proxy: the uploader's start downloads proxy.pac, which sends
        /// localhost through tinyproxy and 127.0.0.1 DIRECT.
        /// </summary>
        [Fact]
        public void PacFromTheConfigurationFilePicksTheProxyPerUrl()
        {
            ProxyManager before = ProxyManager.SingleProxy;
            // Reading the configuration fills the shared proxy in place: this test gives it one of its own.
            ProxyManager.SingleProxy = new ProxyManager("127.0.0.1", 999, ProxyType.None);
            var uploader = ConfigurationManager.Deserialize<FilesUploader>(@"{ ""Proxy"": { ""ProxyType"": ""pac"" },
                ""PacProxyURL"": ""http://127.0.0.1:" + Peers.PacServer + @"/proxy.pac"" }");
            uploader.SetValue(BrainTask.Root.AddBrainTask("PacTests"));
            try
            {
                uploader.Start();
                var throughProxy = new SimpleServerConfiguration { Protocol = ProtocolType.Http, UrlHost = "localhost", Port = Peers.StandInHttp };
                var direct = new SimpleServerConfiguration { Protocol = ProtocolType.Http, UrlHost = "127.0.0.1", Port = Peers.StandInHttp };

                ProxyUploadTests.UploadArrives(throughProxy);
                ProxyUploadTests.UploadArrives(direct);

                Assert.Equal(ProxyType.Http, throughProxy.Proxy.ProxyType);
                Assert.Equal(Peers.TinyProxy, throughProxy.Proxy.ProxyPort);
                Assert.Equal(ProxyType.None, direct.Proxy.ProxyType);
            }
            finally
            {
                uploader.Stop();
                PacParser.SetupPac(null);
                ProxyManager.SingleProxy = before;
            }
        }

        /// <summary>
        /// Servers looking up their proxy at the same time share the one script engine: each gets
        /// the answer for its own host. The script's loop keeps lookups inside the engine together;
        /// tinyproxy takes 20 clients, and each lookup through it leaves its tunnel open.
        /// </summary>
        [Fact]
        public void ParallelLookupsEachGetTheirOwnHostsProxy()
        {
            PacParser.PacEcmaScript = @"
                function FindProxyForURL(url, host) {
                    for (var i = 0; i < 20000; i++) { }
                    if (host == 'localhost')
                        return 'PROXY 127.0.0.1:" + Peers.TinyProxy + @"';
                    return 'DIRECT';
                }";
            try
            {
                ProxyUploadTests.Factory();
                var chosen = new ConcurrentBag<(string Host, ProxyManager Proxy)>();
                Parallel.For(0, 16, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
                {
                    string host = i % 2 == 0 ? "localhost" : "127.0.0.1";
                    chosen.Add((host, PacParser.GetProxyFromConfig(new SimpleServerConfiguration { Protocol = ProtocolType.Http, UrlHost = host, Port = Peers.StandInHttp })));
                });

                Assert.All(chosen.Where(c => c.Host == "localhost"), c => Assert.Equal(Peers.TinyProxy, c.Proxy.ProxyPort));
                Assert.All(chosen.Where(c => c.Host == "127.0.0.1"), c => Assert.Equal("direct", c.Proxy.ProxyHost));
            }
            finally
            {
                PacParser.PacEcmaScript = null;
            }
        }

        /// <summary>
        /// A result that ends with ';' after its only proxy, which does not answer: the lookup
        /// falls back to a direct connection.
        /// </summary>
        [Fact]
        public void AResultEndingWithASemicolon()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            PacParser.PacEcmaScript = "function FindProxyForURL(url, host) { return 'PROXY 127.0.0.1:" + port + ";'; }";
            try
            {
                ProxyUploadTests.Factory();
                ProxyManager chosen = PacParser.GetProxyFromConfig(new SimpleServerConfiguration { Protocol = ProtocolType.Http, UrlHost = "127.0.0.1", Port = Peers.StandInHttp });

                Assert.Equal(ProxyType.None, chosen.ProxyType);
            }
            finally
            {
                PacParser.PacEcmaScript = null;
            }
        }

        /// <summary>
        /// Every helper the script engine is given, called from a script; the script answers DIRECT
        /// only when each gave what was expected, and throws naming the first that did not.
        /// </summary>
        [Fact]
        public void ScriptHelpers()
        {
            PacParser.PacEcmaScript = @"
                function check(name, got, expected) {
                    if (got !== expected) throw new Error(name + ' gave ' + got);
                }
                function FindProxyForURL(url, host) {
                    check('shExpMatch', shExpMatch('http://files.example/a/b.zip', '*.example/*.zip'), true);
                    check('shExpMatch', shExpMatch(url, '*.gif'), false);
                    check('isInNet', isInNet('127.1.2.3', '127.0.0.0', '255.0.0.0'), true);
                    check('isInNet', isInNet('localhost', '127.0.0.0', '255.255.255.0'), true);
                    check('isInNet', isInNet('128.1.2.3', '127.0.0.0', '255.0.0.0'), false);
                    check('dnsDomainIs', dnsDomainIs('www.files.example', '.files.example'), true);
                    check('dnsDomainIs', dnsDomainIs('www.example', '.files.example'), false);
                    check('localHostOrDomainIs', localHostOrDomainIs('www', 'www.files.example'), true);
                    check('localHostOrDomainIs', localHostOrDomainIs('www.files.example', 'www.files.example'), true);
                    check('localHostOrDomainIs', localHostOrDomainIs('ftp', 'www.files.example'), false);
                    check('isPlainHostName', isPlainHostName('www'), true);
                    check('isPlainHostName', isPlainHostName(host), false);
                    check('dnsDomainLevels', dnsDomainLevels('www.files.example'), 2);
                    check('convert_addr', convert_addr('127.0.0.1'), 2130706433);
                    check('dnsResolve', dnsResolve('localhost'), '127.0.0.1');
                    check('isResolvable', isResolvable('localhost'), true);
                    // A name that does not resolve (a label over 63 characters: no lookup leaves the machine).
                    check('dnsResolve', dnsResolve('" + new string('u', 64) + @".invalid'), '');
                    return 'DIRECT';
                }";
            try
            {
                ProxyUploadTests.Factory();
                ProxyManager chosen = PacParser.GetProxyFromConfig(new SimpleServerConfiguration { Protocol = ProtocolType.Http, UrlHost = "127.0.0.1", Port = Peers.StandInHttp });

                Assert.Equal(ProxyType.None, chosen.ProxyType);
                Assert.Equal("direct", chosen.ProxyHost);
            }
            finally
            {
                PacParser.PacEcmaScript = null;
            }
        }
    }
}
