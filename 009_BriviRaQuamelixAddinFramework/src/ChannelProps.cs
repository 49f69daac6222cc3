using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework.Classes;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// The properties form of one channel (output): the host shows it to add or edit a channel and reaches the
	/// add-in through it.
	/// </summary>
	public class ChannelProps : Form
	{
		/// <summary>The add-in's auth object.</summary>
		protected OAuth _oAuth;

		public IAddinHost Host { get; set; }

		public virtual Channel Channel { get; set; }

		public bool devDebug;

		/// <summary>The add-in's resource managers, searched in order for localized text.</summary>
		protected List<ResourceManager> ResMgrs = new List<ResourceManager>();

		/// <summary>The service's fixed identity.</summary>
		public virtual Guid _serviceId => Guid.Empty;

		public Guid ServiceId => _serviceId;

		public OAuth OAuth => _oAuth;

		/// <summary>The host profile's key for this service's data.</summary>
		public virtual string ProfileId => ServiceId.ToString();

		/// <summary>The host profile's key for this service's per-account data.</summary>
		public virtual string ProfileId2 => ProfileId;

		/// <summary>Sets the broadcast status line the host shows while a stream starts, by its localization code; nothing by default.</summary>
		public virtual void SetBroadcastStatusCode(string code)
		{
		}

		/// <summary>Sets the broadcast status line by its localization code, as SetBroadcastStatusCode; the add-in's own wording of it is not kept.</summary>
		public void SetBroadcastStatusText(string code, string text)
		{
			SetBroadcastStatusCode(code);
		}
		/// <summary>Whether the channel offers ad breaks while live (the host runs them through the auth object's ShowAds).</summary>
		public virtual bool SupportsAds => false;
		/// <summary>The add-in's service name (the form's static ServiceName).</summary>
		public string GetServiceName() => GetType().GetField("ServiceName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string;

		/// <summary>
		/// Takes up the profile's data after the add-in changed it; the data is read from the host at each use, so
		/// nothing is held here that would need reloading.
		/// </summary>
		public virtual void ReloadProperties(string profileId)
		{
		}

		/// <summary>The add-in's monitor of a live stream on this channel; none by default.</summary>
		public virtual IStreamStat CreateStreamMonitor(string channelName) => null;

		/// <summary>The add-in's localized text for the key, else the host's, else the key itself.</summary>
		public string GetLocalizedText(string key)
		{
			return GetLocalizedText(key, key);
		}

		public string GetLocalizedText(string key, string defaultText)
		{
			foreach (var rm in ResMgrs)
			{
				var text = rm.GetString(key, CultureInfo.CurrentUICulture);
				if (text != null)
					return text;
			}
			return QuameLix.Localization.Localize.Localizer.GetLocalizedText(key, defaultText);
		}

		/// <summary>A value the host keeps for the profile (in its share-service data), or the type's default.</summary>
		public T GetProfileData<T>(string profileId, string name)
		{
			var data = LoadProfileData(profileId);
			return data.TryGetValue(name, out var value) && value != null && value.Type != Newtonsoft.Json.Linq.JTokenType.Null ? value.ToObject<T>() : default(T);
		}

		public void SetProfileData(string profileId, string name, object value)
		{
			var data = LoadProfileData(profileId);
			data[name] = value == null ? null : Newtonsoft.Json.Linq.JToken.FromObject(value);
			Host.StoreShareServiceData(profileId, Utils.ToJson(data));
		}

		Dictionary<string, Newtonsoft.Json.Linq.JToken> LoadProfileData(string profileId)
		{
			var json = Host?.LoadShareServiceData(profileId);
			// Data the host keeps under the key that is not an object (e.g. an add-in's account list) holds no profile values.
			return (string.IsNullOrEmpty(json) || !json.TrimStart().StartsWith("{") ? null : Utils.FromJson<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(json))
				?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>();
		}
	}
}
