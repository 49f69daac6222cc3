using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>
	/// The host's settings as the framework and the add-ins read them: each from an environment variable, else
	/// from the host program's config file, else a default.
	/// </summary>
	public static class StaticClass
	{
		/// <summary>Setting values that mean "on".</summary>
		public static readonly List<string> PositiveValues = new List<string> { "1", "true", "True", "TRUE", "yes", "Yes", "on" };

		public static string ProductNameShort { get; set; } = "Host";

		// Encoder capabilities of the host's media engine.
		public static bool VceHmqBoostEnable { get; set; }
		public static bool IsNVENCSDK12PresetAvail { get; set; }
		public static bool UseBMSDKEnumForPlayout { get; set; }
		public static string NvencParamLookaheadDepth { get; set; } = "16";

		// Audio track settings of the host's mixer: AudioMode 1 adds the mixed track first.
		public static bool MultitrackCopy { get; set; }
		public static int AudioMode { get; set; }

		/// <summary>Debug output of the add-ins' web calls (setting DEVDEBUG).</summary>
		public static bool DevDebug => CheckConfig("DEVDEBUG", "devdebug", false);

		/// <summary>
		/// The page the services' sign-in sends the browser back to; it hands the result to the add-in's local
		/// listener (setting PLUGINAUTHCALLBACKURL).
		/// </summary>
		public static string PluginAuthCallbackUrl => CheckConfig("PLUGINAUTHCALLBACKURL", "pluginauthcallbackurl", "");

		// The YouTube add-in's application identity at Google (placeholders the services stand-in accepts).
		public static string YouTubeAppName => ProductNameShort;
		public static string YouTubeDevKey => CheckConfig("YOUTUBEDEVKEY", "youtubedevkey", Properties.Resources.YouTubeDevKey);
		public static string YouTubeClientId => CheckConfig("YOUTUBECLIENTID", "youtubeclientid", Properties.Resources.YouTubeClientId_New);
		public static string YouTubeClientSecret => CheckConfig("YOUTUBECLIENTSECRET", "youtubeclientsecret", Properties.Resources.YouTubeclientSecret_New);
		public static string YouTubeApiKey => CheckConfig("YOUTUBEAPIKEY", "youtubeapikey", Properties.Resources.YouTubeApiKey);

		/// <summary>The access the YouTube add-in asks for, comma-separated.</summary>
		public static string YouTubeOutputScope => "https://www.googleapis.com/auth/youtube,https://www.googleapis.com/auth/userinfo.profile,https://www.googleapis.com/auth/userinfo.email";

		public static string[] YouTubeOutputScopeList => YouTubeOutputScope.Split(',');

		/// <summary>The host's main menu has the layout of version 5.0.03 (its stream settings live under "Outputs").</summary>
		public static bool RestructureMainMenuForXbc5003 => CheckConfig("RESTRUCTUREMAINMENUFORXBC5003", "restructuremainmenuforxbc5003", false);
		/// <summary>The friends an account needs to stream on Facebook; 0 for no minimum (setting FACEBOOKMINFRIENDSCOUNTFORSTREAM).</summary>
		public static int FacebookMinFriendsCountForStream => CheckConfig("FACEBOOKMINFRIENDSCOUNTFORSTREAM", "facebookminfriendscountforstream", 0);

		/// <summary>Whether Facebook channels offer ad breaks (setting FACEBOOKSUPPORTADS).</summary>
		public static bool FacebookSupportAds => CheckConfig("FACEBOOKSUPPORTADS", "facebooksupportads", false);
		/// <summary>The Twitch application's client id and secret (settings TWITCHCLIENTID, TWITCHCLIENTSECRET).</summary>
		public static string TwitchClientId => CheckConfig("TWITCHCLIENTID", "twitchclientid", Properties.Resources.TwitchClientId_XSplitApplications);
		public static string TwitchClientSecret => CheckConfig("TWITCHCLIENTSECRET", "twitchclientsecret", Properties.Resources.TwitchClientSecret_XSplitApplications);

		/// <summary>The Twitch scopes the output asks for, comma-separated.</summary>
		public static string TwitchOutputScope => "user:read:email,channel:read:stream_key,channel:manage:broadcast,channel:edit:commercial";

		/// <summary>Web requests go over IPv4 only (setting USEIPV4ONLY).</summary>
		public static bool UseIpV4Only => CheckConfig("USEIPV4ONLY", "useipv4only", false);

		/// <summary>
		/// A setting: the environment variable <paramref name="envName"/> when set, else the attribute
		/// <paramref name="configName"/> of the host's config file (&lt;host&gt;.config.xml, root "config"), else
		/// <paramref name="defaultValue"/>. A value that does not convert to <typeparamref name="T"/> gives the default.
		/// </summary>
		public static T CheckConfig<T>(string envName, string configName, T defaultValue)
		{
			var value = string.IsNullOrEmpty(envName) ? null : Environment.GetEnvironmentVariable(envName);
			if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(configName))
				value = HostConfig?.DocumentElement?.Attributes[configName]?.Value;
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			try
			{
				if (typeof(T) == typeof(bool))
					return (T)(object)PositiveValues.Contains(value);
				return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>An integer setting, as CheckConfig; a value below <paramref name="minValue"/> gives the default.</summary>
		public static int CheckConfig(string envName, string configName, int defaultValue, int minValue)
		{
			var value = CheckConfig(envName, configName, defaultValue);
			return value < minValue ? defaultValue : value;
		}

		static XmlDocument hostConfig;

		static XmlDocument HostConfig
		{
			get
			{
				if (hostConfig != null) return hostConfig;
				var location = Assembly.GetEntryAssembly()?.Location;
				var file = string.IsNullOrEmpty(location) ? null : Path.ChangeExtension(location, ".config.xml");
				var doc = new XmlDocument { XmlResolver = null };
				try
				{
					if (file != null && File.Exists(file)) doc.Load(file);
				}
				catch (XmlException ex)
				{
					Utils.LogException(ex, "Failed reading " + file);
				}
				return hostConfig = doc;
			}
		}
	}
}
