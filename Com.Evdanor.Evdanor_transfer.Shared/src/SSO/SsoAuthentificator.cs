using System;
using System.Linq;
using System.IO;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json;
using System.Text;
using Org.BouncyCastle.Crypto;

namespace Com.Evdanor.Evdanor_transfer.SSO
{
    /// <summary>
    /// Drives the onboarding with the SSO server: FirstRequest, then WaitForCompletion until a body
    /// comes back, then GetCertificate with the same instance, because the poll URL and code live
    /// in its fields.
    /// </summary>
    public class SsoAuthentificator
    {
        private readonly string _targetHost;
        private readonly string _ssoUrl;
        private readonly IServerConfiguration _serverConfiguration;
        private const string Board = "/ws/transfer/board";
        private const string Signing = "/ws/transfer/sign?code=";

        private string _pollUrl;
        private string _confUrl;
        private string _code;

        public ProxyManager GetProxy()
        {
            return _serverConfiguration.Proxy;
        }
        public SsoAuthentificator(string target)
        {
            _targetHost = target;
            // All later requests are built from this base, so the target must be a bare host; a
            // scheme or path in it would be doubled here.
            _ssoUrl = "https://" + _targetHost + "/sso-server";
            // Plain HTTPS on port 443 with a 20000 ms timeout; no client certificate is available
            // yet during onboarding.
            _serverConfiguration = new SimpleServerConfiguration
            {
                UrlHost = _ssoUrl,
                Protocol = ProtocolType.Https,
                Port = 443,
                Proxy = ProxyManager.SingleProxy,
                TimeOut = 20000
            };

            //Checking if we can output anything (the URL's valid, we fake-use the stream ..)
            _serverConfiguration.GetStream().Dispose();
        }

        /// <summary>
        /// Start communication with SSO server
        /// </summary>
        /// <returns>The url to which the user should confirm his onboarding request</returns>
        public string FirstRequest()
        {
            using (var stream = _serverConfiguration.GetStream())
            {
                // A null or read-only stream cannot carry the POST, so we fail here before
                // building the request.
                if (stream == null || !stream.CanWrite) { throw new Exception("Invalid stream : can not write."); }

                HttpReader reply;
                try
                {
                    reply = new HttpRequest(HttpType.Post, _ssoUrl + Board)
                        .GetResponse(stream, BrainTask.Root.AddBrainTask("CSR_boarding"));
                }
                catch
                {
                    LoggerManager.Log.Error("[SSO FAILED] : while accessing SSO onboard URL");
                    throw;
                }

                // The board call answers 201 Created; any other status, 200 included, is treated
                // as a failure.
                if (reply.GetStatus() != 201)
                {
                    Exception exception = new Exception("SSO : request seems to have failed \r\n" + reply.GetBodyStr());
                    LoggerManager.Log.Error(exception);
                    throw exception;
                }
                // The Location header holds the URL to poll and the body holds the confirmation
                // URL shown to the user.
                _pollUrl = reply.GetHeaderValue("Location");
                _confUrl = reply.GetBodyStr();

                //We also want the code (used to match user confirmation)
                try
                {
                    // The code is the last path segment. For ".../poll/abc123" it gives "abc123";
                    // a URL with no '/' gives the whole string, because LastIndexOf returns -1 and
                    // Substring starts at 0.
                    _code = _pollUrl.Substring(_pollUrl.LastIndexOf('/') + 1);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Fatal(new Exception("Unable to get the code from the URL !\n",e));
                    throw;
                }
            }
            //Try to communicate on reverse proxy (to send our nonce)
            using (var stream = _serverConfiguration.GetStream()) //We are still running without proxy
            {
                try
                {
                    // Sends the confirmation URL through the target host instead of the host the
                    // server named; a 302 shows the reverse proxy path works.
                    string testingRequest = _confUrl.Replace(HttpTools.GetHost(_confUrl), _targetHost);
                    if (new HttpRequest(HttpType.Get, testingRequest).GetResponse(stream).GetStatus() == 302)
                    {
                        // Both URLs are rewritten only when the probe answered 302, so polling and
                        // confirmation use the same host.
                        _pollUrl = _pollUrl.Replace(HttpTools.GetHost(_pollUrl), _targetHost);
                        _confUrl = _confUrl.Replace(HttpTools.GetHost(_confUrl), _targetHost);
                        LoggerManager.Log.Info("Using reverse proxified SSO");
                    }
                    else
                    {
                        LoggerManager.Log.Info("Using (old) non-reverse proxified SSO");
                    }
                }
                catch
                {
                    LoggerManager.Log.Warning("[SSO WARNING] : while accessing RP SSO URL");
                    LoggerManager.Log.Info("Using (old) non-reverse proxified SSO");
                }
                return _confUrl;
            }
        }

