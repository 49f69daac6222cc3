// Stand-in for the host SDK's auth base class (BriviRa.StreamingSdk.StreamAuth): the framework's
// OAuth with the channel it works on (whose user name it takes when it has none), URL encoding and
// plain web requests.
using System;
using System.Text;
using System.Web;
using BriviRa.Quamelix.AddinFramework;

namespace BriviRa.StreamingSdk
{
	/// <summary>HTTP methods of StreamAuth.WebRequest.</summary>
	public enum Method
	{
		GET,
	}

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

		/// <summary>The response body of a request without a body to the address; a failure is thrown.</summary>
		protected string WebRequest(Method method, string url)
		{
			Exception ex = null;
			var response = Utils.GenerateHttpWebRequestResponse(url, null, method.ToString(), null, null, null, null, ref ex);
			if (ex != null)
				throw ex;
			return response;
		}
	}
}
