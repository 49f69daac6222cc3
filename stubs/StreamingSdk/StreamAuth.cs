// Stand-in for the host SDK's auth base class (BriviRa.StreamingSdk.StreamAuth): the framework's
// OAuth with the channel it works on (whose user name it takes when it has none) and URL encoding.
using System.Text;
using System.Web;
using BriviRa.Quamelix.AddinFramework;

namespace BriviRa.StreamingSdk
{
	public class StreamAuth : OAuth
	{
		Channel channel;

		public Channel Channel
		{
			get => channel;
			set
			{
				channel = value;
				if (value != null && string.IsNullOrEmpty(Username))
					Username = value.Username;
			}
		}

		protected string UrlEncode(string s) => UrlEncode(s, Encoding.UTF8);

		protected string UrlEncode(string s, Encoding encoding) => HttpUtility.UrlEncode(s ?? "", encoding);
	}
}
