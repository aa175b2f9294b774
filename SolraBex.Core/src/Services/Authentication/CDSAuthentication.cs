/*
 * Supplies the application id and its friendly name from two Configurable string settings, each
 * with a built-in default. Both getters return the setting only while a Panda authentication
 * service is held. The constructor rejects a null service through Require.IsNotNull.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Authentication.Panda;
using Platform.Diagnostics;
using System;
using System.Linq.Expressions;

namespace SolraBex.Services.Authentication
{
	public class CDSAuthentication
	{
		private static Logger _log = LogManager.GetLogger(typeof(CDSAuthentication));
		private readonly PandaAuthenticationService _pandaAuthenticationService;
		/// <summary>
		/// The lambda names this field itself, and the second argument is the fallback string.
		/// </summary>
		internal static readonly Configurable<string> ApplicationIdDefault = new Configurable<string>(() => ApplicationIdDefault, "YOUR_APPLICATION_ID", null);
		internal static readonly Configurable<string> FriendlyNameDefault = new Configurable<string>(() => FriendlyNameDefault, "CloudDriveDesktop", null);

		public CDSAuthentication(PandaAuthenticationService pandaAuthenticationService)
		{
			this._pandaAuthenticationService = Require.IsNotNull<PandaAuthenticationService>(pandaAuthenticationService, "pandaAuthenticationService");
		}

		/// <summary>
		/// Template for logging configuration errors as method and issue pairs.
		/// </summary>
		private static class LogEvents
		{
			public static LogEventTemplate InvalidConfigurationError = new LogEventTemplate.Builder
			{
				Level = Level.Error,
				Name = "InvalidConfigurationError",
				Message = "Method={0}, Issue={1}"
			}.Build();
		}

		public string AppId
		{
			get
			{
				// The same guard as in AppIdFriendlyName: without the injected service the getter
				// throws ArgumentNullException named for the property.
				if (this._pandaAuthenticationService != null)
				{
					return ApplicationIdDefault.Value;
				}
				throw new ArgumentNullException("AppId");
			}
		}

		public string AppIdFriendlyName
		{
			get
			{
				if (this._pandaAuthenticationService != null)
				{
					return FriendlyNameDefault.Value;
				}
				throw new ArgumentNullException("AppIdFriendlyName");
			}
		}
	}
}
