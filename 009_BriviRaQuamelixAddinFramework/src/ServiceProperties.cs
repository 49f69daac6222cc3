using System.Collections.Generic;
using Newtonsoft.Json;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>One signed-in account of a service as the host keeps it: named text properties (token, user name, ...).</summary>
	public class ServiceProperties
	{
		[JsonProperty("properties")]
		readonly Dictionary<string, string> properties = new Dictionary<string, string>();

		public void SetStringProperty(string key, string value) => properties[key] = value;

		/// <summary>The property's value, or null when it is not set.</summary>
		public string GetStringProperty(string key) => properties.TryGetValue(key, out var value) ? value : null;
	}

	/// <summary>The accounts of a service, kept by the host as one text (JSON).</summary>
	public class ServicePropertiesList : List<ServiceProperties>
	{
		/// <summary>The list a Serialize text holds; empty for null, empty or unreadable text.</summary>
		public static ServicePropertiesList Deserialize(string data)
		{
			try
			{
				return (string.IsNullOrWhiteSpace(data) ? null : Utils.FromJson<ServicePropertiesList>(data)) ?? new ServicePropertiesList();
			}
			catch (JsonException)
			{
				return new ServicePropertiesList();
			}
		}

		public string Serialize() => Utils.ToJson(this);
	}
}
