/*
 * Applies one millisecond timeout, set at construction and changeable later, to each request this
 * WebClient creates, and decodes text as UTF-8.
 */
using System;
using System.Net;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>A web client whose requests time out after the given milliseconds.</summary>
	public class TimedWebClient : WebClient
	{
		public TimedWebClient(int timeoutMs)
		{
			Timeout = timeoutMs;
			Encoding = System.Text.Encoding.UTF8;
		}

		public int Timeout { get; set; }

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (request != null)
				request.Timeout = Timeout;
			// Timeout does not bound reading or writing the response stream; ReadWriteTimeout
			// covers those steps.
			if (request is HttpWebRequest http)
				http.ReadWriteTimeout = Timeout;
			return request;
		}
	}
}
