using System;
using System.IO;
using System.Reflection;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Update;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using CyviRia.Security.Crypto;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// The update check of a configured Evdanor server, its delays cut to 100 ms.
    /// </summary>
    [Collection("ProgramFolder")]
    public class UpdateTests : IClassFixture<OnboardedProduct>
    {
        /// <summary>
        /// The application base folder, where the tests expect the status file and the downloaded
        /// update.msi.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        private static readonly string Installer = Path.Combine(Folder, "update.msi");
        private readonly StandInProduct _product;

        public UpdateTests(OnboardedProduct onboarded)
        {
            _product = onboarded.Product;
        }

        /// <summary>
        /// GetField returns null when no field has that name, so renaming either private static
        /// field makes SetValue throw here.
        /// </summary>
        private static void SetDelays(int initial, int refresh)
        {
            typeof(UpdateManager).GetField("initialDelay", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, initial);
            typeof(UpdateManager).GetField("refreshDelay", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, refresh);
        }

        /// <summary>
        /// Runs the update check for the server until the installer whose checksum it is is marked.
        /// </summary>
        private static UpdateStatus Check(Server server, string checksum)
        {
            // Both files are deleted first so that a status or installer left by an earlier run
            // cannot satisfy the wait below. File.Delete does not throw when the file is absent.
            string statusFile = Path.Combine(Folder, UpdateManager.StatusFile);
            File.Delete(statusFile);
            File.Delete(Installer);
            EntityContainer<Server>.Register(server);
            BrainTask task = BrainTask.Root.AddBrainTask("Update test");
            // Set before the manager is created and Update is called, so the check runs with 100
            // ms delays.
            SetDelays(100, 100);
            try
            {
                new UpdateManager(task).Update();
                // The lambda builds a new Cache over the status file on each evaluation, and
                // returns true once the checksum is a key there.
                StandInProduct.WaitFor(() => new Cache<string, UpdateStatus>(statusFile).IsInCache(checksum));
                return new Cache<string, UpdateStatus>(statusFile).Get(checksum);
            }
            finally
            {
                // The task is stopped and awaited first, so no check is still running when the
                // long delays (30 min and 2 h) are restored and the server is unregistered.
                task.Stop();
                task.WaitEnd();
                SetDelays(1800000, 7200000);
                EntityContainer<Server>.UnRegister(server);
            }
        }

        [Fact]
        public void TheStandInsUnsignedInstallerIsDownloadedCheckedAndRefused()
        {
            Server server = _product.Server(ProtocolType.HttpsEvdanor, "localhost", Peers.StandInMutualTls);
            string checksum = HashTool.ToHexa(HashTool.SHA256CheckSum(Peers.StandInInstaller));

            Assert.Equal(UpdateStatus.Error, Check(server, checksum));
            Assert.False(File.Exists(Installer));
            // Neither the .msi nor an update.exe may remain in the program folder after the
            // refusal.
            Assert.False(File.Exists(Path.Combine(Folder, "update.exe")));
        }

        [Fact]
        public void AnInstallerNotMatchingItsChecksumIsNotCheckedFurther()
        {
            Server server = _product.Server(ProtocolType.SftpEvdanor, "127.0.0.1", Peers.SftpEvdanor);
            StandInProduct.AuthorizeStoredKey(server.Guid);
            // The same files in every run, which other checkouts' runs may be reading too.
            string published = Path.Combine(Peers.SftpEvdanorRoot, "download", "EvdanorTransfer_Setup");
            File.WriteAllText(published + ".msi", "an installer that its checksum does not describe");
            // The .sig holds a checksum that the .msi text above does not have, followed by a
            // newline. Check waits on that same string, which becomes the status key.
            File.WriteAllText(published + ".sig", new string('0', 64) + "\n");
            Assert.Equal(UpdateStatus.Error, Check(server, new string('0', 64)));
            // Downloaded, compared, and left before the signature check that would remove it.
            Assert.Equal(File.ReadAllText(published + ".msi"), File.ReadAllText(Installer));
            Assert.False(File.Exists(Path.Combine(Folder, "update.exe")));
            // This path leaves the downloaded installer in place, so the test removes it itself.
            File.Delete(Installer);
        }
    }
}
