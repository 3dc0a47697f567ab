/*
 * Exercises the health-check service installer's configuration check against a temporary folder
 * that stands in for its install location. The assemblypath parameter places the installer in that
 * folder, and the tests write the configuration JSON next to it. checkJson is private, so it is
 * called through reflection. Install is called directly and must fail on a broken file. xUnit
 * builds a new instance for each test, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Com.Evdanor.Evdanor_transfer.Core;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class HealthCheckTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly BT_ServiceHealthCheck.Installer _installer = new BT_ServiceHealthCheck.Installer();

        public HealthCheckTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, TransferManager.DefaultConfigDirectory));
            _installer.Context = new InstallContext();
            _installer.Context.Parameters["assemblypath"] = Path.Combine(_folder, "BT_ServiceHealthCheck.dll");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private void CheckJson()
        {
            try
            {
                // Invoke wraps any exception from checkJson in a TargetInvocationException.
                // Rethrowing the inner one lets a failure show its real cause.
                typeof(BT_ServiceHealthCheck.Installer).GetMethod("checkJson", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_installer, null);
            }
            catch (TargetInvocationException e)
            {
                throw new Exception("checkJson failed", e.InnerException);
            }
        }

        [Fact]
        public void CheckJsonAcceptsAMissingOrValidConfiguration()
        {
            // The first call runs with no JSON file at all, and the second with a valid one.
            CheckJson();
            File.WriteAllText(Path.Combine(_folder, TransferManager.DefaultJsonFile), "{ \"LogLevel\": \"info\" }");
            CheckJson();
        }

        [Fact]
        public void ABrokenConfigurationFailsTheInstall()
        {
            // The JSON is cut off after a property name, so it cannot parse.
            File.WriteAllText(Path.Combine(_folder, TransferManager.DefaultJsonFile), "{ \"LogLevel\": ");
            Assert.Throws<InstallException>(() => _installer.Install(new Hashtable()));
        }
    }
}
