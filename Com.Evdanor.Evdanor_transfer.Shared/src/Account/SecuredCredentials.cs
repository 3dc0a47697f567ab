/*
 * Holds a domain, user name and password in SecureString fields and opts only the User, Domain and
 * Password properties into JSON serialization. Password is private in code but is still
 * serialized. Its getter writes either protected text or a ${...} plain-text form, chosen by the
 * shared OutputSecured flag, and its setter reads both forms back. Dispose clears and disposes all
 * three strings.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Com.Evdanor.Evdanor_transfer.Utils;

using Com.Evdanor.Evdanor_transfer.Logging;
using Newtonsoft.Json;


namespace Com.Evdanor.Evdanor_transfer.Account
{
	[JsonObject (MemberSerialization.OptIn)]
	public sealed class SecuredCredentials : IDisposable
	{
		readonly SecureString _usr = new SecureString ();
		readonly SecureString _dmn = new SecureString ();
		SecureString _pwd = new SecureString ();

		public SecuredCredentials ( string dmn , string usr , string pwd )
		{
			Domain = dmn;
			User = usr;

			SetPassword (pwd);
		}

		/// <summary>
		/// Static, so one setting decides the Password format for every instance serialized while
		/// it holds.
		/// </summary>
		public static bool OutputSecured = true;

		[JsonProperty ("User")]
		public string User
		{
			get => SecureStringEnhancer.ToUnsecureString (_usr);
			set => SecureStringEnhancer.FromString (_usr, value);
		}

		public void SetPassword ( string text )
		{
			SecureStringEnhancer.FromString (_pwd, text);
		}

		public SecureString SecurePassword
		{
			get
			{
				return _pwd;
			}
			set
			{
				_pwd = value;
			}
		}

		[JsonProperty ("Domain")]
		public string Domain
		{
			get => SecureStringEnhancer.ToUnsecureString (_dmn);
			set => SecureStringEnhancer.FromString (_dmn, value);
		}

		[JsonProperty ("Password")]
		string Password
		{
			get
			{
				if (OutputSecured)
					return WindowsProtectionManager.Protect (SecureStringEnhancer.ToUnsecureString (_pwd), DataProtectionScope.CurrentUser);

				return "${" + SecureStringEnhancer.ToUnsecureString (_pwd) + "}";
			}

			set
			{
				// The ${...} form is plain text: for "${abc}", Substring(2, 6 - 3) gives "abc".
				if( value[0] == '$' && value[1] == '{' )
				{
					SetPassword (value.Substring (2, value.Length - 3));
					return;
				}

				try
				{
					SetPassword (WindowsProtectionManager.Unprotect (value, DataProtectionScope.CurrentUser));
				}
				catch
				{
					// Protected text that cannot be read with the CurrentUser scope is retried
					// with the LocalMachine scope.
					LoggerManager.Log.Warning ("Failed reading the protected content as CurrentUser, trying with LocalMachine (allow us migrating from older configuration)");
					try
					{
						SetPassword (WindowsProtectionManager.Unprotect (value, DataProtectionScope.LocalMachine));
					}
					catch
					{
						LoggerManager.Log.Error ("Still failed while reading as CurrentUser, password not recoverable !");
						// Rethrows the last failure, so the caller, such as the JSON reader, sees
						// the error.
						throw;
					}
				}
			}
		}

		public void Dispose ()
		{
			_dmn.Clear ();
			_dmn.Dispose ();

			_pwd.Clear ();
			_pwd.Dispose ();

			_usr.Clear ();
			_usr.Dispose ();
		}
	}
}
