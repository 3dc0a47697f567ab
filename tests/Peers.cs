using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Where tests/peers/setup.sh starts the peers.
    /// </summary>
    public static class Peers
    {
        public const string State = "/tmp/evdanor-peers";
        public static readonly string Received = Path.Combine(State, "standin", "received");
        public const int StandInHttp = 18080;
        public const int StandInHttps = 18443;
        public const int StandInMutualTls = 18444;

        /// <summary>
        /// Sftp's sshd (peer-sshd.sh): password login; SftpDirectory "upload" is SftpReceived.
        /// </summary>
        public const int Sftp = 2222;
        public const string SftpUser = "evdanor-sftp";
        public const string SftpPassword = "evdanor-sftp-secret";
        public const string SftpDirectory = "upload";
        public const string SftpReceived = "/home/evdanor-sftp/upload";

        /// <summary>
        /// The proxies, each in front of the stand-in; the user and password of those that ask for one.
        /// </summary>
        public const string ProxyUser = "evdanorproxy";
        public const string ProxyPassword = "proxy-secret";
        /// <summary>tinyproxy: HTTP CONNECT without authentication, to the stand-in's ports only</summary>
        public const int TinyProxy = 18110;
        /// <summary>squid: HTTP CONNECT asking for NTLM, then Basic</summary>
        public const int Squid = 18120;
        /// <summary>dante: SOCKS4, and SOCKS5 with the proxy user</summary>
        public const int Dante = 18130;
        /// <summary>ssh -D: SOCKS4A (and 4, 5 without authentication)</summary>
        public const int SshSocks = 18140;
        /// <summary>socat: every connection forwarded to the stand-in's HTTP port</summary>
        public const int SocatRedirect = 18150;
        /// <summary>stunnel: TLS (certificate for localhost) in front of tinyproxy</summary>
        public const int StunnelHttpsProxy = 18160;
        /// <summary>HTTP server of proxy.pac: localhost through tinyproxy, other hosts DIRECT</summary>
        public const int PacServer = 18170;

        /// <summary>
        /// The stand-in's sign-in service: SsoAuthentificator connects on 443; its one product.
        /// </summary>
        public const int StandInSso = 443;
        public const string StandInProductId = "evdproduct";
        public static readonly string StandInInstaller = Path.Combine(State, "standin", "download", "EvdanorTransfer_Setup.msi");
        /// <summary>
        /// SftpEvdanor's sshd: key login as the product, chrooted in SftpEvdanorRoot (/upload, /download).
        /// </summary>
        public const int SftpEvdanor = 2223;
        public const string SftpEvdanorRoot = "/var/lib/evdanor-peers/sshd-evdanor";
        public static readonly string SftpEvdanorAuthorizedKeys = Path.Combine(State, "sshd-evdanor", "authorized_keys");
    }
}
