using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Jint;
using Jint.Native;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Uploader;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Network.Pac
{
    public static class PacParser
    {
        private static string _pacUrl;
        private static string _pacEcmaScript;

        /// <summary>
        /// Setting the interval also backdates _pacTime by interval + 1 s, so the next ReloadPac
        /// refreshes at once.
        /// </summary>
        public static int UpdateInterval
        {
            get => _updateInterval;
            set
            {
                _updateInterval = value;
                _pacTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(UpdateInterval + 1));
            }
        }
        
        private static int _updateInterval = 30;
        /// <summary>
        /// This relies on textual order: _updateInterval is initialised first, so the getter reads 30.
        /// _pacTime then starts 31 s in the past, which makes the first ReloadPac fetch right away.
        /// </summary>
        private static DateTime _pacTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(UpdateInterval + 1));

        private static Engine _evalEngine;
        private static string _scriptOutput;
        
        private static readonly object ScriptLock = new object();

        public static string PacEcmaScript
        {
            get => _pacEcmaScript;            
            set
            {
                // The setter and each lookup take this lock. An unchanged script skips the rebuild. A new
                // script gets a fresh engine, so functions defined by the previous script do not
                // carry over.
                lock (ScriptLock)
                {
                    if(_pacEcmaScript == value)
                        return;
                    _pacEcmaScript = value;
                    if (!string.IsNullOrEmpty(_pacEcmaScript))
                    {
                        BuildEngine();
                        // Running the script only defines FindProxyForURL and its helpers. The
                        // engine is queried for each lookup in GetProxyConfig.
                        _evalEngine.Execute(_pacEcmaScript);
                    }
                }
            }
        }

        private static void BuildEngine()
        {
            // Exposes the PAC helper functions under their script names. setOutput is the only
            // path for results back into C#, and log writes at Warning level.
            _evalEngine = new Engine()
                .SetValue("shExpMatch", new Func<string, string, bool>(ShExpMatch))
                .SetValue("dnsResolve", new Func<string, string>(DnsResolve))
                .SetValue("isResolvable", new Func<string, bool>(IsResolvable))
                .SetValue("isInNet", new Func<string, string, string, bool>(IsInNet))
                .SetValue("isPlainHostName", new Func<string, bool>(IsPlainHostName))
                .SetValue("localHostOrDomainIs", new Func<string, string, bool>(LocalHostOrDomainIs))
                .SetValue("dnsDomainIs", new Func<string, string, bool>(DnsDomainIs))
                .SetValue("dnsDomainLevels", new Func<string, int>(DnsDomainLevels))
                .SetValue("convert_addr", new Func<string, uint>(convert_addr))
                .SetValue("myIpAddress", new Func<string>(MyIpAddress))
                .SetValue("log", new Action<string>(LoggerManager.Log.Warning))
                .SetValue("setOutput", new Action<string>(SetOutput))
                ;
        }

        public static SecuredCredentials Credentials = new SecuredCredentials("","","");

        private static void SetOutput(string value)
        {
            _scriptOutput = value;
        }


        #region ECMAScript Function Definitions

        /// <summary>
        /// Returns the first label of the host when it has more than two segments.
        /// </summary>
        /// <param name="host">the host name</param>
        /// <returns>The first label of the host, or an empty string</returns>
        private static string GetSubdomain(string host)
        {
            // "a.b.c" gives "a", and "b.c" gives "".
            var domainParts = host.Split('.');

            // if the host has less than 3 segments
            if (domainParts.Count() <= 2)
            {
                return "";
            }

            return domainParts[0];
        }

        private static string GetDnsDomain(string host)
        {
            string subdomain = GetSubdomain(host);
            string dnsDomain = host.Substring(subdomain.Length);
            if (dnsDomain.StartsWith("."))
            {
                return dnsDomain.Substring(1);
            }
            return dnsDomain;
        }
        #endregion

        #region C# representations of the above ECMAScript functions
        /// <summary>
        /// DNS Resolve Implementation for the hostname(FQDN as string)
        /// </summary>
        /// <param name="host">(FQDN - an Internet host name as a string)</param>
        /// <returns>A string containing comma seperated non IPV6 addresses. Returns an empty string if no addresses are resolved.</returns>
        public static string DnsResolve(string host)
        {
            // IPv6 results are dropped and IPv4 results are joined with commas. An unresolvable
            // name gives an empty string, as IsResolvable gives false for it.
            IPHostEntry rec;
            try
            {
                rec = System.Net.Dns.GetHostEntry(host);
            }
            catch (SocketException)
            {
                return "";
            }
            string output = "";
            foreach(var addr in rec.AddressList)
            {
                if (addr.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    if (output.Length > 0) output += ",";
                    output += addr;
                }
            }
            return output;
        }

        public static bool IsResolvable(string host)
        {
            try
            {
                System.Net.Dns.GetHostEntry(host);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Evaluates to true if the host IP address falls into the specified pattern after masking with a 
        /// user defined mask
        /// </summary>
        /// <param name="host">(a DNS hostname, or IP address) </param>
        /// <param name="pattern">The subnet address pattern specified in standard IP address format</param>
        /// <param name="mask">The subnet mask specified in IP Address format</param>
        /// <returns>true if the host IP address falls into the specified pattern after masking with a user defined mask, else false</returns>
        /// <example>isInNet("cs.hmc.edu", "134.51.0.0", "255.255.0.0");</example>
        public static bool IsInNet(string host, string pattern, string mask)
        {
            var hostType = Uri.CheckHostName(host);
            string hostToTest = host;
            if (hostType == UriHostNameType.Dns)
            {
                hostToTest = DnsResolve(host).Split(',')[0];
            }

            string[] hostParts = hostToTest.Split('.');
            string[] patternParts = pattern.Split('.');
            string[] maskParts = mask.Split('.');
            int numParts = hostParts.Count();
            if (numParts != patternParts.Count() || numParts != maskParts.Count())
            {
                return false;
            }

            for (int i = 0; i < numParts; i++)
            {
                var val1 = Convert.ToInt32(patternParts[i]);
                var val2 = Convert.ToInt32(hostParts[i]) & Convert.ToInt32(maskParts[i]);
                if (val1 != val2)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// evaluates false if the "host" portion of the URL does not contain any dots.
        /// </summary>
        /// <param name="host">(host and optional port as string)</param>
        /// <returns>True if the "host" portion of the URL contains any dots</returns>
        public static bool IsPlainHostName(string host)
        {
            return (host.IndexOf('.') == -1);
        }

        /// <summary>
        /// evaluates to true if the host part of url matches match
        /// </summary>
        /// <param name="host">(hostname part of URL, without optional port number)</param>
        /// <param name="match">hostname pattern to test against, evaluates to true if host equals to either match or subdomain of match</param>
        /// <returns>bool</returns>
        public static bool LocalHostOrDomainIs(string host, string match)
        {
            return (host.Equals(match) || host.Equals(GetSubdomain(match)));
        }

        /// <summary>
        /// evaluates to true if the host part of url ends with match 
        /// </summary>
        /// <param name="host">(hostname part of URL, without optional port number)</param>
        /// <param name="match">Web or ip domain name pattern to test against</param>
        /// <returns>bool</returns>
        public static bool DnsDomainIs(string host, string match)
        {
            return (host.EndsWith(match));
        }

        /// <summary>
        /// evaluates to true if url and pattern match up. The pattern "*" will match all URLs, "*.gif" will match all URLs ending in ".gif"
        /// </summary>
        /// <param name="url">(full URL, including protocol and port number)</param>
        /// <param name="pattern">Pattern to use for testing the URL, and matching</param>
        /// <returns>bool</returns>
        public static bool ShExpMatch(string url, string pattern)
        {
            return WildcardShExp.CheckWildcard(pattern, url);
        } 

        /// <summary>
        /// gets localip address
        /// </summary>
        /// <returns>localipaddress</returns>
        public static string MyIpAddress()
        {
            // The last IPv4 address listed wins; "?" means none was found.
            string localIP = "?";
            IPHostEntry host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                }
            }
            return localIP;
        }

        /// <summary>
        /// IpBlockToInt converts "0" to 0 and "255" to 255,and "-2" to 0 (non signed byte)
        /// </summary>
        /// <param name="ipBlock"></param>
        /// <returns></returns>
        private static int IpBlockToInt8(string ipBlock)
        {
            // TryParse leaves 0 on failure. The mask keeps the low byte: 256 gives 0, and -2 gives
            // 254.
            int.TryParse(ipBlock, out var result);
            return result & 0xff;
        }
        
        /// <summary>
        /// convert the provided address into a 32-bit binary (unsigned) string
        /// </summary>
        /// <param name="ipAdress"></param>
        /// <returns>unsigned integer32</returns>
        /// 
        public static uint convert_addr(string ipAdress)
        {
            string[] b = ipAdress.Split('.');
            return (uint)((IpBlockToInt8(b[0]) << 0x18) | (IpBlockToInt8(b[1]) << 0x10) | (IpBlockToInt8(b[2]) << 0x08) | (IpBlockToInt8(b[3])));
        }

        /// <summary>
        /// Counts the dots
        /// </summary>
        /// <param name="url"></param>
        /// <returns>Total numbers of dots in specified url</returns>
        public static int DnsDomainLevels(string url)
        {
            // "a.b.c" gives 2.
            return url.Split('.').Length - 1;
        }

        private static IEnumerable<string> GetProxyConfig(string url, string host)
        {
            // Values reach the script as globals rather than being spliced into the script text.
            // The result comes back through setOutput. "PROXY p:8080; DIRECT" splits into "PROXY
            // p:8080" and " DIRECT", and the leading space is trimmed later. The engine and its
            // output are shared by every server, so lookups run one at a time.
            lock (ScriptLock)
            {
                _evalEngine.SetValue("__pacUrl", url).SetValue("__pacHost", host);
                _evalEngine.Execute("setOutput(FindProxyForURL( __pacUrl , __pacHost ))");

                return _scriptOutput.Split(';');
            }
        }

        /// <summary>
        /// Returns a proxy corresponding to the last PAC File downloaded.
        /// </summary>
        /// <returns>A connected proxy Manager or a blackhole Proxy Manager</returns>
        private static ProxyManager FindWorkingProxy(IServerConfiguration configuration)
        {
            ProxyManager proxy = new ProxyManager("",80,ProxyType.None);
            char[] searchWhiteSpace = { ' ' };
            char[] searchColon = { ':' };
            var host = HttpTools.GetHost(configuration.UrlHost);
            var configList = GetProxyConfig(configuration.UrlHost,host); // returns all the configured proxies
            ProxyManager returnProxy = null;
            var NameToProxy = new Cache<string, ProxyType[]>();
            // DIRECT maps to a one-element array holding the enum's default value, so it gets
            // exactly one attempt.
            NameToProxy.Set("DIRECT",new ProxyType[1]); // direct Connection
            NameToProxy.Set("PROXY",new ProxyType[] { ProxyType.Http, ProxyType.Https,ProxyType.Redirect }); // Any HTTP Proxy
            NameToProxy.Set("SOCKS4", new ProxyType[] { ProxyType.Socks4, ProxyType.Socks4A}); // Socks 4 or 4A
            NameToProxy.Set("SOCKS5",new ProxyType[] { ProxyType.Socks5});
            NameToProxy.Set("SOCKS",new ProxyType[] { ProxyType.Socks4,ProxyType.Socks5,ProxyType.Socks4A});
            NameToProxy.Set("HTTP",new ProxyType[] {ProxyType.Http});
            NameToProxy.Set("HTTPS",new ProxyType[] {ProxyType.Https});
            foreach (string s in configList)
            {
                var possibleProxy = s.TrimStart(searchWhiteSpace);
                if (possibleProxy.Length == 0)
                    continue; // the empty entry after a closing ';'

                // An entry starting with DIRECT gets the placeholder host "direct" on port 9999.
                // Otherwise "SOCKS5 h:1080" gives keyword SOCKS5, host h and port 1080. Without a
                // colon the port is 80. The keyword is upper-cased before lookup.
                var proxyType = "DIRECT";
                LoggerManager.Log.Info(possibleProxy);
                string proxyHost;
                int port;
                 if (possibleProxy.StartsWith("DIRECT") )
                {
                    proxyHost = "direct";
                    port = 9999;
                }
                else
                {
                    //Split out the proxy names
                    proxyType = possibleProxy.Split(searchWhiteSpace)[0].ToUpper();
                    var possibleProxyName = possibleProxy.Split(searchWhiteSpace)[1];
                    proxyHost = possibleProxyName;
                    port = 80;
                    if (possibleProxyName.Contains(':'))
                    {
                        proxyHost = possibleProxyName.Split(searchColon)[0];
                        port = int.Parse(possibleProxyName.Split(searchColon)[1]);
                    }
                }
                //Connect to the proxy
                foreach (var possibleType in NameToProxy.Get(proxyType))
                {
                    LoggerManager.Log.Info("PAC trying '" + possibleType + "' proxy");
                    proxy = new ProxyManager(proxyHost,port,possibleType)
                    {
                        ProxyCredentials = Credentials
                    };
                    // The candidate is written into the configuration so the uploader built in
                    // TestConnection goes through it. That configuration is the copy made in
                    // GetProxyFromConfig.
                    configuration.Proxy = proxy;
                    try
                    {
                        if (TestConnection(configuration))
                            return proxy; // We found a working proxy,
                        // A false result can still become the fallback. A combination that threw
                        // is only logged.
                        if (returnProxy == null)
                            returnProxy = proxy;
                    }
                    catch (Exception e)
                    {
                        LoggerManager.Log.Warning(e);
                    }
                }
                //test every combination ! break the loop if correct.
            }

            //If none of the proxies worked use any connection method ... 
            if (returnProxy == null)
                returnProxy = new ProxyManager("127.0.0.1",9999,ProxyType.None);
            LoggerManager.Log.Error("PAC configuration failed, using the one that worked the best ! (and hoping it works) : " + returnProxy.ProxyType);
            return returnProxy;
        }


        /// <summary>
        /// Returns a proxy corresponding to the last PAC File downloaded.
        /// </summary>
        /// <returns>A connected proxy Manager or a blackhole Proxy Manager</returns>
        public static ProxyManager GetProxyFromConfig(IServerConfiguration inConfig)
        {
            // Locks the caller's configuration object, so concurrent lookups with the same object
            // run one at a time. Only the listed fields are copied into a fresh configuration.
            lock (inConfig)
            {
                var config = new SimpleServerConfiguration()
                {
                    Bandwith = inConfig.Bandwith,
                    Credentials = inConfig.Credentials,
                    Guid = inConfig.Guid,
                    Port = inConfig.Port,
                    Protocol = inConfig.Protocol,
                    Proxy = inConfig.Proxy,
                    UrlHost = inConfig.UrlHost
                };
                return FindWorkingProxy(config);
            }
        }

        /// <summary>
        /// Test a proxy connection by raising a Time out Error !
        /// </summary>
        /// <param name="config"> The configuration holding the proxy that should be tested !</param>
        private static bool TestConnection(IServerConfiguration config)
        {
            IUploader uploader = UploaderManager.Factory.MakeUploader(config);

            BrainTask task = BrainTask.Root.AddBrainTask("PacConfigTester");

            var proxyDescription = "Proxy : '" + config.Proxy.ProxyHost + "' [" + config.Proxy.ProxyType + "] to '" + config.UrlHost + "' : ";

            try
            {
                return uploader.TestConnection(task);
            }
            catch (Exception e)
            {
                // The message names the proxy host, type and target, so the log shows which
                // combination failed.
                throw new Exception(proxyDescription + e);
            }
        }

        #endregion

        /// <summary>
        /// WARNING ! This is a blocking call, there is no way to make it asynchronous !
        /// Downloads the Proxy.Pac from the given url and loads its script.
        /// </summary>
        /// <param name="url"></param>
        public static void SetupPac(string url)
        {

            // _pacTime is stamped before the download, so a failed download still waits a full
            // UpdateInterval before ReloadPac retries. A null or empty URL clears the script.
            _pacUrl = url;
            _pacTime = DateTime.UtcNow;
            if (string.IsNullOrEmpty(url))
            {
                PacEcmaScript = null;
                return;
            }
            
            // Check for new config
            LoggerManager.Log.Info("Changing pac target to : " + url);

            BrainTask task = BrainTask.Root.AddBrainTask("SetupProxyPac");
            // request the pac URL directly
            HttpMessage req = new HttpRequest(HttpType.Get,url);
            HttpReader response = HttpClient.GetDirectResponse(req, task, null);
            LoggerManager.Log.Trace("Pac proxy requested : " + req + "\r\nResponse is  :" + response);

            if(LoggerManager.Log.GetOutputLevel() > LoggerLevel.Debug)
                LoggerManager.Log.Debug("Pac proxy requested : " + url + "\r\nResponse status is  :" + response.GetStatus());

            // Parse the response
            if (response.GetStatus() != 200)
                throw new Exception("Failed getting PAC file ...");
            PacEcmaScript = response.GetBodyStr();
        }

        public static void ReloadPac()
        {
            // Refreshes at most once per UpdateInterval seconds. Errors are logged rather than
            // thrown, so the script already loaded stays in use.
            if (DateTime.UtcNow.Subtract(_pacTime).TotalSeconds >= UpdateInterval)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_pacUrl))
                        SetupPac(_pacUrl);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Warning(e);
                }
            }
        }
    }
}
