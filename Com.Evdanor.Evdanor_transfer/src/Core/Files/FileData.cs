namespace Com.Evdanor.Evdanor_transfer.Core.Files
{
    using System;
    using System.IO;

    using Newtonsoft.Json;

    /// <summary>
    ///     Represents the information of a file including its
    ///     size and <see cref="LastModification" /> date.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FileData
    {
        /// <summary>
        ///     The <see cref="System.Int64">long</see> value corresponding
        ///     to the size of the file.
        /// </summary>
        [JsonProperty("Size")]
        private long _Size { get; set; }

        /// <summary>
        ///     Represents the size of the file.
        /// </summary>
        /// <value>
        ///     A <see cref="System.Int64">long</see>
        /// </value>
        public long Size => this._Size;

        /// <summary>
        ///     A <see cref="System.DateTime" /> which represents the last
        ///     modification date of the file.
        /// </summary>
        [JsonProperty("Modif")]
        private DateTime _LastModification { get; set; }

        /// <summary>
        ///     Represents the last modification date of the file.
        /// </summary>
        /// <value>
        ///     A <see cref="System.DateTime">DateTime</see>
        /// </value>
        public DateTime LastModification => this._LastModification;

        /// <summary>
        ///     Represents a full path to the file in the file system.
        /// </summary>
        /// <remarks>Must start with a root.</remarks>
        [JsonProperty("FileName")]
        private string _Name { get; set; }

        /// <summary>
        ///     Represents a full path to the file in the file system.
        /// </summary>
        /// <remarks>Should start with a root.</remarks>
        public string Name => this._Name;

        /// <summary>
        /// The values are stored exactly as given; the path, date and size are not checked against
        /// the file system here, so a record can describe a file that has since changed or been
        /// removed.
        /// </summary>
        public FileData(string filename, DateTime date, long size)
        {
            this._Name = filename;
            this._LastModification = date;
            this._Size = size;
        }

        /// <summary>
        ///     Returns whether this file exists in the file system
        ///     or not.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if this file exists in the file system,
        ///     <c>false</c> otherwise.
        /// </returns>
        public bool Exists()
        {
            // A relative name would be resolved against the current working directory, which is
            // why the path is expected to start with a root.
            return File.Exists(this.Name);
        }
    }
}
