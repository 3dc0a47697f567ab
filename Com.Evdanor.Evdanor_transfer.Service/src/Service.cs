/*
 * Runs the transfer service: on start it loads or creates JSON settings beside the executable,
 * configures logging, starts a TransferManager held in a static field, then opens a loopback HTTP
 * listener for a local interface. Every request except GET /hasKey and /checkKey must carry a
 * challenge header checked against the manager's service secret, and POST bodies are decrypted
 * with a key pair made when listening starts. Handlers read and replace that static manager, so
 * OnStart must set it before StartListening; replacing the configuration stops the manager and
 * resets the task tree first.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.ServiceProcess;

using Org.BouncyCastle.Crypto;

using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.SSO;
using Com.Evdanor.Evdanor_transfer.Network;

namespace Com.Evdanor.Evdanor_transfer.Service
{
    public class EvdanorTransfer : ServiceBase
    {
        /// <summary>
        /// Program launcher instance
        /// </summary>
        public static TransferManager MainAppLauncher = null;

        private System.ComponentModel.IContainer components = null;

        public EvdanorTransfer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start the main program
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // All settings, data and log paths are built from the executable's folder, so they
                // do not depend on the process's current directory.
                string executableDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

                string configDirectory = Path.Combine(executableDirectory, TransferManager.DefaultConfigDirectory);
                string dataDirectory = Path.Combine(executableDirectory, TransferManager.DefaultDataDirectory);
                string configFile = Path.Combine(executableDirectory, TransferManager.DefaultJsonFile);
                string configStaticFile = Path.Combine(executableDirectory, TransferManager.DefaultStaticJsonFile);

                // On first run the static settings file is written with defaults, so the load just
                // below always finds a file.
                if (!FileTools.CheckFile(configStaticFile))
                {
                    ConfigurationManager.SaveTo<ServiceSettings>(new ServiceSettings(), configStaticFile, false);
                }

                // These static settings supply the log limits and, through
                // TransferManager.ServiceSettings, the listener port, so they are read before
                // logging is set up.
                ServiceSettings serviceSetting = ConfigurationManager.LoadFrom<ServiceSettings>(configStaticFile, false);

                // We defined the log system
                LoggerManager.Log.SetMaxLogFileNumber(serviceSetting.maxLogFileNumber);
                LoggerManager.Log.SetMaxLogFileSize(serviceSetting.maxLogFileSize);
                LoggerManager.Log.SetFile(Path.Combine(executableDirectory, TransferManager.DefaultLogDirectory, TransferManager.DefaultLogFile));
                LoggerManager.Log.SetOutputLevel(LoggerLevel.Info);
                LoggerManager.Log.EnableLogArchive(true);
                
                // We get back last configuration !
                if (!FileTools.CheckFile(configFile))
                {
                    // First run without a saved configuration: a fresh manager is started once,
                    // written out to create the JSON file, then stopped, so the load below follows
                    // the same path as any later start.
                    MainAppLauncher = new TransferManager(configDirectory, dataDirectory);
                    MainAppLauncher.Start();
                    ConfigurationManager.SaveTo<TransferManager>(MainAppLauncher, configFile, false);
                    MainAppLauncher.Stop();
                }

                try
                {
                    // Loading and at once saving back rewrites the file through the same
                    // serializer, so the file on disk matches the manager just loaded.
                    MainAppLauncher = ConfigurationManager.LoadFrom<TransferManager>(configFile, false);

                    ConfigurationManager.SaveTo<TransferManager>(MainAppLauncher, configFile, false);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Error(new Exception($"Could not load the transferManager from the json file '{configFile}'.", e));
                    // The rethrow reaches the outer catch, which logs again as fatal and rethrows,
                    // so a bad configuration file makes the service fail to start.
                    throw;
                }

                LoggerManager.Log.Info("As asked, we are starting the service !");
            }
            catch (Exception e)
            {
                LoggerManager.Log.Fatal(new Exception("Can not access the config directory !", e));
                throw;
            }

            try
            {
                // An empty secret is filled with the default password, so challenge checks always
                // have a value to compare against; /hasKey still reports such a secret as no key.
                if (SecureStringEnhancer.IsEmpty(MainAppLauncher.serviceSecret.SecurePassword))
                {
                    SecureStringEnhancer.FromString(MainAppLauncher.serviceSecret.SecurePassword, TransferManager.DefaultPassword);
                }

                // The manager is started before the listener opens, because every request handler
                // reads the static manager.
                MainAppLauncher.Start();
                BT_Communication.StartListening();
            }
            catch (Exception e)
            {
                LoggerManager.Log.Fatal(new Exception($"Error starting service : ", e));
                throw;
            }
        }

        /// <summary>
        /// Stop the main programm
        /// </summary>
        protected override void OnStop()
        {
            LoggerManager.Log.Info("As asked, we are stopping the service !");

            // The UI channel is closed before the task tree is stopped, so no request touches the
            // manager while it shuts down.
            BT_Communication.StopListening();

            // We abort all threads
            BrainTask.Root.Stop();
            // The wait for the task tree is capped at five seconds.
            BrainTask.Root.WaitEnd(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Release the components of the service
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Create the components and set the service name
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "BrainTransfer Service";
        }
    }

    /// <summary>
    /// Class containing the Command Pattern that will be apply on input gathered by the server
    /// </summary>
    public static class BT_Communication
    {
        /// <summary>
        /// Task running the communication server
        /// </summary>
        public static BrainTask ComTask = BrainTask.Root.AddBrainTask("Communication");

        //
        // Encryption and requests
        //
        
        private static SecureString defaultPassword = new SecureString();

        //
        // Configuration manager
        //

        /// <summary>
        /// Save the configuration to the drive (so that last configuration from UI will be applied even if service is restarted)
        /// </summary>
        private static void SaveConfiguration()
        {
            // Writes the current static manager to the same JSON file OnStart reads, so the next
            // start resumes with it.
            string configFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, TransferManager.DefaultJsonFile);
            ConfigurationManager.SaveTo<TransferManager>(EvdanorTransfer.MainAppLauncher, configFile, false);
        }

        /// <summary>
        /// Set the configuration from the interface
        /// </summary>
        /// <param name="data">JsonString of the configuration</param>
        public static void SetConfiguration(string data)
        {
            string configFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, TransferManager.DefaultJsonFile);
            // The running manager is stopped and the task tree reset before the new one is built,
            // so two configurations never run side by side.
            EvdanorTransfer.MainAppLauncher.Stop();
            BrainTask.Root.Reset();

            try
            {
                // The new configuration is saved only after it starts, so one that fails to
                // deserialize or start is never written to disk.
                EvdanorTransfer.MainAppLauncher = ConfigurationManager.Deserialize<TransferManager>(data);
                EvdanorTransfer.MainAppLauncher.Start();
                SaveConfiguration();
            }
            catch (Exception e)
            {
                LoggerManager.Log.Error(e);
                EvdanorTransfer.MainAppLauncher.Stop();
                // Recovery reloads the last saved file and restarts it, then the rethrow lets the
                // POST handler answer with an error while the service keeps running on the
                // previous configuration.
                EvdanorTransfer.MainAppLauncher = ConfigurationManager.LoadFrom<TransferManager>(configFile, false);
                // As at start, a file without a secret runs with the default one.
                if (SecureStringEnhancer.IsEmpty(EvdanorTransfer.MainAppLauncher.serviceSecret.SecurePassword))
                    SecureStringEnhancer.FromString(EvdanorTransfer.MainAppLauncher.serviceSecret.SecurePassword, TransferManager.DefaultPassword);
                EvdanorTransfer.MainAppLauncher.Start();
                throw;
            }
        }

        /// <summary>
        /// Test the conncetion to the server
        /// </summary>
        /// <param name="jsonCo">Json of the server</param>
        public static void TestConnection(string jsonCo)
        {
            // Test reports failure by throwing; the exception travels through HandleRequest to the
            // server callback, which answers 500 with its text.
            ServerConfigurationCommunication serverConnecting = ConfigurationManager.Deserialize<ServerConfigurationCommunication>(jsonCo);
            // Connection and test !
            serverConnecting.Test();
        }

        //
        // SSO
        //

        /// <summary>
        /// Try to get a certificate for SSO authentification from the server represented as a json string (and upload the associated public key)
        /// </summary>
        /// <param name="jsonCo">Server to authentificate with</param>
        /// <param name="fatherTask">Task in between</param>
        /// <returns>Url for connection</returns>
        public static string GetCertificate(string jsonCo, BrainTask fatherTask)
        {
            //
            // Initializing structures and classes
            //

            BrainTask currentTask = fatherTask.AddBrainTask("SSO csr manager");
            ServerConfigurationCommunication serverConnecting = ConfigurationManager.Deserialize<ServerConfigurationCommunication>(jsonCo);
            serverConnecting.ActiveInternalProxy();
            // The server's Guid keys every status change and the stored result, and
            // GetEvdanorServerData reads them back by that key.
            Guid serverGuid = serverConnecting.Server.Guid;
            
            //
            // Posting as a configuration
            //

            SsoAuthentificator ssoManager = new SsoAuthentificator(serverConnecting.Server.UrlHost);
            // Status goes NotConfigured, WaitingForSsoOnboarding, GeneratingKeys, GeneratingCsr,
            // Configured, and falls back to NotConfigured on any failure in the background task.
            EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.NotConfigured);

            // Posting first request
            string result;
            try
            {
                // The first request runs synchronously; a failure here is logged, wrapped and
                // thrown to the caller before any background work starts.
                result = ssoManager.FirstRequest();
            }
            catch (Exception e)
            {
                Exception e2 = new Exception("[SSO AUTH] failed while setting up request (after firsts requests) ! See inner exception :\n", e);
                LoggerManager.Log.Fatal(e2);
                throw e2;
            }

            EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.WaitingForSsoOnboarding);
            LoggerManager.Log.Warning("Url for configuring the server is : " + result);

            //
            // Starting task to send certificate
            //

            currentTask.Start(() =>
            {
                try
                {
                    // Waiting for user connection
                    AsymmetricCipherKeyPair pair = null;
                    BrainTask genKeyTask = currentTask.AddBrainTask("TLS key generator");
                    // The 2048-bit key pair is generated in its own task, in parallel with waiting
                    // for the user to finish the SSO step.
                    genKeyTask.Start(() =>
                    {
                        pair = CryptoManager.GetKeyPairWithDotNet(2048);
                    });

                    // Blocks inside the background task until the SSO server reports that the user
                    // completed onboarding.
                    string ssoResponse = ssoManager.WaitForCompletion(currentTask);
                    SsoJson ssoInfo = ConfigurationManager.Deserialize<SsoJson>(ssoResponse);

                    EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.GeneratingKeys);
                    // Key generation gets at most thirty seconds more after the SSO step completes
                    // before the pair is used.
                    genKeyTask.WaitEnd(TimeSpan.FromSeconds(30));
                    EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.GeneratingCsr);
                    string json = ssoManager.GetCertificate(currentTask, ssoInfo, pair.Public, pair.Private);

                    // We save the result to the shared manager, so GUI can ask it !
                    EvdanorAuthManager.Singleton.Add(serverGuid, ssoInfo, json, pair);
                    EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.Configured);
                }
                catch (Exception e)
                {
                    // Failures are only logged here because the caller already has its URL; the
                    // NotConfigured status is how the interface learns of them.
                    LoggerManager.Log.Error(e);
                    EvdanorAuthManager.Singleton.SetConfigurationStatus(serverGuid, BrainAuthStatus.NotConfigured);
                }
            });

            // Returning
            return result;
        }

        /// <summary>
        /// Get the authentication status and product information of a server
        /// </summary>
        /// <param name="guid">Guid to check on the server</param>
        /// <returns>Evdanor server data</returns>
        public static ServerData GetEvdanorServerData(string guid)
        {
            // The GET body must be a Guid string; a malformed one throws, which the server
            // callback turns into a 500 answer.
            Guid serverGuid = new Guid(guid);

            ServerData serverData = new ServerData()
            {
                ServerAuthStatus = EvdanorAuthManager.Singleton.GetAuthentificationStatus(serverGuid),
                TampixAndProductName = "",
            };

            // Product info is looked up only for a Configured server; otherwise the name field
            // stays empty.
            if (serverData.ServerAuthStatus == BrainAuthStatus.Configured)
            {
                SsoJson data = EvdanorAuthManager.Singleton.GetProductInfo(serverGuid);
                if (data == null)
                {
                    LoggerManager.Log.Warning("Null tampix datas !");
                }
                else
                {
                    // The name is the part of User before its first '@', then '@', then
                    // ProductName.
                    serverData.TampixAndProductName = data.User.Substring(0, data.User.IndexOf('@')) + "@" + data.ProductName;
                }
            }
            return serverData;
        }

        //
        // HTTPS server handling
        //

        /// <summary>
        /// Handle HTTP return value in one function
        /// </summary>
        /// <param name="response"></param>
        /// <param name="code"></param>
        /// <param name="body"></param>
        private static void HandleHttpReturn(System.Net.HttpListenerResponse response, int code, string body)
        {
            // Sets the status and writes the body as UTF-8 with a matching Content-Length, only
            // when the body is non-empty.
            response.StatusCode = code;
            if (!String.IsNullOrEmpty(body))
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(body);
                response.ContentEncoding = System.Text.Encoding.UTF8;
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
            }

        }

        /// <summary>
        /// Manage input request on the server and create output appropriately !
        /// </summary>
        /// <param name="input">Input request</param>
        /// <param name="output">Output request</param>
        /// <returns>Response to give</returns>
        public static void HandleRequest(System.Net.HttpListenerRequest input, BrainTask fatherTask, System.Net.HttpListenerResponse output)
        {
            // Only GET /files keeps the files cache; any other request that reaches the end of
            // this method shrinks it to zero entries.
            bool clearFilesCache = true;

            // We get back request and transform it to an enum
            HttpType requestType;
            // The parse result is ignored, so an unrecognized method leaves requestType at the
            // enum's default value.
            System.Enum.TryParse(input.HttpMethod, true, out requestType);
            // PathAndQuery includes any query string, so a path such as /files?x matches none of
            // the cases below.
            string requestFunction = input.Url.PathAndQuery;

            string response = "";
            
            // We authenticate requests that are not 'hasKey / checkKey'
            bool toAuthenticate = true;
            if (requestType == HttpType.Get)
            {
                // These two GET calls skip authentication because the interface uses them before
                // it holds the service key.
                if (requestFunction.Equals("/hasKey") || requestFunction.Equals("/checkKey"))
                {
                    toAuthenticate = false;
                }
            }
            
            if (toAuthenticate)
            {
                try
                {
                    // The challenge header is verified against the current secret; any exception
                    // from the check answers 401 and returns before the body is read.
                    string challenge = input.Headers.Get("evdanor-transfer");
                    AuthenticationChallenge.VerifyAuthenticationChallenge(EvdanorTransfer.MainAppLauncher.serviceSecret.SecurePassword, challenge);
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Write(LoggerLevel.Warning, e);
                    HandleHttpReturn(output, 401, "Authentication of Evdanor-Transfer failed : this data is private");
                    return;
                }
            }

            // We try and get input message
            string body = "";
            byte[] buffer = new byte[0];
            if (input.HasEntityBody)
            {
                // Reads exactly the declared Content-Length, looping because one Read may return
                // fewer bytes; at end of stream it stops and leaves the rest zeroed.
                buffer = new byte[input.ContentLength64];
                int read = 0;
                while (read < buffer.Length)
                {
                    int count = input.InputStream.Read(buffer, read, buffer.Length - read);
                    if (count <= 0)
                    {
                        break;
                    }
                    read += count;
                }
            }

            // GET handling
            if (requestType == HttpType.Get)
            {
                // We get back actual password here
                SecureString password = EvdanorTransfer.MainAppLauncher.serviceSecret.SecurePassword;
                
                // GET bodies are plain UTF-8, unlike POST bodies, which are decrypted first.
                body = System.Text.Encoding.UTF8.GetString(buffer);
                switch (requestFunction)
                {
                    case "/configuration":
                        try
                        {
                            // OutputSecured is turned off only for this serialization and restored
                            // in finally even when it throws; the result is then protected with
                            // machine scope before being sent.
                            SecuredCredentials.OutputSecured = false;
                            response = WindowsProtectionManager.Protect(ConfigurationManager.Serialize<TransferManager>(EvdanorTransfer.MainAppLauncher), System.Security.Cryptography.DataProtectionScope.LocalMachine);
                        }
                        finally
                        {
                            SecuredCredentials.OutputSecured = true;
                        }
                        break;

                    case "/hasKey":
                        // We send an unencrypted message here, as we did not get interface's key for now
                        if (SecureStringEnhancer.IsEmpty(password) || SecureStringEnhancer.IsEqualTo(password, defaultPassword))
                        {
                            response = "false";
                        }
                        else
                        {
                            response = "true";
                        }
                        break;

                    case "/checkKey":
                        // We send an unencrypted message here, as we did not get interface's key for now
                        SecureString toCheckPassword = new SecureString();
                        // The candidate password arrives encrypted for the service's private key
                        // made in StartListening, and is decrypted before comparison.
                        SecureStringEnhancer.FromString(toCheckPassword, System.Text.Encoding.UTF8.GetString(CryptoManager.DecryptWithPrivate(buffer)));

                        // Answers "true" on an empty or default secret or an exact match; for
                        // example, while the secret is still the default, any candidate gets
                        // "true".
                        if (SecureStringEnhancer.IsEmpty(password) || SecureStringEnhancer.IsEqualTo(password, defaultPassword) || SecureStringEnhancer.IsEqualTo(password, toCheckPassword))
                        {
                            response = "true";
                        }
                        else
                        {
                            response = "false";
                        }
                        LoggerManager.Log.Warning("[checkKey] : response is " + response);
                        break;

                    case "/evdanorServerData":
                        response = ConfigurationManager.Serialize(GetEvdanorServerData(body));
                        break;

                    case "/servers":
                        response = ConfigurationManager.Serialize(CommunicationClass.GetServerStatus(EvdanorTransfer.MainAppLauncher));
                        break;

                    case "/files":
                        clearFilesCache = false;
                        // The body is passed through as the files query, and the files cache is
                        // left in place for the next call.
                        response = ConfigurationManager.Serialize(CommunicationClass.GetFilesStatus(EvdanorTransfer.MainAppLauncher, body));
                        break;

                    case "/logs":
                        System.Text.StringBuilder logs = new System.Text.StringBuilder(16384);
                        // Cached log lines are joined as they are, with no separator added between
                        // them.
                        foreach (string line in LoggerManager.Log.MessageCache())
                        {
                            logs.Append(line);
                        }
                        response = logs.ToString();
                        break;

                    default:
                        // An unknown GET path answers 404 with an empty body.
                        output.StatusCode = 404;
                        break;
                }
            }
            // Post handling
            else if (requestType == HttpType.Post)
            {
                // We decrypt body !
                try
                {
                    // An empty body is only logged; decryption is still attempted, and any failure
                    // answers 401 and returns.
                    if (buffer.Length == 0)
                    {
                        LoggerManager.Log.Info("Empty body, cannot decrypt !");
                    }
                    body = System.Text.Encoding.UTF8.GetString(CryptoManager.DecryptWithPrivate(buffer));
                }
                catch (Exception e)
                {
                    LoggerManager.Log.Error(e);
                    output.StatusCode = 401;
                    return;
                }

                switch (requestFunction)
                {
                    case "/setKey":
                        // The decrypted body becomes the new secret and is saved at once, so it
                        // survives a restart and later challenges must use it.
                        EvdanorTransfer.MainAppLauncher.serviceSecret.SetPassword(body);
                        SaveConfiguration();
                        break;

                    case "/testServer":
                        TestConnection(body);
                        output.StatusCode = 200;
                        break;

                    case "/evdanorAuth":
                        {
                            // Returns the onboarding URL at once; enrolment continues in a child
                            // of the communication task.
                            string brainAuth = GetCertificate(body, fatherTask);
                            output.StatusCode = 200;
                            response = brainAuth;
                            break;
                        }

                    case "/configuration":
                        try
                        {
                            // A failed replacement is logged as fatal and rethrown, and the server
                            // callback then answers 500.
                            SetConfiguration(body);
                            output.StatusCode = 200;
                        }
                        catch (Exception e)
                        {
                            LoggerManager.Log.Fatal(e);
                            throw;
                        }
                        finally
                        {
                            // We aggressively clean the memory !!
                            GC.Collect();
                        }
                        break;
                        
                    default:
                        output.StatusCode = 404;
                        break;
                }
            }

            GC.Collect();

            // FilesCache can be null before any /files request, hence the check.
            if (clearFilesCache && CommunicationClass.FilesCache != null)
            {
                CommunicationClass.FilesCache.SetMaxEntry(0);
            }

            // The debug log records status, response text and the request it answers.
            LoggerManager.Log.Write(LoggerLevel.Debug, $"{fatherTask} sending back to interface : '{output.StatusCode} {response}'\nIn response to : '{requestType} {requestFunction}'");
            // An empty response writes no body, leaving only the status code set above.
            if (!String.IsNullOrEmpty(response))
            {
                byte[] responseBuffer = System.Text.Encoding.UTF8.GetBytes(response);
                output.ContentEncoding = System.Text.Encoding.UTF8;
                output.ContentLength64 = responseBuffer.Length;
                output.OutputStream.Write(responseBuffer, 0, responseBuffer.Length);
            }
        }

        /// <summary>
        /// Start the server
        /// </summary>
        public static void Server(BrainTask self)
        {
            // The listener binds only to the loopback address, on the port from the static
            // settings file.
            string listeningUrl = $"http://127.0.0.1:{TransferManager.ServiceSettings.port}/";
            LoggerManager.Log.Warning("Starting server on : " + listeningUrl);
            // Any exception from a request is logged and answered with 500 and the exception text,
            // so one failing request does not stop the listener.
            HttpSimpleServer listener = new HttpSimpleServer(self, (input, output) =>
            {
                try
                {
                    HandleRequest(input, self, output);
                }
                catch (Exception e)
                {
                    Exception e2 = new Exception("[Communication] Service failed responding to the UI", e);
                    LoggerManager.Log.Warning(e2);
                    HandleHttpReturn(output, 500, ExceptionTool.GetExceptionString(LoggerLevel.Warning, e));
                }
            }, listeningUrl);

            // Stopping this task stops the listener, which is how StopListening closes the server.
            self.OnStopTask = new ThreadStart(() =>
            {
                listener.Stop();
            });
        }


        public static void StartListening()
        {
            // Fills the comparison copy of the default password that /hasKey and /checkKey use.
            SecureStringEnhancer.FromString(defaultPassword, TransferManager.DefaultPassword);
            // A key pair is generated before the server starts, so POST decryption and /checkKey
            // have a private key from the first request.
            CryptoManager.GenerateKeys();

            Server(ComTask);
        }

        public static void StopListening()
        {
            ComTask.Stop();
            // The wait for the communication task is capped at two seconds.
            ComTask.WaitEnd(TimeSpan.FromSeconds(2));
        }
    }
}
