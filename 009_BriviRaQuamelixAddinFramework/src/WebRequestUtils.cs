using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriviRa.Quamelix.AddinFramework
{
	public static class WebRequestUtils
	{
		/// <summary>
		/// Sends an HTTP request and returns the response body. A failure is handed back in ex (a WebException also
		/// for an error status), with the error response's body returned when readErrorBody is set. The response and
		/// its headers are handed back too. ipv4Only makes the connection over IPv4.
		/// </summary>
		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, string contentType, Dictionary<string, string> headers, bool readErrorBody, bool ipv4Only, ref WebHeaderCollection responseHeaders, ref WebResponse response, ref Exception ex)
		{
			ex = null;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = method;
				if (!string.IsNullOrEmpty(userAgent)) request.UserAgent = userAgent;
				if (!string.IsNullOrEmpty(accept)) request.Accept = accept;
				if (headers != null)
					foreach (var h in headers)
						if (h.Value != null) request.Headers[h.Key] = h.Value;
				if (ipv4Only)
					request.ServicePoint.BindIPEndPointDelegate = (sp, remote, retries) => new IPEndPoint(IPAddress.Any, 0);
				if (!string.IsNullOrEmpty(data))
				{
					var bytes = Encoding.UTF8.GetBytes(data);
					request.ContentType = contentType ?? (data.TrimStart().StartsWith("{") ? "application/json" : "application/x-www-form-urlencoded");
					using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
				}
				response = request.GetResponse();
				responseHeaders = response.Headers;
				using (var reader = new StreamReader(response.GetResponseStream()))
					return reader.ReadToEnd();
			}
			catch (WebException wex)
			{
				ex = wex;
				response = wex.Response;
				responseHeaders = wex.Response?.Headers;
				if (!readErrorBody || wex.Response == null)
					return null;
				using (var reader = new StreamReader(wex.Response.GetResponseStream()))
					return reader.ReadToEnd();
			}
			catch (Exception e) when (e is UriFormatException || e is NotSupportedException || e is IOException || e is SocketException || e is InvalidOperationException)
			{
				ex = e;
				return null;
			}
		}
	}
}
