using Renci.SshNet;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// SftpClient extension methods.
    /// </summary>
    public static class SftpClientExt
    {
        /// <summary>
        /// Returns <tt>true</tt> if <tt>client</tt> is disposed, <tt>false</tt> otherwise.
        /// </summary>
        /// <param name="self">This SFTP client.</param>
        /// <returns>Wether this client is disposed or not.</returns>
        public static bool IsDisposed(this SftpClient self)
        {
            // A null client counts as disposed, as does one that is not connected.
            try
            {
                return self == null || !self.IsConnected;
            }
            catch
            {
                // Any exception while reading the connection state is also taken to mean disposed.
                return true;
            }
        }

        /// <summary>
        /// Connects <tt>self</tt> to the server its connection info names (host, port and
        /// authentication come from <tt>configuration</tt> already); the configuration's time-out,
        /// when set, bounds the connection and each SSH request.
        /// </summary>
        /// <param name="self">This SFTP client.</param>
        /// <param name="configuration">The server configuration the client was built from.</param>
        public static void Connect(this SftpClient self, IServerConfiguration configuration)
        {
            if (configuration.TimeOut > 0)
            {
                self.ConnectionInfo.Timeout = System.TimeSpan.FromMilliseconds(configuration.TimeOut);
            }
            self.Connect();
        }
    }
}
