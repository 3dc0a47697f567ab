using System;

namespace Com.Evdanor.Evdanor_transfer.Interface.Popup
{
    /// <summary>
    /// Shows why the Evdanor authentication set-up failed.
    /// </summary>
    public class FailedCSRPopup : BasePopup
    {
        public FailedCSRPopup(Exception e)
            : base("Evdanor Authentication", "The Evdanor authentication could not be set up :\n" + e.Message, null)
        {
        }
    }
}
