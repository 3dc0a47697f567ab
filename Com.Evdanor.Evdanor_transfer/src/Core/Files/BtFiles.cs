namespace Com.Evdanor.Evdanor_transfer.Core.Files
{
    using System;
    using System.Globalization;

    using Newtonsoft.Json;

    /// <summary>
    ///     Represents the information used to display the status of its file in the
    ///     various processes of <see cref="BT_Logic">evdanor-transfer logic</see>.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BtFiles
    {
        /// <summary>
        ///     The current <see cref="FileState">transfer state</see> of the file.
        /// </summary>
        [JsonProperty("State")]
        private FileState _State { get; set; }

        /// <summary>
        ///     Represents the current <see cref="FileState">state</see> of the file in the
        ///     transfer process.
        /// </summary>
        /// <value>
        ///     Any literal of <see cref="FileState">transfer states</see>.
        /// </value>
        /// <seealso cref="FileState" />
        public FileState State => this._State;

        /// <summary>
        ///     The filename that needs to be transferred.
        /// </summary>
        [JsonProperty("Name")]
        private string _Filename { get; set; }

        /// <summary>
        ///     Gets the filename of the file that is going to be transferred.
        /// </summary>
        /// <value>
        ///     A <see cref="System.String">string</see> representing the name of the file.
        /// </value>
        public string Filename => this._Filename;

        /// <summary>
        ///     The date of the upload trial.
        /// </summary>
        [JsonProperty("Date")]
        private string _Date { get; set; }

        /// <summary>
        ///     Gets the date when the upload was attempted.
        /// </summary>
        /// <value>
        ///     A <see cref="System.String">string</see> representing the date of the upload trial.
        /// </value>
        public string Date => this._Date;

        /// <summary>
        ///     The date the file was received by the system.
        /// </summary>
        [JsonProperty("Received")]
        private string _Received { get; set; }

        /// <summary>
        ///     Get the date when the file was received by the system.
        /// </summary>
        /// <value>
        ///     A <see cref="System.String">string</see> representing the received date.
        /// </value>
        public string Received => this._Received;

        /// <summary>
        /// Fixed-width and ordered from year down to second, so text produced with this format
        /// sorts in the same order as the dates it represents.
        /// </summary>
        internal static string DateFormat = "yyyy/MM/dd_HH:mm:ss";

        /// <summary>
        /// Only the state is mutable after construction; the name and both dates stay as they were
        /// built.
        /// </summary>
        public void ChangeState(FileState newState)
        {
            this._State = newState;
        }

        /// <summary>
        ///     Represents the information used to display the status of its file in the
        ///     various processes of <see cref="BT_Logic">evdanor-transfer logic</see>. It is also
        ///     the class that is sent to the Graphical user interface.
        /// </summary>
        /// <param name="filename">
        ///     A <see cref="System.String">string</see> representing the name of the file
        ///     that has been or is about to be transferred.
        /// </param>
        /// <param name="state">
        ///     The <see cref="FileState">transfer state</see> of the file at the time of
        ///     its instanciation.
        /// </param>
        /// <param name="time">
        ///     The <see cref="System.DateTime">date</see> when the <see cref="BtClient"/> tried to transfer the
        ///     file. If the file had been synced multiple times, this <see cref="System.DateTime">DateTime</see>
        ///     is the date of the last trial.
        /// </param>
        /// <param name="recv">
        ///     The <see cref="System.DateTime">date</see> when the file was effectively received by the
        ///     receiver server.
        /// </param>
        /// <seealso cref="FileData" />
        public BtFiles(string filename, FileState state, DateTime time, DateTime recv)
        {
            this._State = state;
            this._Filename = filename;
            // Stored as text in DateFormat; for example 5 March 2024 at 14:07:09 becomes
            // "2024/03/05_14:07:09".
            this._Date = time.ToString(DateFormat, CultureInfo.InvariantCulture);
            // When the receive date equals the trial date exactly, it is taken as not yet received
            // and stored as an empty string rather than a repeated date.
            this._Received = time.Equals(recv) ? "" : recv.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
