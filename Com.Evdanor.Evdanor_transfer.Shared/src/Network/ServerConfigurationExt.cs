/*
 * Resolves a configuration's UrlHost to an IP address through HttpTools.GetIp.
 */
using System.Net;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class ServerConfigurationExt {
		public static IPAddress GetIp(this IServerConfiguration self)
		{
			return HttpTools.GetIp(self.UrlHost);
		}
	}
}
