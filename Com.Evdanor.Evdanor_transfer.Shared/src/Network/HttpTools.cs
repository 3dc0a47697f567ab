/*
 * Static helpers that split a URL or a bare host into its parts and turn it into an IP address, a
 * server configuration or an open stream. They also parse raw HTTP text. Every helper that takes a
 * string goes through GetUri, which assumes https when no scheme is given, so acme.example gets
 * port 443. GetHost wraps IPv6 hosts in brackets, and the IP helpers remove them again before
 * parsing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network {
	public static class HttpTools {
		/// <summary>
		/// A literal IP is returned as is. Otherwise DNS is queried and the first IPv4 address is
		/// preferred, then the first IPv6 one. If neither exists, ip still holds the null left by
		/// the failed TryParse.
		/// </summary>
		public static IPAddress GetIp(string url) {
			var host = GetHost(url);
			if (Regex.IsMatch(host, @"^\[.*\]$")) { // IPv6 brackets removal
				host = host.Substring(1, host.Length - 2);
			}
			IPAddress ip;
			if (IPAddress.TryParse(host, out ip)) {
				return ip;
			}
			var addresses = Dns.GetHostEntry(host).AddressList;
			foreach (var address in addresses) {
				if (address.AddressFamily == AddressFamily.InterNetwork) {
					return address;
				}
			}
			foreach (var address in addresses) {
				if (address.AddressFamily == AddressFamily.InterNetworkV6) {
					return address;
				}
			}
			return ip;
		}

		public static bool IsIp(string url)
		{
			var host = GetHost(url);
			if (Regex.IsMatch(host, @"^\[.*\]$"))
			{ // IPv6 brackets removal
				host = host.Substring(1, host.Length - 2);
			}
			IPAddress ip;
			return IPAddress.TryParse(host, out ip);
		}

		/// <summary>
		/// Any scheme other than "http" maps to Https. With isDirect, a ProxyManager of type None
		/// is attached. Otherwise Proxy stays null, which ProxyManagerExt.GetProxyManager resolves
		/// to ProxyManager.SingleProxy. Parse errors are rethrown with the URL in the message.
		/// </summary>
		public static IServerConfiguration GetConfiguration(string url, bool isDirect = false) {
			try {
				var uri = GetUri(url);

				var ret = new SimpleServerConfiguration() {
					UrlHost = uri.DnsSafeHost,
					Port = uri.Port,
					Protocol = uri.Scheme.Equals("http") ?
						ProtocolType.Http :
						ProtocolType.Https
				};

				if (isDirect) {
					ret.Proxy = new ProxyManager("127.0.0.1", 9999, ProxyType.None);
				}

				return ret;
			} catch (Exception ex) {
				throw new Exception("failed getting URI info, url is " + url, ex);
			}
		}

		public static System.IO.Stream GetDirectStream(string url, int connectionTimeout = 0) {
			return GetConfiguration(url, true).GetStream(connectionTimeout);
		}

		public static System.IO.Stream GetStream(string url, int connectionTimeout = 0) {
			return GetConfiguration(url).GetStream(connectionTimeout);
		}

		public static string GetHostname(string url) {
			var uri = GetUri(url);
			return string.Format("{0}:{1}", GetHost(uri), GetPort(uri));
		}

		public static string GetHost(string url) {
			return GetHost(GetUri(url));
		}

		public static string GetHost(Uri url) {
			var host = url.DnsSafeHost;
			if (host.Contains(":")) // IPv6 addresses
				host = "[" + host + "]";
			return host;
		}

		public static int GetPort(string url) {
			return GetPort(GetUri(url));
		}

		public static int GetPort(Uri url) {
			return url.Port;
		}

		public static string GetRessource(string url) {
			return GetRessource(GetUri(url));
		}

		public static string GetRessource(Uri url) {
			return url.PathAndQuery;
		}

		private static Uri GetUri(string url) {
			if (!url.Contains(Uri.SchemeDelimiter)) {
				url = Uri.UriSchemeHttps + Uri.SchemeDelimiter + url;
			}
			return new Uri(url);
		}

		/// <summary>
		/// Returns the index just past the match, or -1 when search is absent.
		/// </summary>
		private static int EndIndexOf(string inside, string search) {
			int index = inside.IndexOf(search);
			if (index == -1)
				return -1;
			return index + search.Length;
		}

		/// <summary>
		/// Finds where the HTTP headers end. It tries CRLF CRLF first, then bare LF LF, and returns
		/// -1 if neither is present.
		/// </summary>
		public static int GetEnd(string inside) {
			int index = EndIndexOf(inside, "\r\n\r\n");
			if (index == -1)
				index = EndIndexOf(inside, "\n\n");
			return index;
		}

		/// <summary>
		/// Example: Digest realm="r", nonce="n" gives raw, type DIGEST, realm r and nonce n.
		/// Splitting on '=' yields " realm", "\"r\", nonce" and "\"n\"". Each piece after the first
		/// holds the previous key's value, then the next key after the comma. A header without '=',
		/// such as Negotiate, only gets raw and value.
		/// </summary>
		public static Cache<string, string> ParseAuthenticationHeader(string headerValue) {
			var ret = new Cache<string, string>();
			ret.Set("raw", headerValue);
			if (!headerValue.Contains("=")) {
				ret.Set("value", headerValue);
				return ret;
			}

			// The scheme word is stored in upper case. The remainder still starts at its length,
			// because case changes do not change the length.
			var mode = headerValue.Split(' ')[0].ToUpper().Trim();
			var value = headerValue.Substring(mode.Length);

			ret.Set("type", mode);
			var splitValue = value.Split('=');

			string key = null;
			foreach (var s in splitValue) {
				var parsed = s.Trim();
				if (key == null) {
					key = parsed;
					continue;
				}

				// The search for the comma starts at the last quote, so commas inside a quoted
				// value stay in it. For "a,b", qop, the value is a,b and the next key is qop.
				var lastQuote = Math.Max(0, parsed.LastIndexOf('"'));
				var valueEnd = parsed.Substring(lastQuote).LastIndexOf(',');

				if (valueEnd == -1) {
					valueEnd = parsed.Length;
				}
				else {
					valueEnd += lastQuote;
				}

				var val = parsed.Substring(0, valueEnd).Replace("\"", "");

				ret.Set(key.Trim(), val.Trim());


				if (valueEnd != -1) {
					key = parsed.Substring(Math.Min(parsed.Length, valueEnd + 1));
				}
			}

			return ret;
		}
	}
}
