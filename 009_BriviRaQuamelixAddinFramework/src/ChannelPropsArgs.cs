using System.Collections.Generic;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>What the host hands a properties form it creates: itself, the channel to edit (null to add one) and its options.</summary>
	public class ChannelPropsArgs
	{
		public IAddinHost AddinHost { get; set; }

		public Channel Channel { get; set; }

		/// <summary>Whether the form opens for a new channel.</summary>
		public bool ShowWizardOnLoad { get; set; }

		/// <summary>Integer options by name, e.g. "devDebug" and "pvDebug" (1 = on).</summary>
		public Dictionary<string, int> IntegerProperties { get; } = new Dictionary<string, int>();

		public int GetIntegerProperty(string name)
		{
			return IntegerProperties.TryGetValue(name, out var value) ? value : 0;
		}
	}
}
