// Stand-in for the host SDK's auth base class (BriviRa.StreamingSdk.StreamAuth): the framework's
// OAuth with the channel it works on.
using BriviRa.Quamelix.AddinFramework;

namespace BriviRa.StreamingSdk
{
	public class StreamAuth : OAuth
	{
		public Channel Channel { get; set; }
	}
}
