/*
 * Keeps authentication material for each server id in a Cache: a key pair, certificate PEM,
 * certificate info and SSH fingerprint, plus an in-memory status per id. EnableAuthentication
 * creates the single shared instance, so Singleton stays null until it is called. When a file name
 * is given, Add, Delete, SetCert and SetKeyFingerprint save the cache after each change. The
 * nested EvdanorAuthJson stores keys as PEM strings and rebuilds the key pair on load.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Com.Evdanor.Evdanor_transfer.Utils;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;

namespace Com.Evdanor.Evdanor_transfer.SSO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EvdanorAuthManager
    {
        public static EvdanorAuthManager Singleton { get; private set; }

        /// <summary>
        /// Calling this again replaces the instance, so any statuses held in memory by the previous
        /// one are lost.
        /// </summary>
        public static void EnableAuthentication(string configurationFile = null)
        {
            Singleton = new EvdanorAuthManager(configurationFile);
        }

        /// <summary>
        /// True only when a file name was passed; without one, changes stay in memory.
        /// </summary>
        private readonly bool _shouldSaveAndLoad;

        private readonly Cache<Guid, EvdanorAuthJson> _data;
        private readonly Cache<Guid,BrainAuthStatus> _cache = new Cache<Guid, BrainAuthStatus>(null);

        private EvdanorAuthManager(string fileName = null)
        {
            if (fileName != null)
            {
                _shouldSaveAndLoad = true;
            }
            _data = new Cache<Guid, EvdanorAuthJson>(fileName,true,flushFunc:() => { });
        }

        public AsymmetricCipherKeyPair GetKey(Guid id)
        {
            return _data.Get(id)?.Keys;
        }

        /// <summary>
        /// The id must be registered and have a certificate. NotAfter is compared with local time;
        /// for example, 20 days left gives 20 &lt; 30, so the result is true.
        /// </summary>
        public bool NeedsRenewal(Guid id)
        {
            var cert = new X509Certificate2(_data.Get(id).Certificate.PemToBytes());

            return (cert.NotAfter - DateTime.Now).TotalDays < 30;
        }

        /// <summary>
        /// Writes the private key as PEM text into a new UTF-8 MemoryStream that the caller owns.
        /// It needs a registered id with keys.
        /// </summary>
        public Stream GetKeyStream(Guid id)
        {
            EvdanorAuthJson loaded = _data.Get(id);
            return new MemoryStream(Encoding.UTF8.GetBytes(loaded.Keys.Private.ToPem()));
        }

        public byte[] GetKeyFingerprint(Guid id)
        {
            EvdanorAuthJson loaded = _data.Get(id);
            return loaded.SshFingerPrint;
        }

        /// <summary>
        /// The id must already be registered, because the loaded entry is changed in place before
        /// it is stored again.
        /// </summary>
        public void SetKeyFingerprint(Guid id,byte[] data)
        {
            EvdanorAuthJson json = _data.Get(id);
            json.SshFingerPrint = data;
            _data.Set(id, json, true);
            if (_shouldSaveAndLoad)
            {
                _data.TrySave();
            }
        }

        public string GetCert(Guid id)
        {
            return _data.Get(id)?.Certificate;
        }

        /// <summary>
        /// Unlike Add, this will not create an entry: the id must already be registered.
        /// </summary>
        public void SetCert(Guid id, string cert)
        {
            var loaded = _data.Get(id);
            if (loaded == null)
            {
                throw new Exception("Can't set the certificate if the server is not registered");
            }
            loaded.Certificate = cert;
            _data.Set(id,loaded,true);
            if (_shouldSaveAndLoad)
            {
                _data.Save();
            }
        }

        public SsoJson GetProductInfo(Guid id)
        {
            return _data.Get(id)?.CertInfo;
        }

        public void Add(Guid id, SsoJson productInfo, string cert,AsymmetricCipherKeyPair key)
        {
            _data.Set(id, new EvdanorAuthJson { Certificate = cert, CertInfo = productInfo,Keys = key },true);
            if (_shouldSaveAndLoad)
            {
                _data.Save();
            }
        }

        public void Delete(Guid id)
        {
            _data.Remove(id);
            if (_shouldSaveAndLoad)
            {
                _data.Save();
            }
        }

        public BrainAuthStatus GetAuthentificationStatus(Guid id)
        {
            // Status starts as Configured for registered ids and NotConfigured otherwise, and is
            // computed once per id.
            if(!_cache.IsInCache(id))
            {
                _cache.Set(id, _data.IsInCache(id) ? BrainAuthStatus.Configured : BrainAuthStatus.NotConfigured,false);
            }
            return _cache.Get(id);
        }

        public void SetConfigurationStatus(Guid id,BrainAuthStatus status)
        {
            // Status is only held in memory, so it does not survive a restart; forced, so each
            // stage replaces the one before.
            _cache.Set(id,status,true);
        }

        /// <summary>
        /// Only members marked JsonProperty are serialized. The key pair is written through the two
        /// private PEM properties rather than as an object.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private class EvdanorAuthJson
        {
            /// <summary>
            /// The getter needs Keys to be set. The setter stores one half and rebuilds the pair,
            /// so Pub_Key and Priv_Key can be read in either order.
            /// </summary>
            [JsonProperty("Pub_Key")]
            private string PublicKeyPem
            {
                get
                {
                    return Keys.Public.ToPem();
                }
                set
                {
                    _pubKey = value.FromPem();
                    BuildKeys();
                }
            }

            [JsonProperty("Priv_Key")]
            private string PrivateKeyPem
            {
                get
                {
                    return Keys.Private.ToPem();
                }
                set
                {
                    _priKey = value.FromPem();
                    BuildKeys();
                }
            }

            [JsonProperty("SSHFingerPrint")]
            public byte[] SshFingerPrint { get; set; }

            private AsymmetricKeyParameter _pubKey;
            private AsymmetricKeyParameter _priKey;
            private AsymmetricCipherKeyPair _keys;

            /// <summary>
            /// Assigning a pair splits it into halves and rebuilds _keys through BuildKeys, so it
            /// stays consistent with the PEM setters.
            /// </summary>
            public AsymmetricCipherKeyPair Keys
            {
                get {return _keys;}
                set
                {
                    _priKey = value.Private;
                    _pubKey = value.Public;
                    BuildKeys();
                }
            }

            [JsonProperty("Cert")]
            public string Certificate { get; set; }

            [JsonProperty("CertificateInformation")]
            public SsoJson CertInfo { get; set; }

            /// <summary>
            /// _keys is built only once both halves exist. Until then it keeps its previous value,
            /// which is null for a fresh object.
            /// </summary>
            private void BuildKeys()
            {
                if(_pubKey != null && _priKey != null)
                {
                    _keys = new AsymmetricCipherKeyPair(_pubKey, _priKey);
                }
            }
        }
    }
}
