using System;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils;
using CyviRia.Http.Auth.NTLM;

namespace CyviRia.Http.Auth
{
    /// <summary>
    /// NTLM authentication: the negotiate message, then the authenticate message that answers the
    /// server's challenge message
    /// </summary>
    public class Ntlm : BaseAuthenticator
    {
        /// <summary>
        /// Windows' default LmCompatibilityLevel: NTLMv2 responses only
        /// </summary>
        private const int NtlmCompatibility = 3;

        private readonly string _domain;
        private readonly string _user;
        private readonly string _password;
        private NtlmMessages.NegotiateMessage _negotiate;
        private bool _authenticated;

        public Ntlm(SecuredCredentials credentials)
        {
            _domain = credentials.Domain ?? "";
            _user = credentials.User ?? "";
            _password = credentials.SecurePassword.ToUnsecureString() ?? "";
        }

        public override string Answer(string challenge)
        {
            if (_negotiate == null)
            {
                _negotiate = new NtlmMessages.NegotiateMessage(NtlmMessages.AddInitialFlags(NtlmCompatibility, NtlmMessages.NTLM_TYPE1_FLAGS), _domain);
                return "NTLM " + Convert.ToBase64String(_negotiate.GetData());
            }

            // "NTLM <base64 challenge message>"; without it, or after the authenticate message, the
            // server refused.
            string[] words = challenge.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (_authenticated || words.Length < 2)
            {
                return null;
            }
            _authenticated = true;

            var challengeMessage = new NtlmMessages.ChallengeMessage(Convert.FromBase64String(words[1]));
            var authenticate = new NtlmMessages.AuthenticateMessage(_user, _password, _domain, "", challengeMessage, NtlmCompatibility);
            authenticate.AddMic(_negotiate);
            return "NTLM " + Convert.ToBase64String(authenticate.GetData());
        }
    }
}
