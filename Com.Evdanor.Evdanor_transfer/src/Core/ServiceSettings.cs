using System.ComponentModel;
using Newtonsoft.Json;

namespace Com.Evdanor.Evdanor_transfer.Core
{
    /// <summary>
    ///     Special configurations for the service that runs the transfer manager.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ServiceSettings
    {
        /// <summary>
        ///     Port on which the interprocess service runs on Evdanor Transfer Manager.
        /// </summary>
        [JsonProperty("Port")]
        [DefaultValue(4288)]
        public int port = 4288;

        /// <summary>
        /// Upper bound on the number of log files kept; default 60.
        /// </summary>
        [JsonProperty("MaxLogFilesNumber")]
        [DefaultValue(60)]
        public int maxLogFileNumber = 60;

        /// <summary>
        /// Log size limit; the unit is set by the logger that reads it.
        /// </summary>
        [JsonProperty("MaxLogFilesSize")]
        [DefaultValue(30)]
        public int maxLogFileSize = 30;
    }
}
