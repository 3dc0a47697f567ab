/*
 * Tests how EvdanorDomainManager strips service prefixes to find a customer's domain, and which
 * prefixed host it picks. ClearEvdanorHost is tested directly on host names and a URL.
 * ResolveEvdanorHost is tested with names that resolve to nothing, and through the private
 * TriedDomain cache, which the test fills by reflection to choose the probe results.
 */
using System;
using System.Reflection;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class EvdanorDomainManagerTests
    {
        [Fact]
        public void ClearingKeepsTheCustomersDomain()
        {
            // Every listed prefix is removed, including repeats, and a URL's scheme and path are
            // dropped. A host with none of the prefixes is returned unchanged.
            Assert.Equal("acme.example", EvdanorDomainManager.ClearEvdanorHost("onboard.transfert.acme.example"));
            Assert.Equal("acme.example", EvdanorDomainManager.ClearEvdanorHost("https://a.transfert.b.transfert.acme.example/upload"));
            Assert.Equal("acme.example", EvdanorDomainManager.ClearEvdanorHost("evdanortransfer.acme.example"));
            Assert.Equal("acme.example", EvdanorDomainManager.ClearEvdanorHost("transfer.acme.example"));
            Assert.Equal("files.acme.example", EvdanorDomainManager.ClearEvdanorHost("files.acme.example"));
        }

        /// <summary>
        /// Names here resolve to nothing; the order among candidates that answered is shown through
        /// the manager's own record of its probes.
        /// </summary>
        [Fact]
        public void TheFirstCandidateThatAnswersWinsElseTransfer()
        {
            // An IP address is returned as given. When no candidate answers, the result is
            // transfer. joined to the cleared domain.
            Assert.Equal("127.0.0.1", EvdanorDomainManager.ResolveEvdanorHost("127.0.0.1"));
            string nowhere = "nowhere-" + Guid.NewGuid().ToString("N") + ".invalid";
            Assert.Equal("transfer." + nowhere, EvdanorDomainManager.ResolveEvdanorHost("onboard.transfert." + nowhere));
            Assert.Equal("evdanortransfer.cloud.example", EvdanorDomainManager.ResolveEvdanorHost("cloud.example"));

            // TriedDomain records each probed host and whether it answered; the entries set below
            // decide the outcome without a network answer.
            var probed = (Cache<string, bool>)typeof(EvdanorDomainManager).GetField("TriedDomain", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string domain = "order-" + Guid.NewGuid().ToString("N") + ".example";
            probed.Set("onboard.transfert." + domain, false);
            probed.Set("evdanortransfer." + domain, true);
            probed.Set("transfer." + domain, true);
            // With onboard.transfert. marked as not answering, evdanortransfer. wins over
            // transfer., even when transfer. is what was passed in. Once onboard.transfert. is
            // marked as answering, it wins, so it is tried first.
            Assert.Equal("evdanortransfer." + domain, EvdanorDomainManager.ResolveEvdanorHost("transfer." + domain));
            probed.Set("onboard.transfert." + domain, true, true);
            Assert.Equal("onboard.transfert." + domain, EvdanorDomainManager.ResolveEvdanorHost(domain));
        }
    }
}
