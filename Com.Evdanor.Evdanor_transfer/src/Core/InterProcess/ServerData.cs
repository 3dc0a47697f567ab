using Com.Evdanor.Evdanor_transfer.SSO;
using System;
using System.Linq;

namespace Com.Evdanor.Evdanor_transfer.Core.InterProcess
{
    /// <summary>
    /// Used to store all major data from a server
    /// </summary>
    public class ServerData
    {
        #region Attribut

        /// <summary>
        /// Both fields stay unset until a caller assigns them; nothing here fills them.
        /// </summary>
        public String TampixAndProductName;
        public BrainAuthStatus ServerAuthStatus;

        #endregion Attribut
    }
}