        /// <summary>
        /// This methods needs to be called until you receive a Certificate !
        /// </summary>
        /// <param name="task">The task instance to stop onboarding</param>
        /// <returns></returns>
        public string WaitForCompletion(BrainTask task)
        {
            int status = 0;
            //Polling requests are rather fast to answer, meaning the reply can come single-packet without buffering .. 
            //Which is bad because we want to (shortly) wait inbetween polls !
            //So we wait between polls
            HttpMessage request = new HttpRequest(HttpType.Get, _pollUrl);
            HttpReader reply = null;
            DateTime startTime = DateTime.UtcNow;
            // Each turn first waits 2.5 s, or less if the task is stopped, so polls stay spaced
            // out. The loop ends on the first 200.
            while (status != 200 && !task.WaitStop(2500))
            {
                try
                {
                    using (System.IO.Stream stream = _serverConfiguration.GetStream())
                    {
                        reply = request.GetResponse(stream, task);
                        status = reply.GetStatus();
                        LoggerManager.Log.Info("[SSO waiting] Current status is : " + status);
                    }
                }
                catch(Exception e)
                {
                    Exception newEx = new Exception("[SSO FAILED] : failed setting up a proper connection to get the SSO's answer !\nFor more details, see inner exception :\n", e);
                    LoggerManager.Log.Error(newEx);
                    // After a connection failure we wait an extra 5 s on top of the usual 2.5 s
                    // before trying again.
                    task.WaitStop(5000);
                }
                // A 4xx or 5xx status is only logged. Polling goes on until 200, a stop request or
                // the timeout.
                if (status >= 400)
                {
                    LoggerManager.Log.Warning("[SSO WARNING] Unexpected SSO response !");
                }
                if (task.IsStop()) 
                {
                    throw new Exception("[SSO FAILED] : we were requested to stop !");
                }
                // TimeSpan.Minutes is only the minutes part (0 to 59) and ignores whole hours, so
                // this fires from the 31st minute onward, while elapsed time is still under an
                // hour.
                if(DateTime.UtcNow.Subtract(startTime).Minutes > 30) //Expiration of the onboarding request
                {
                    throw new Exception("[SSO FAILED] : onboarding timed out ! (hey you had 30 minutes !)");
                }
            }
            // Reached when status is 200 or the task was stopped during a wait; a stop leaves no
            // reply or one that is not 200.
            if (reply == null || status != 200) { throw new Exception("[SSO FAILED] : no response body !"); }
            return reply.GetBodyStr();
        }

        /// <summary>
        /// Sends a request to the SSO URL, and sends back the obtained certificate (PEM format)
        /// </summary>
        /// <param name="task"></param>
        /// <param name="jsonObj"></param>
        /// <returns></returns>
        public string GetCertificate(BrainTask task, SsoJson jsonObj, AsymmetricKeyParameter pubKey = null, AsymmetricKeyParameter priKey = null)
        {
            // The CSR is signed by the key pair passed in. When pubKey and priKey are left null,
            // CryptoManager decides which keys are used.
            Stream stream = _serverConfiguration.GetStream();
            //Format : {user:[uuid from first answer], productId}
            byte[] body = Encoding.UTF8.GetBytes(CryptoManager.GeneratePkcs10CertificationRequestUserAndProduct(jsonObj.User,jsonObj.ProductId,pubKey,priKey));
            // _code comes from FirstRequest; if that was not called first, the URL ends in "code="
            // with nothing after it.
            HttpReader reply = new HttpRequest(HttpType.Post, _ssoUrl + Signing + _code)
                .SetBody(body).GetResponse(stream, task);

            if (reply.GetStatus() != 200) { throw new Exception("Failed to create the certificate :\n" + reply.GetBodyStr()); }

            return reply.GetBodyStr();
        }
    }

    /// <summary>
    /// OptIn: only members tagged with JsonProperty are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SsoJson
    {
        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("productId")]
        public string ProductId { get; set; }

        //Needed for jsonconvert, not interesting for the rest
        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; }

        [JsonConstructor]
        public SsoJson(){}
    }
}
