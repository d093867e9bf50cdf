using System;

namespace CCServerProxies.Security
{
	/// <summary>
	/// Tells the service methods which provider serves a call, and where the content server is.
	/// </summary>
	public class SecurityContext
	{
		/// <summary>
		/// None and IgnoreService are one option under two names: no service, the libraries on
		/// this machine. UseService reaches the content server at RemoteHost.
		/// </summary>
		public enum AccessOptionEnum
		{
			None,
			IgnoreService = None,
			UseService
		}

		private AccessOptionEnum m_accessOption;
		private string m_remoteHost;

		/// <summary>
		/// remoteHost is host:port of the content server, or any name for a desktop context; the
		/// cache keys its folder by it, so it is never null.
		/// </summary>
		public SecurityContext(AccessOptionEnum accessOption, string remoteHost)
		{
			m_accessOption = accessOption;
			m_remoteHost = remoteHost == null ? "localhost" : remoteHost;
		}

		public AccessOptionEnum AccessOption
		{
			get { return m_accessOption; }
		}

		public string RemoteHost
		{
			get { return m_remoteHost; }
		}
	}
}
