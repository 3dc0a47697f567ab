/*
 * Checks that a running FilesUploader replaces the certificate of an HttpsEvdanor server when it
 * is near expiry. The product is onboarded with a 10-day certificate, so NeedsRenewal is already
 * true before the uploader starts. The test waits until the stored certificate changes, stops the
 * uploader, and checks that the new certificate keeps the subject and the public key.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class RenewalTests
    {
        [Fact]
        public void TheRenewerReplacesACertificateWithFewerThan30DaysLeft()
        {
            StandInProduct product = StandInProduct.Onboard("?days=10");
            Server server = product.Server(ProtocolType.HttpsEvdanor, "localhost", Peers.StandInMutualTls);
            Assert.True(EvdanorAuthManager.Singleton.NeedsRenewal(server.Guid));

            // One new temporary folder serves as both folders of the FilesUploader. It is deleted
            // with its contents in finally, after the uploader has stopped.
            string folder = Path.Combine(Path.GetTempPath(), "evdanor-renewal-" + Guid.NewGuid().ToString("N"));
            var uploader = new FilesUploader(folder, folder);
            uploader.AddServer(server);
            uploader.SetValue(BrainTask.Root.AddBrainTask("Renewal test"));
            uploader.Start();
            try
            {
                // Any change in the stored PEM counts as a replacement; WaitFor fails the test
                // after 30 s.
                StandInProduct.WaitFor(() => EvdanorAuthManager.Singleton.GetCert(server.Guid) != product.Certificate);
            }
            finally
            {
                uploader.Stop();
                Directory.Delete(folder, true);
            }
            // Once renewed, the server no longer needs renewal, and the new certificate is for the
            // same subject and key pair.
            Assert.False(EvdanorAuthManager.Singleton.NeedsRenewal(server.Guid));
            var renewed = new X509Certificate2(EvdanorAuthManager.Singleton.GetCert(server.Guid).PemToBytes());
            Assert.Equal(new X509Certificate2(product.Certificate.PemToBytes()).Subject, renewed.Subject);
            Assert.Equal(new X509Certificate2(product.Certificate.PemToBytes()).GetPublicKeyString(), renewed.GetPublicKeyString());
        }
    }
}
