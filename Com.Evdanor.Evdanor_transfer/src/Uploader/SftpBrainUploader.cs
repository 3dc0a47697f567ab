/*
 * Uploads files over SFTP using a private key and a product id, both fetched from
 * EvdanorAuthManager for the configured guid. GetClient lazily builds an SftpClient, checks the
 * server's host key fingerprint against the stored one, connects, and reuses the client while it
 * is not disposed. GetSftpClient wraps GetClient with logging, and Upload, TestUpload and
 * TestConnection all reach the server through it. Uploads go into /upload under a temporary name
 * and are renamed once complete, so a partly sent file never carries its final name. Dispose
 * disconnects the client and clears the field.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Renci.SshNet;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
    public class SftpBrainUploader : IUploader
    {
        private readonly IServerConfiguration _configuration;
        private SftpClient _internalClient;

        public SftpBrainUploader(IServerConfiguration conf)
        {
            _configuration = conf;
        }

        private SftpClient GetClient()
        {
            // The existing client is returned while IsDisposed reports false; otherwise a new one
            // is built below.
            if (!_internalClient.IsDisposed())
            {
                return _internalClient;
            }

            var hostName = _configuration.UrlHost;
            var port = _configuration.Port;
            var guid = _configuration.Guid;

            SsoJson product;
            PrivateKeyFile keyfile;

            // A failure while reading the product info or the key is wrapped with a clearer
            // message, logged and rethrown, with the original cause kept as the inner exception.
            try
            {
                product = EvdanorAuthManager.Singleton.GetProductInfo(guid);
                keyfile = new PrivateKeyFile(EvdanorAuthManager.Singleton.GetKeyStream(guid));
            }
            catch (Exception e)
            {
                var e2 = new Exception("[Uploader Evdanor] - Error, can not access evdanor's related authentication data !", e);
                LoggerManager.Log.Error(e2);
                throw e2;
            }

            // The product id serves as the SSH user name, and the key file is the only
            // authentication method offered.
            var username = product.ProductId;

            var authMethod = new PrivateKeyAuthenticationMethod(username, keyfile);
            var methods = new AuthenticationMethod[] { authMethod };
            var conninfo = new ConnectionInfo(hostName, port, username, methods);

            // Any previous client is disposed before the field is replaced, so its resources are
            // released.
            _internalClient?.Dispose();
            _internalClient = new SftpClient(conninfo);

            // With no stored fingerprint, the first one seen is accepted and saved for guid. Later
            // connections are trusted only when the bytes match exactly; otherwise CanTrust is
            // false and SSH.NET refuses the connection.
            _internalClient.HostKeyReceived += (sender, e) =>
            {
                var fp = EvdanorAuthManager.Singleton.GetKeyFingerprint(guid);
                if (fp == null)
                {
                    e.CanTrust = true;
                    LoggerManager.Log.Warning("First fingerprint, accepting it !");
                    EvdanorAuthManager.Singleton.SetKeyFingerprint(guid, e.FingerPrint);
                    return;
                }

                if (e.FingerPrint.SequenceEqual(fp))
                {
                    e.CanTrust = true;
                    return;
                }

                LoggerManager.Log.Error(
                    "Fingerprint not matching anymore ! This does not allow us to upload files.");
                e.CanTrust = false;
            };
            // The handler has to be attached before Connect, because the host key arrives during
            // the handshake.
            _internalClient.Connect(_configuration);

            // A keep-alive is sent every 10 seconds so the cached session stays active between
            // calls.
            _internalClient.KeepAliveInterval = new TimeSpan(0, 0, 10);

            return _internalClient;
        }

        public SftpClient GetSftpClient()
        {
            try
            {
                return GetClient();
            }
            catch (Exception e)
            {
                // Only the message is logged here; the original exception is rethrown unchanged.
                LoggerManager.Log.Error("Can not create a valid sftp connection : " + e.Message);
                throw;
            }
        }

        #region uploading file

        public virtual void Upload(BrainTask task, string filename, int fileCount)
        {
            var file = new System.IO.FileInfo(filename);
            const string transferingPrefix = ".trans";
            // For report.zip the data is first written as .transreport.zip, and a leftover of that
            // name from an earlier attempt is deleted before writing.
            string transferingName = transferingPrefix + file.Name;
            var client = GetSftpClient();
            client.ChangeDirectory("/upload");

            // The reader only supplies its underlying file stream, so no text decoding takes
            // place; the local file is closed before the rename.
            using (var reader = new System.IO.StreamReader(filename))
            {



                if (client.Exists(transferingName))
                {
                    client.DeleteFile(transferingName);
                }



                client.UploadFile(reader.BaseStream, transferingName);
            }

            // An earlier copy under the final name is removed so the rename does not collide with
            // it.
            if (client.Exists(file.Name))
            {
                client.DeleteFile(file.Name);
            }

            client.RenameFile(transferingName, file.Name);
        }

        public void TestUpload(BrainTask task, string test = "")
        {
            var testfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                "uploadtest" + test + ".trash");
            var file = new System.IO.FileInfo(testfile);
            if (!file.Exists) file.Create().Close();

            // The empty test file goes through the same temporary-name upload and rename path as
            // real files.
            Upload(task, testfile, 1);
        }

        public bool TestConnection(BrainTask task)
        {
            var client = GetSftpClient();
            try
            {
                // Listing the current directory is the probe. A failure here is logged at info
                // level and reported as false, but a failure to connect in GetSftpClient still
                // throws.
                client.ListDirectory(".");
            }
            catch (Exception e)
            {
                LoggerManager.Log.Info(e);
                return false;
            }

            return true;
        }

        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // The client is disconnected before it is disposed, and the field is cleared
            // afterwards.
            if (_internalClient.IsDisposed()) return;
            _internalClient.Disconnect();
            _internalClient.Dispose();
            _internalClient = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
