using System.Collections.Generic;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>Named text properties of a service account, as the host keeps them in its share-service data.</summary>
	public class ServiceProperties
	{
		public Dictionary<string, string> Properties = new Dictionary<string, string>();

		public void SetStringProperty(string name, string value) => Properties[name] = value;

		public string GetStringProperty(string name) => Properties.TryGetValue(name, out var value) ? value : null;
	}

	public class ServicePropertiesList : List<ServiceProperties>
	{
		/// <summary>The list kept as JSON; empty when there is no data.</summary>
		public static ServicePropertiesList Deserialize(string data) => (string.IsNullOrEmpty(data) ? null : Utils.FromJson<ServicePropertiesList>(data)) ?? new ServicePropertiesList();

		public string Serialize() => Utils.ToJson(this);
	}
}
