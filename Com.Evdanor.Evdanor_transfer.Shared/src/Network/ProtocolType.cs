namespace Com.Evdanor.Evdanor_transfer.Network
{
	public enum ProtocolType
	{
		/// <summary>
		/// Secure, Evdanor-specific, unsecure and SFTP variants each pick how the connection is
		/// made.
		/// </summary>
		Http,
		Https,
		HttpsEvdanor,
		HttpsUnsecure,
		Sftp,
		SftpEvdanor
	}
}
