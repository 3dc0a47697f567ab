using System;

namespace Com.Evdanor.Evdanor_transfer.Interface.Popup
{
    /// <summary>
    /// Shows why a server test failed.
    /// </summary>
    public class ServerPopup : BasePopup
    {
        public ServerPopup(Exception e)
            : base("Server test failed", "The server could not be reached with this configuration :\n" + e.Message, null)
        {
        }
    }
}
