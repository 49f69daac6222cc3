// Stand-in for the host SDK's auth base class (BriviRa.StreamingSdk.StreamAuth): the framework's
// OAuth with the channel it works on, and plain web requests.
using System;
using BriviRa.Quamelix.AddinFramework;

namespace BriviRa.StreamingSdk
{
	/// <summary>HTTP methods of StreamAuth.WebRequest.</summary>
	public enum Method
	{
		GET,
		POST,
		PUT,
		PATCH,
		DELETE,
	}

	public class StreamAuth : OAuth
	{
		public Channel Channel { get; set; }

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
