using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Network;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// How a server sends what its watched folders queue: zipped, after a restart, and what is
    /// cleaned up once sent.
    /// </summary>
    public class SendingTests
    {
        private static string Received(string name)
        {
            return Path.Combine(Peers.Received, name);
        }

        [Fact]
        public void WithCompressionABatchGoesAsOneZip()
        {
            using (var transfer = new Transfer(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp))
            {
                transfer.Uploader["UsesCompression"] = true;
                transfer.Uploader["CompressMultiple"] = true;
                string batch = "batch-" + Guid.NewGuid().ToString("N");
                for (int i = 0; i < 3; i++)
                    transfer.Drop(batch + "-" + i + ".txt", "file " + i, Transfer.Written.AddSeconds(i));
                transfer.Start();

                // The batch is named after its newest file; the stand-in writes a small body at once.
                string zip = Received(batch + "-2_20240305_140711.zip");
                Transfer.WaitFor(() => File.Exists(zip) && new FileInfo(zip).Length > 0);
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    Assert.Equal(new[] { "-0_20240305_140709.txt", "-1_20240305_140710.txt", "-2_20240305_140711.txt" },
                        archive.Entries.Select(e => e.Name.Substring(batch.Length)).OrderBy(n => n));
                    Assert.Equal("file 1", new StreamReader(archive.Entries.Single(e => e.Name.Contains("-1_")).Open()).ReadToEnd());
                }
            }
        }

        /// <summary>
        /// A file queued for a server that can not be reached is sent after a restart from its marker;
        /// the old files remover (run at start) keeps it until it is sent, then removes it as FileLife
        /// has passed.
        /// </summary>
        [Fact]
        public void TheQueueSurvivesARestartAndOnlySentFilesAreCleanedUp()
        {
            using (var transfer = new Transfer(ProtocolType.Http, "127.0.0.1", 1))
            {
                transfer.Downloader["FileLife"] = "00:00:01";
                string stem = "queued-" + Guid.NewGuid().ToString("N");
                string name = stem + "_" + Transfer.Stamp + ".txt";
                transfer.Start().Drop(stem + ".txt", "queued", Transfer.Written);
                string incoming = Path.Combine(transfer.Incoming, name);
                string marker = Path.Combine(transfer.Markers, name);
                Transfer.WaitFor(() => File.Exists(marker) && File.Exists(incoming));
                transfer.Stop();
                Thread.Sleep(1000); // FileLife

                transfer.Server["Port"] = Peers.StandInHttp;
                transfer.Start();
                Transfer.WaitFor(() => File.Exists(Received(name)) && !File.Exists(marker));
                Assert.True(File.Exists(incoming));

                // The remover's next pass, a minute later, is run at once.
                transfer.Manager.FileDownloader.CleanupFiles();
                Assert.False(File.Exists(incoming));
            }
        }
    }
}
