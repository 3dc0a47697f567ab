namespace Com.Evdanor.Evdanor_transfer.Core.Download {
	/// <summary>
	/// Type of documents
	/// </summary>
    public enum DocType {
		/// <summary>
		/// The document is in a network site
		/// </summary>
		Networked,
		/// <summary>
		/// The document is on the current computer
		/// </summary>
        Local
	}
}
