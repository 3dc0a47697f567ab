using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Core.Files
{
    /// <summary>
    /// File states in the current Evdanor_transfer session
    /// </summary>
    public enum FileState
    {
        /// <summary>
        /// We are waiting to send the file
        /// </summary>
        Waiting,
        /// <summary>
        /// The file has been uploaded on the server
        /// </summary>
        Sent,
        /// <summary>
        /// The file has been deleted on the server
        /// </summary>
        Removed
    }
}
