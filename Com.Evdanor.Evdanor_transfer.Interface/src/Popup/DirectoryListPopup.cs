namespace Com.Evdanor.Evdanor_transfer.Interface.Popup
{
    /// <summary>
    /// Lists the directories that will send their files to a new server.
    /// </summary>
    public class DirectoryListPopup : BasePopup
    {
        public DirectoryListPopup(string directories)
            : base("Directories sending to the new server", directories, null)
        {
        }
    }
}
