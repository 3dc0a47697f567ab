/*
 * Tests the service's control API through the running service and its helpers from ServiceFixture
 * (Folder, ConfigFile, Call), plus the HttpSimpleServer it runs on, started here on ports of its
 * own. The "Service" collection keeps these tests from running at the same time as each other,
 * since they share the one service, its key and its configuration file. Tests that change the
 * service key or the challenge validity put them back in finally blocks, so later tests see the
 * default password again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Service;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Newtonsoft.Json.Linq;
using Xunit;
using static Com.Evdanor.Evdanor_transfer.Tests.ServiceFixture;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    [Collection("Service")]
    public class ControlApiTests
    {
        [Fact]
        public void StartWritesItsFilesAndListens()
        {
            Assert.True(File.Exists(Path.Combine(Folder, TransferManager.DefaultStaticJsonFile)));
            Assert.True(File.Exists(ConfigFile));
            Assert.Equal(200, Call(HttpType.Get, "/hasKey").GetStatus());
        }

        [Fact]
        public void KeyHandshake()
        {
            Assert.Equal("false", Call(HttpType.Get, "/hasKey").GetBodyStr());
            Assert.Equal(200, Call(HttpType.Post, "/setKey", "s3cret", TransferManager.DefaultPassword).GetStatus());
            try
            {
                Assert.Equal("true", Call(HttpType.Get, "/hasKey").GetBodyStr());
                Assert.Equal("true", Call(HttpType.Get, "/checkKey", "s3cret").GetBodyStr());
                Assert.Equal("false", Call(HttpType.Get, "/checkKey", "other").GetBodyStr());
                // The secret passes if it appears either in the configuration file or in the
                // running launcher's service secret; concatenating the two lets the check hold
                // whichever place stores it.
                Assert.Contains("s3cret", File.ReadAllText(ConfigFile) + EvdanorTransfer.MainAppLauncher.serviceSecret.SecurePassword.ToUnsecureString());
            }
            finally
            {
                // Swapping the arguments of the earlier call sets the key back to the default
                // password, authenticating with "s3cret"; the /hasKey check after the finally
                // shows the reset worked.
                Call(HttpType.Post, "/setKey", TransferManager.DefaultPassword, "s3cret");
            }
            Assert.Equal("false", Call(HttpType.Get, "/hasKey").GetBodyStr());
        }

        [Fact]
        public void RequestsWithoutAFreshChallengeAreRefused()
        {
            Assert.Equal(401, Call(HttpType.Get, "/servers").GetStatus());
            Assert.Equal(401, Call(HttpType.Get, "/servers", password: "wrong").GetStatus());
            int validity = AuthenticationChallenge.challengeValidity;
            // A negative validity makes every challenge count as already expired, so even the
            // right password gets 401; once it is restored the same call gets 200.
            AuthenticationChallenge.challengeValidity = -1000;
            try
            {
                Assert.Equal(401, Call(HttpType.Get, "/servers", password: TransferManager.DefaultPassword).GetStatus());
            }
            finally
            {
                AuthenticationChallenge.challengeValidity = validity;
            }
            Assert.Equal(200, Call(HttpType.Get, "/servers", password: TransferManager.DefaultPassword).GetStatus());
        }

        [Fact]
        public void ConfigurationIsProtectedAndReplaced()
        {
            var get = Call(HttpType.Get, "/configuration", password: TransferManager.DefaultPassword);
            Assert.Equal(200, get.GetStatus());
            // The body comes back protected with the machine's data protection scope, so it is
            // unprotected before being parsed as JSON.
            JObject running = JObject.Parse(WindowsProtectionManager.Unprotect(get.GetBodyStr(), System.Security.Cryptography.DataProtectionScope.LocalMachine));
            Assert.Equal(EvdanorTransfer.MainAppLauncher.LogLevel.ToString(), (string)running["LogLevel"], ignoreCase: true);
            Assert.NotNull(running["Uploader"]);

            running["LogLevel"] = "Debug";
            Assert.Equal(200, Call(HttpType.Post, "/configuration", running.ToString(), TransferManager.DefaultPassword).GetStatus());
            Assert.Equal(LoggerLevel.Debug, EvdanorTransfer.MainAppLauncher.LogLevel);
            Assert.Equal("Debug", (string)JObject.Parse(File.ReadAllText(ConfigFile))["LogLevel"], ignoreCase: true);

            // The file as a first start writes it, without the secret.
            running.Remove("ServiceSecret");
            // With this file in place, the broken body below gives 500 and a new launcher
            // (NotSame), which still has LogLevel Debug from the file and still answers with the
            // default password.
            File.WriteAllText(ConfigFile, running.ToString());
            TransferManager before = EvdanorTransfer.MainAppLauncher;
            Assert.Equal(500, Call(HttpType.Post, "/configuration", "{ broken", TransferManager.DefaultPassword).GetStatus());
            Assert.NotSame(before, EvdanorTransfer.MainAppLauncher);
            Assert.Equal(LoggerLevel.Debug, EvdanorTransfer.MainAppLauncher.LogLevel);
            Assert.Equal(200, Call(HttpType.Get, "/servers", password: TransferManager.DefaultPassword).GetStatus());
        }

        /// <summary>
        /// The server the control API runs on, on a port of its own; returns once it accepts.
        /// </summary>
        private static HttpSimpleServer SimpleServer(BrainTask task, HttpSimpleServer.HttpCallable answer, out int port)
        {
            // Binding to port 0 lets the system pick a free port; it is released at once so the
            // server can take it, which leaves a short window where another process could.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new HttpSimpleServer(task, answer, $"http://127.0.0.1:{port}/");
            // Polls for up to 100 tries of 50 ms, about 5 seconds; if no connection succeeds in
            // that time it returns the server anyway, and the test's own connection then fails.
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { }
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            return server;
        }

        /// <summary>
        /// A handler that sets its status and then throws: the response still ends.
        /// </summary>
        [Fact]
        public void SimpleServerEndsTheResponseOfAHandlerThatThrows()
        {
            BrainTask task = BrainTask.Root.AddBrainTask("SimpleServerTest");
            SimpleServer(task, (request, response) =>
            {
                // Setting the status before throwing shows that the 503 reaches the client even
                // though the handler never returns normally.
                response.StatusCode = 503;
                throw new InvalidOperationException("handler failed");
            }, out int port);
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    HttpResponse reply = new HttpRequest(HttpType.Get, $"http://127.0.0.1:{port}/").GetResponse(client.GetStream(), null, false, TimeSpan.FromSeconds(10));
                    Assert.Equal(503, reply.GetStatus());
                }
            }
            finally
            {
                task.Stop();
            }
        }

        [Fact]
        public void SimpleServerStopEndsItsTask()
        {
            BrainTask task = BrainTask.Root.AddBrainTask("SimpleServerTest");
            HttpSimpleServer server = SimpleServer(task, (request, response) => { }, out int port);
            try
            {
                server.Stop();
                // Stop must end the server's task on its own within 10 seconds; the task.Stop in
                // finally only cleans up.
                Assert.True(SpinWait.SpinUntil(() => !task.IsRunning(), 10000));
            }
            finally
            {
                task.Stop();
            }
        }

        [Fact]
        public void ServersFilesAndLogsAnswer()
        {
            // No servers are configured, so the list is empty; removing spaces makes the check
            // independent of how the JSON is formatted.
            Assert.Equal("[]", Call(HttpType.Get, "/servers", password: TransferManager.DefaultPassword).GetBodyStr().Replace(" ", ""));
            Assert.Equal(200, Call(HttpType.Get, "/files", "*.txt", TransferManager.DefaultPassword, false).GetStatus());
            Assert.Equal(200, Call(HttpType.Get, "/files", password: TransferManager.DefaultPassword).GetStatus());
            // An error logged here has to show up in the /logs answer.
            LoggerManager.Log.Error(new Exception("control api log line"));
            Assert.Contains("control api log line", Call(HttpType.Get, "/logs", password: TransferManager.DefaultPassword).GetBodyStr());
        }
    }
}
