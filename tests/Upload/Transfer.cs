/*
 * Builds a TransferManager for tests from the same kind of JSON configuration the service reads.
 * It has one watched folder handler feeding one server, with every folder under a unique temporary
 * Root. Tests edit Config through the Uploader, Downloader, Server and Handler accessors. Then
 * Start deserializes a fresh manager from Config, so edits made between Stop and Start also take
 * effect. Drop writes source files with a chosen write time. WaitFor polls a condition and fails
 * the test on timeout. Dispose stops any running manager before Root is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Network;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// A TransferManager as the service builds it from its JSON configuration: one watched folder
    /// (Watched, scanned every second) queued to one server, folders under a fresh Root. Handler and
    /// Server are the configuration's entries, to change before Start.
    /// </summary>
    public sealed class Transfer : IDisposable
    {
        /// <summary>
        /// A source's last write time, and as the host file name writes it.
        /// </summary>
        public static readonly DateTime Written = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);
        public const string Stamp = "20240305_140709";

        /// <summary>
        /// A GUID in the name keeps tests that run at the same time from sharing folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "evdanor-upload-" + Guid.NewGuid().ToString("N"));
        public readonly JObject Config;
        public TransferManager Manager;

        public string Watched => Path.Combine(Root, "watched");
        public string Incoming => Path.Combine(Root, "data", "incoming");
        /// <summary>
        /// Markers for queued files sit in a folder named after the server's GUID under
        /// ServersRootDirectory.
        /// </summary>
        public string Markers => Path.Combine(Root, "data", "servers", (string)Server["GUID"]);
        public JObject Uploader => (JObject)Config["Uploader"];
        public JObject Downloader => (JObject)Config["Downloader"];
        /// <summary>
        /// Both entries are looked up in Config on every access, so a change made through them is
        /// part of the JSON that Start deserializes.
        /// </summary>
        public JObject Server => (JObject)Uploader["ServersConf"][0];
        public JObject Handler => (JObject)Downloader["Handlers"][0];

        public Transfer(ProtocolType protocol, string address, int port)
        {
            Directory.CreateDirectory(Watched);
            string server = Guid.NewGuid().ToString();
            // Incoming is both the uploader's FilesDirectory and the downloader's SourceDirectory,
            // so files the handler takes there are the ones the uploader sends.
            Config = JObject.FromObject(new
            {
                Uploader = new
                {
                    FilesDirectory = Incoming,
                    ServersRootDirectory = Path.Combine(Root, "data", "servers"),
                    UsesCompression = false,
                    CompressDelay = 0,
                    ServersConf = new[]
                    {
                        new
                        {
                            // The password uses the ${...} form, the same form
                            // ControlApiUploadTests replaces with "${wrong}".
                            GUID = server, Protocol = protocol.ToString(), Port = port, Adr = address, SftpDirectory = Peers.SftpDirectory,
                            Credentials = new { Domain = "", User = Peers.SftpUser, Password = "${" + Peers.SftpPassword + "}" }
                        }
                    }
                },
                Downloader = new
                {
                    ConfigDirectory = Path.Combine(Root, "data", "cache"),
                    SourceDirectory = Incoming,
                    Handlers = new[]
                    {
                        new
                        {
                            // ServerList holds the server entry's GUID, which is what links this
                            // handler to the one server.
                            GUID = Guid.NewGuid(), SourceDirectory = Watched, ServerList = new[] { server },
                            ModificationScanDelay = "00:00:00.300", UpdateDelay = "00:00:01"
                        }
                    }
                }
            });
        }

        public Transfer Start()
        {
            // A new manager is built from the current Config text on every Start.
            Manager = ConfigurationManager.Deserialize<TransferManager>(Config.ToString());
            Manager.Start();
            return this;
        }

        public void Stop()
        {
            Manager.Stop();
            // Clearing Manager keeps Dispose from stopping the same manager a second time.
            Manager = null;
        }

        /// <summary>
        /// Writes a file in the watched folder (or a subfolder of it), last written at the given time.
        /// </summary>
        public string Drop(string name, string content, DateTime? written = null)
        {
            string file = Path.Combine(Watched, name);
            // Creates any subfolders in the name, as in Drop("run.2/day/x.csv", ...).
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            // Without a time, the file keeps the write time the file system gave it.
            if (written != null)
                File.SetLastWriteTimeUtc(file, written.Value);
            return file;
        }

        public void Dispose()
        {
            // The manager is stopped before its folders are deleted.
            Manager?.Stop();
            Directory.Delete(Root, true);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms, so the default of 20 s means about 200 checks at most.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
                Thread.Sleep(100);
            // The condition is checked once more after the loop, so a success on the last poll
            // still passes.
            Assert.True(condition(), "not reached in " + seconds + " s");
        }
    }
}
