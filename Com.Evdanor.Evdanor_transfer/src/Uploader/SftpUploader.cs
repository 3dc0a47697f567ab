/*
 * Uploads files over SFTP with the user name and password from the server configuration. GetClient
 * lazily creates an SftpClient, connects it, optionally changes to the configured directory, and
 * reuses the client while it is not disposed. Upload, TestUpload and TestConnection all go through
 * GetClient. Files are written under a temporary name and renamed once complete, and Dispose
 * disconnects and releases the client.
 */
using System;
using System.Security.Authentication;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Renci.SshNet;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
    public class SftpUploader : IUploader
    {
        private readonly IServerConfiguration _configuration;
        private SftpClient _internalClient;

        private SftpClient GetClient()
        {
            if (!_internalClient.IsDisposed())
            {
                return _internalClient;
            }

            var hostName = _configuration.UrlHost;
            var port = _configuration.Port;

            var username = _configuration.Credentials.User;
            // The password is converted to a plain string because both authentication methods
            // below take it in that form.
            var pass = _configuration.Credentials.SecurePassword.ToUnsecureString();

            var passwordMethod = new PasswordAuthenticationMethod(username, pass);
            // Keyboard-interactive is also offered, for servers that allow only that method. It
            // answers only prompts whose text equals "Password: " ignoring case, and other prompts
            // get no response.
            var kbdMethod =
                new KeyboardInteractiveAuthenticationMethod(username);
            kbdMethod.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    if (prompt.Request.Equals("Password: ", StringComparison.InvariantCultureIgnoreCase))
                    {
                        prompt.Response = pass;
                    }
                }
            };

            // Both methods are passed so the connection can use whichever one the server allows.
            var methods = new AuthenticationMethod[] { passwordMethod, kbdMethod };
            var conninfo = new ConnectionInfo(hostName, port, username, methods);

            _internalClient?.Dispose();
            _internalClient = new SftpClient(conninfo);

            _internalClient.Connect(_configuration);

            // A keep-alive every 10 seconds keeps the reused session active between uploads.
            _internalClient.KeepAliveInterval = new TimeSpan(0, 0, 10);

            // A configured SftpDirectory becomes the working directory for each new connection, so
            // the relative names in Upload resolve inside it; null or empty keeps the login
            // directory.
            if (!string.IsNullOrEmpty(_configuration.SftpDirectory))
            {
                LoggerManager.Log.Warning("Changing directory to : " + _configuration.SftpDirectory);
                _internalClient.ChangeDirectory(_configuration.SftpDirectory);
            }

            return _internalClient;
        }

        public SftpUploader(IServerConfiguration conf)
        {
            _configuration = conf;
        }

        #region uploading file

        public virtual void Upload(BrainTask task, string filename, int fileCount)
        {
            var file = new System.IO.FileInfo(filename);
            const string transferingPrefix = ".trans";
            // The data first goes to .trans plus the file name, so data.csv is written as
            // .transdata.csv and renamed to data.csv only after the transfer finishes.
            string transferingName = transferingPrefix + file.Name;

            var client = GetClient();
            // The reader is used only for its BaseStream, which is closed when the block ends,
            // before the rename.
            using (var reader = new System.IO.StreamReader(filename))
            {
                if (client.Exists(transferingName))
                {
                    client.DeleteFile(transferingName);
                }

                client.UploadFile(reader.BaseStream, transferingName);
            }

            // Any existing file under the final name is deleted so the rename can take its place.
            if (client.Exists(file.Name))
            {
                client.DeleteFile(file.Name);
            }

            client.RenameFile(transferingName, file.Name);
        }

        public void TestUpload(BrainTask task, string test = "")
        {
            var testfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "uploadtest" + test + ".trash");
            var file = new System.IO.FileInfo(testfile);
            if (!file.Exists)
                file.Create().Close();
            Upload(task, testfile, 1);
        }

        public bool TestConnection(BrainTask task)
        {
            var client = GetClient();
            try
            {
                // A directory listing shows whether the session works; connection errors from
                // GetClient still propagate as exceptions.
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
            // The client is disconnected first, then disposed, and the field is set to null.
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
