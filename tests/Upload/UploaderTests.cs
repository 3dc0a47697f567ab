using System;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Network;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Each uploader as the service joins it: files dropped in a watched folder reach the receiver,
    /// one by one as compression is off.
    /// </summary>
    public class UploaderTests
    {
        /// <summary>
        /// Mono checks a certificate's DNS names only, so Https goes to localhost; HttpsUnsecure takes
        /// any certificate and goes to the address; Http host names go through EvdanorDomainManager,
        /// so Http goes to the address too.
        /// </summary>
        [Theory]
        [InlineData(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp)]
        [InlineData(ProtocolType.Https, "localhost", Peers.StandInHttps)]
        [InlineData(ProtocolType.HttpsUnsecure, "127.0.0.1", Peers.StandInHttps)]
        [InlineData(ProtocolType.Sftp, "127.0.0.1", Peers.Sftp)]
        public void FilesDroppedInTheWatchedFolderReachTheReceiverOneByOne(ProtocolType protocol, string address, int port)
        {
            using (var transfer = new Transfer(protocol, address, port).Start())
            {
                string stem = "upload-" + Guid.NewGuid().ToString("N");
                foreach (string name in new[] { "-a", "-b" })
                    transfer.Drop(stem + name + ".txt", name + " over " + protocol, Transfer.Written);
                foreach (string name in new[] { "-a", "-b" })
                {
                    string arrived = Path.Combine(protocol == ProtocolType.Sftp ? Peers.SftpReceived : Peers.Received, stem + name + "_" + Transfer.Stamp + ".txt");
                    Transfer.WaitFor(() => File.Exists(arrived) && File.ReadAllText(arrived) == name + " over " + protocol);
                }
            }
        }
    }
}
