using System;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace CyviRia.Http.Auth
{
    /// <summary>
    /// Basic authentication: user and password in one round
    /// </summary>
    public class Basic : BaseAuthenticator
    {
        private readonly SecuredCredentials _credentials;
        private bool _sent;

        public Basic(SecuredCredentials credentials)
        {
            _credentials = credentials;
        }

        public override string Answer(string challenge)
        {
            // A challenge after the credentials were sent means they were refused.
            if (_sent)
            {
                return null;
            }
            _sent = true;
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials.User + ":" + _credentials.SecurePassword.ToUnsecureString()));
        }
    }
}
