using CyviRia.Http.Auth;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using System;
using System.IO;

namespace Com.Evdanor.Evdanor_transfer.SSO
{
    /// <summary>
    /// Defines a certificate renewal process for a single host
    /// (and all its UI)
    /// </summary>
    public class SsoRenew
    {
        private readonly Guid _guid;
        private readonly string _domain;
        private readonly string _origdomain;
        private readonly IServerConfiguration _serverConfiguration;
        /// <summary>
        /// Both paths are appended to the host, so UrlHost must be a bare host with no scheme.
        /// </summary>
        private const string Login = "/sso-server/ws/session/openWithCert";
        private const string Renew = "/sso-server/api/v2/user/{userId}/cert/sign";

        /// <summary>
        /// Creates a task able to renew the certificate of this conf
        /// </summary>
        /// <param name="conf">Conf of the SSO server to renew the cert from, guid must match that cert</param>
        public SsoRenew(IServerConfiguration conf)
        {
            _origdomain = conf.UrlHost;
            _domain = _origdomain;
            
            _guid = conf.Guid;
            _serverConfiguration = conf;
        }
        /// <summary>
        /// Login into SSO via our existing certificate
        /// </summary>
        /// <returns></returns>
        public string LoginCertificate()
        {
            // The connection comes from the configuration, so it is made with the certificate that
            // is about to be replaced. The login has to happen while that certificate is still
            // valid.
            Stream stream = _serverConfiguration.GetStream();
            HttpReader reply = new HttpRequest(HttpType.Post, "https://" + _serverConfiguration.UrlHost + Login)
                .GetResponse(stream, BrainTask.Root.AddBrainTask("Certificate-Renewer - Login"));

            // The body is JSON; RenewCertificate reads user.uuid and token from it.
            if (reply.GetStatus() != 200) { throw new Exception("[SSO-RENEW] Login : request seems to have failed \r\n" + reply.GetBodyStr()); }

            //In our body : has the full login message (org.name, token, tech, user, etc)
            //    Also has the style, labels, certbytes.
            return reply.GetBodyStr();
        }
        /// <summary>
        /// Contacts the domain server and renews certificate of produce @ conf.Guid
        /// </summary>
        public void RenewCertificate()
        {
            //1. Get the old certifica
            //2. Prepare its CSR and contact the SSO
            AsymmetricCipherKeyPair keyPair = EvdanorAuthManager.Singleton.GetKey(_guid);
            SsoJson productInfo = EvdanorAuthManager.Singleton.GetProductInfo(_guid);
            JObject login = JObject.Parse(LoginCertificate());
            // A missing "user" or "token" field makes these lines throw a NullReferenceException.
            string user = login["user"]["uuid"].Value<string>();
            string token = login["token"].Value<string>();

            LoggerManager.Log.Trace("[SSO-RENEW] Login done, trying to do the actual certificate renewal");
            Stream stream = _serverConfiguration.GetStream();
            byte[] body = System.Text.Encoding.UTF8.GetBytes(CryptoManager.GeneratePkcs10CertificationRequestUserAndProduct(user, productInfo.ProductId, keyPair.Public, keyPair.Private));
            // The session token from the login goes in the IPLSSOTOKEN cookie, and {userId} is
            // replaced by the uuid that came back from the login.
            HttpReader reply = new HttpRequest(HttpType.Post, ("https://" + _domain + Renew).Replace("{userId}",user)).AddHeader("Cookie", "IPLSSOTOKEN=" + token)
                .SetBody(body).GetResponse(stream, BrainTask.Root.AddBrainTask("Certificate-Renewer - Renew"));

            if (reply.GetStatus() != 200) { throw new Exception("[SSO-RENEW] Failed to create the certificate :\n" + reply.GetBodyStr()); }

            string certif = reply.GetBodyStr();

            //3. Store the certificate (override, no save of the previous one !) --won't keep the old keys
            EvdanorAuthManager.Singleton.SetCert(_guid, certif);
        }

        /// <summary>
        /// Alternate signature (will create the object internally)
        /// Check every product until it's found
        /// </summary>
        /// <param name="conf"></param>
        public static void RenewCertificate(IServerConfiguration conf)
        {
            // Only the mutual-TLS protocol carries a client certificate that can be renewed.
            if (conf.Protocol != ProtocolType.HttpsEvdanor) { throw new Exception("This uploader can not renew its certificate !"); }
            // Renewing when it is not needed counts as an error, so callers must check
            // NeedsRenewal first or catch this.
            if (!EvdanorAuthManager.Singleton.NeedsRenewal(conf.Guid)) { throw new Exception("This uploader does not need to renew its certificate !"); }
            LoggerManager.Log.Trace("[SSO-RENEW] We will try renewing the certificate !");
            SsoRenew renew = new SsoRenew(conf);
            renew.RenewCertificate();
            LoggerManager.Log.Trace("[SSO-RENEW] Certificate successfully renewed !");
        }
    }
}
