using System.IO;
using Com.Evdanor.Evdanor_transfer.Network;

namespace CyviRia.Http.Auth
{
    /// <summary>
    /// Re-sends a request on the same stream with the authenticator's answer, until the server
    /// stops asking or the authenticator has nothing more to send
    /// </summary>
    public class AuthNegotiator
    {
        private readonly HttpRequest _request;
        private readonly Stream _stream;
        private readonly BaseAuthenticator _authenticator;
        private readonly string _challengeHeaderName;
        private readonly string _responseHeaderName;

        /// <param name="challengeHeaderName">WWW-Authenticate or Proxy-Authenticate</param>
        /// <param name="responseHeaderName">Authorization or Proxy-Authorization</param>
        public AuthNegotiator(HttpRequest initialRequest, Stream stream, BaseAuthenticator authenticator, string challengeHeaderName, string responseHeaderName)
        {
            _request = initialRequest;
            _stream = stream;
            _authenticator = authenticator;
            _challengeHeaderName = challengeHeaderName;
            _responseHeaderName = responseHeaderName;
        }

        /// <summary>
        /// Answers the first reply (a 401 or 407) and the ones that follow with the same status
        /// </summary>
        /// <returns>The first reply with another status, or the last refusal</returns>
        public HttpReader Authenticate(HttpReader firstReply)
        {
            HttpReader reply = firstReply;
            while (reply.GetStatus() == firstReply.GetStatus())
            {
                string answer = _authenticator.Answer(reply.GetHeaderValue(_challengeHeaderName));
                if (answer == null)
                {
                    return reply;
                }
                _request.AddHeader(_responseHeaderName, answer);
                reply = _request.GetResponse(_stream, null, false);
            }
            return reply;
        }
    }
}
