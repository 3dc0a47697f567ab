namespace Com.Evdanor.Evdanor_transfer.Update
{
    /// <summary>
    /// Status of the update.
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// No updated available
        /// </summary>
        NotDownloaded,
        /// <summary>
        /// EvdaNor Transfer has to update 
        /// </summary>
        Updating,
        /// <summary>
        /// Evdanor Transfer is up to date, the GUI can restart
        /// </summary>
        Updated,
        /// <summary>
        /// Errors occurs while updating
        /// </summary>
        Error
    }
}
