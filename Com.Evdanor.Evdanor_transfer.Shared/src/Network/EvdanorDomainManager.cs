/*
 * Picks the host name to use for a customer domain. It builds up to three candidate hosts, probes
 * them over HTTPS in parallel, and returns the first candidate in list order that answered with
 * status 200 within the delay. Outcomes are kept in a static cache shared by every call, so a
 * domain already tried is not probed again. When no candidate succeeds, a fixed fallback host is
 * chosen. ClearEvdanorHost strips the known prefixes so that ResolveEvdanorHost can rebuild the
 * candidates from any of them.
 */
using Com.Evdanor.Evdanor_transfer.Logging;
using System;
using System.Net;
using System.Threading.Tasks;
using Com.Evdanor.Evdanor_transfer.Utils;
using System.Collections.Generic;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class EvdanorDomainManager {
		/// <summary>
		/// Value in milliseconds, used both as each probe's HTTPS timeout and as the overall wait
		/// in TryDomains.
		/// </summary>
		const int RESOLVE_DELAY = 5000;
		/// <summary>
		/// Holds the outcome for each domain across calls: false while a probe is running or after
		/// it fails, and true after a 200 reply.
		/// </summary>
		static readonly Cache<string, bool> TriedDomain = new Cache<string, bool>();

		static string TryDomains(string[] domains, int msDelay) {
			var tasks = new Task[domains.Length];
			var taskId = 0;

			foreach(var domain in domains) {
				if (TriedDomain.IsInCache(domain)) {
					var resp = TriedDomain.Get(domain);
					tasks[taskId++] = Task.Run(() => resp);
					var value = (resp ? "sucessfull" : "failed");
					LoggerManager.Log.Trace(String.Format(@"[EvdanorDomainManager] Cached test for domain '{0}' is {1}", domain, value));
				} else {
					// The domain is marked false before its probe starts. A later call therefore
					// finds it in the cache and reads false until the probe finishes, instead of
					// starting a second probe.
					TriedDomain.Set(domain, false);
					// ContinueWith is given no options, so the continuation runs whatever the DNS
					// lookup's outcome. Only the HTTPS request's status decides the result.
					tasks[taskId++] = Dns.GetHostEntryAsync(domain).ContinueWith((task_precedent) => {
						var workingDomain = false;
						try {
							var url = "https://" + domain;
							var stream = HttpTools.GetStream(url, msDelay);
							workingDomain = (new HttpRequest(HttpType.Get, url).GetResponse(stream, null, false, TimeSpan.FromMilliseconds(msDelay)).GetStatus() == 200);
						} catch (Exception err) {
							LoggerManager.Log.Info("[EvdanorDomainManager] Can not reach (https) host");
							LoggerManager.Log.Write(Logging.LoggerLevel.MegaTrace, err);
						}
						TriedDomain.Set(domain, workingDomain, true);
						var value = (workingDomain ? "sucessfull" : "failed");
						LoggerManager.Log.Info(String.Format("[EvdanorDomainManager] test for domain '{0}' is {1}", domain, value));
					});
				}
			}

			// This waits at most msDelay in total. Probes still running after that are skipped
			// below, but they keep running and may later set their cache entry to true for the
			// next call.
			Task.WaitAll(tasks, msDelay);
			taskId = 0;
			// The results are scanned in list order, so priority wins over speed. If both the
			// first and the third candidates succeed, the first is returned even when the third
			// finished earlier.
			foreach(var domain in domains) {
				if (tasks[taskId++].IsCompleted) {
					if (TriedDomain.Get(domain)) {
						return domain;
					}
				}
			}

			// An empty string means that no candidate finished with a 200 reply.
			// ResolveEvdanorHost checks for this value.
			return "";
		}

		/// <summary>
		/// Literal IPs skip probing. Candidates are listed in priority order, e.g. acme.example
		/// gives onboard.transfert.acme.example, then evdanortransfer.acme.example, then
		/// transfer.acme.example.
		/// </summary>
		public static string ResolveEvdanorHost(string domain) {
			if (HttpTools.IsIp(domain)) {
				return domain;
			}

			var domainsList = new List<string>();
			string clearDomain = ClearEvdanorHost(domain);
			domainsList.Add("onboard.transfert." + clearDomain);
			domainsList.Add("evdanortransfer." + clearDomain);
			domainsList.Add("transfer." + clearDomain);

			string responseDomain = TryDomains(domainsList.ToArray(), RESOLVE_DELAY);

			// This path is reached when no probe succeeded in time, so the fallback host is
			// returned without being tested.
			if (responseDomain == "") {
				if (clearDomain == "test.cloud.example" || clearDomain == "cloud.example") {
					responseDomain = "evdanortransfer." + clearDomain; //Sécurité pour ne pas appeler l'API en prod et la mettre à jour
				}
				else {
					responseDomain = "transfer." + clearDomain; //Partenaire => on ne va pas se risquer à appeler l'API
				}
			}

			return responseDomain;
		}

		/// <summary>
		/// Examples: onboard.transfert.acme.example gives acme.example, through the ".transfert."
		/// branch. transfert.acme.example also gives acme.example, by dropping its first label,
		/// because it has no leading dot. files.acme.example is returned unchanged. GetHost also
		/// drops any scheme, port and path.
		/// </summary>
		public static string ClearEvdanorHost(string url) {
			var host = HttpTools.GetHost(url);

			//Nouvelle version
			if (host.Contains(".transfert.")) {
				var separator = ".transfert.";
				// LastIndexOf cuts at the last occurrence, so a.transfert.b.transfert.c gives c.
				return host.Substring(host.LastIndexOf(separator) + separator.Length);
			}

			//Cas transferEnterprise / myevdanor
			if (host.StartsWith("evdanortransfer.") || host.StartsWith("transfert.") || host.StartsWith("transfer.")) {
				var parts = host.Split('.');
				return host.Substring(parts[0].Length + 1);
			}

			//Cas On-premise
			return host;
		}
	}
}
