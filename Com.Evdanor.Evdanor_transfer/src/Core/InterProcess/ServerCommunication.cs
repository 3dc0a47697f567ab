using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Core.Upload;

namespace Com.Evdanor.Evdanor_transfer.Core.InterProcess
{
	/// <summary>
	/// Store the server informations to send them to the GUI
	/// </summary>
	public class ServerCommunication
	{
		public String ServerName { get; set; }

		public SenderCommunication Small { get; set; }

		public SenderCommunication Big { get; set; }

		public List<String> AwaitingList { get; set; }

		public ServerStatut Statut { get; set; }

		public static int FileCountLimit = 256;
		public static TimeSpan DurationRedError = new TimeSpan(0, 0, 20);

		/// <summary>
		/// Leaves every property null and Statut at Ok, the enum's first value.
		/// </summary>
		public ServerCommunication()
		{ }

		public ServerCommunication(Server server)
		{
			Statut = ServerStatut.Ok;

			// For example, host "srv", port 21 and protocol FTP give "srv:21 (FTP)".
			ServerName = server.UrlHost + ":" + server.Port + " (" + server.Protocol + ")";

			AwaitingList = new List<string>();
			foreach (String file in server.FilesList)
			{
				// Only the file name is kept and the directory is dropped, so two paths with the
				// same name show twice.
				AwaitingList.Add(Path.GetFileName(file));
			}

			Small = new SenderCommunication(server.SmallSendingThread);
			Big = new SenderCommunication(server.BigSendingThread);

			// The limit is strict, so 256 waiting files stay Ok and 257 raise FileListTooBig.
			if (AwaitingList.Count > FileCountLimit)
			{
				Statut = ServerStatut.FileListTooBig;
			}

			// Checked last so TransferError overrides FileListTooBig. It stays set for 20 seconds
			// after server.LastError: an error at 10:00:00 UTC keeps the status at TransferError
			// until 10:00:20.
			if (server.LastError + DurationRedError > DateTime.UtcNow)
			{
				Statut = ServerStatut.TransferError;
			}
		}
	}

	/// <summary>
	/// ServerStatut is the enum of the state of the EvdaNor Server,
	/// it help to know if a Server need ahivity from the user.
	/// </summary>
	public enum ServerStatut
	{
		/// <summary>
		/// Nothing is wrong with the server.
		/// </summary>
		Ok,
		/// <summary>
		/// The awaiting file list is to big.
		/// </summary>
		FileListTooBig,
		/// <summary>
		/// A transfert error occured at less than <see cref="ServerCommunication.DurationRedError"/> before now.
		/// </summary>
		TransferError,
	}
}
