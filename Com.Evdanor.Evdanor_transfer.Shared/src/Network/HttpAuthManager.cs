/*
 * Sends an HTTP request and, when the server or proxy asks for credentials, picks a scheme from
 * the challenge and leaves the retry to an AuthNegotiator. The first reply's status decides: 200,
 * 201 and 204 return it unchanged, 401 and 407 choose the server or proxy header pair, 403 throws,
 * and anything else is returned with a warning. GetAuth separately builds a Basic header value and
 * rejects every other scheme except None.
 */
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;
using System;
using System.IO;
using System.Text;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Dynamic management of authentication for HTTP
    /// </summary>
    public static class HttpAuthManager
    {
        /// <summary>
        /// Global switch: when true, whatever scheme the challenge names is replaced by BASIC.
        /// </summary>
        public static bool OverrideAuthToBasic = false;

        [Obsolete("Authentication should be handled differently, see NegotiateAuth for more authentication method support")]
        public static string GetAuth(HttpAuthType type, SecuredCredentials cred)
        {
            if (type == HttpAuthType.None) { return ""; }
            if (type != HttpAuthType.Basic) { throw new NotSupportedException("For non-basic auth, please use NegotiateAuth"); }
            // Base64 of "user:password" in UTF-8: user "u" with password "p" gives "dTpw", so the
            // result is "Basic dTpw".
            string message = Convert.ToBase64String(Encoding.UTF8.GetBytes(cred.User + ":" + cred.SecurePassword.ToUnsecureString()));
            return "Basic " + message;
        }

        public static HttpReader NegotiateAuth(Stream stream, HttpRequest initialRequest, SecuredCredentials credentials)
        {
            LoggerManager.Log.Info("HTTP : Negotiating authentication");
            string challengeHeader = "none";
            string responseHeader = "none";

            // The first attempt carries no credentials; its reply tells whether authentication is
            // needed and which header pair to use.
            HttpReader reply = initialRequest.GetResponse(stream, null, false);
            switch (reply.GetStatus())
            {
                case 200:
                case 201:
                case 204:
                    return reply;
                case 401:
                    challengeHeader = "WWW-Authenticate";
                    responseHeader = "Authorization";
                    break;
                case 407:
                    challengeHeader = "Proxy-Authenticate";
                    responseHeader = "Proxy-Authorization";
                    break;
                case 403:
                    throw new Exception("Invalid authentication ?");
                default:
                    LoggerManager.Log.Warning("Seems like it's not an authentication issue");
                    return reply;
            }
            string authType = "BASIC"; // We default to BASIC auth
            if (reply.GetHeaderValue(challengeHeader) != "")
            {
                // Only the first word counts and it is upper-cased: "Basic realm=\"x\"" gives
                // BASIC, while "Negotiate" gives NEGOTIATE, which has no case below and throws.
                authType = reply.GetHeaderValue(challengeHeader).Trim().Split(' ')[0].ToUpper(); // We take the first word as the auth required
                if (OverrideAuthToBasic)
                {
                    LoggerManager.Log.Debug("Authentication scheme was '" + authType + "', but is forced to 'BASIC'");
                    authType = "BASIC";
                }
            }
            else
            {
                LoggerManager.Log.Debug("No authentication scheme provided, will default to 'BASIC'");
            }
            CyviRia.Http.Auth.BaseAuthenticator baseAuthenticator = null;
            switch (authType)
            {
                case "BASIC":
                    baseAuthenticator = new CyviRia.Http.Auth.Basic(credentials);
                    break;
                case "NTLM":
                    baseAuthenticator = new CyviRia.Http.Auth.Ntlm(credentials);
                    break;
            }
            LoggerManager.Log.Info("HTTP(S) using authentication " + authType);
            // The chosen scheme is logged before this check, so an unsupported one still shows up
            // in the log.
            if (baseAuthenticator == null)
            {
                throw new NotImplementedException("unsupported authentication method : " + authType);
            }
            CyviRia.Http.Auth.AuthNegotiator authNegotiator = new CyviRia.Http.Auth.AuthNegotiator(initialRequest, stream, baseAuthenticator, challengeHeader, responseHeader);
            // The negotiator gets the challenge reply and both header names, so it can answer a
            // server (401) or a proxy (407) the same way.
            return authNegotiator.Authenticate(reply);
        }
    }
}
