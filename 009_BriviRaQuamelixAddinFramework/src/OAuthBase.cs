using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using BriviRa.Quamelix.AddinFramework.Classes;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// Base of a service's auth object: the host's own web service, where the user's linked social accounts and
	/// their tokens are kept.
	/// </summary>
	public class OAuthBase
	{
		/// <summary>Address of the host's web service, ending with "/" (setting XSBASEWEBURL).</summary>
		public string XSBaseWebURL => BaseWebUrl;

		/// <summary>Timeout of the service's web requests, in milliseconds.</summary>
		public int RequestTimeout { get; set; } = 20000;

		static string BaseWebUrl => StaticClass.CheckConfig("XSBASEWEBURL", "xsbaseweburl", "");

		/// <summary>Decides whether a request whose server certificate failed validation may go on.</summary>
		public delegate bool VerifyCertErrorDelegate(string url, HttpWebRequest request, out bool usesFailoverAuth);

		/// <summary>Asked when a server certificate fails validation.</summary>
		public static event VerifyCertErrorDelegate VerifyCertErrorHandler2;

		/// <summary>Shows a certificate failure to the user: message, title, icon.</summary>
		public static event Action<string, string, string> ShowCertErrorHandler2;

		/// <summary>The host web service's proxy for a service's sign-in requests (a request packed by CreateJSONServiceAPIProxyParams).</summary>
		public static string GetServiceAPIAuthUri() => BaseWebUrl + "api/auth/proxy";

		/// <summary>A request for the sign-in proxy, packed as JSON: its address, method, headers and form arguments.</summary>
		public static string CreateJSONServiceAPIProxyParams(string url, Dictionary<string, string> headers, string method, Dictionary<string, string> args)
		{
			return Utils.ToJson(new { url, method, headers, args });
		}

		/// <summary>The signature of a proxy request: the SHA-256 of the service name and the packed request, in hex.</summary>
		public static string GenerateServiceAPIHash(string service, string data)
		{
			using (var sha = SHA256.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(service + (data ?? ""))).Select(b => b.ToString("x2")));
		}

		/// <summary>
		/// The host web service's sign-in relay of a service ("&lt;XSBASEWEBURL&gt;api/auth/&lt;service&gt;"); an absolute address, on
		/// http://localhost/ while XSBASEWEBURL is not set.
		/// </summary>
		public static string GetServiceAPIAuthUri2(string service) => new Uri(new Uri(new Uri("http://localhost/"), BaseWebUrl), "api/auth/" + service).ToString();

		/// <summary>The address of the host's web service proxy for the service.</summary>
		public static string GenerateServiceAPIUri(string service, string jsonData)
		{
			return BaseWebUrl + "api/serviceapi/" + HttpUtility.UrlEncode(service);
		}

		/// <summary>
		/// The linked social account of the given type (and account type and id, where given) with its token;
		/// with scopeValidation, null unless the account granted every scope in the comma-separated list.
		/// </summary>
		public static OAuthSocial2 GetTokenDetails(string appToken, string type, string accountType, string socialAccountId, bool scopeValidation, string scopes)
		{
			var headers = new Dictionary<string, string> { { "Authorization", "token " + appToken } };
			var query = "type=" + HttpUtility.UrlEncode(type);
			if (!string.IsNullOrEmpty(accountType)) query += "&account_type=" + HttpUtility.UrlEncode(accountType);
			var list = Utils.FromJson<OAuthSocial1>(Utils.GenerateHttpWebRequestResponse(BaseWebUrl + "api/auth/social?" + query, "", "GET", null, null, headers));
			var entry = list?.data?.FirstOrDefault(d => string.IsNullOrEmpty(socialAccountId) || d.social_account_id == socialAccountId);
			if (list == null || list.statusCode != 200 || entry == null)
				return null;
			var details = Utils.FromJson<OAuthSocial2>(Utils.GenerateHttpWebRequestResponse(BaseWebUrl + "api/auth/social/" + entry.id, "", "GET", null, null, headers));
			if (details?.data == null || details.statusCode != 200)
				return null;
			details.data.GenerateDetailsObj();
			if (scopeValidation && !string.IsNullOrEmpty(scopes))
			{
				var granted = (details.data.scopes ?? "").Split(',', ' ').Select(s => s.Trim());
				if (scopes.Split(',').Select(s => s.Trim()).Any(s => !granted.Contains(s)))
					return null;
			}
			return details;
		}
	}

	[Serializable]
	public class OAuthSocialData
	{
		public string id;
		public string social_account_id;
	}

	[Serializable]
	public class OAuthSocial2 : OAuthSocialBase
	{
		public OAuthSocialData2 data;

		/// <summary>An account with a token and a name.</summary>
		public bool IsValidUserObj => data != null && !string.IsNullOrEmpty(data.access_token) && !string.IsNullOrEmpty(data.detailsObj?.name);
	}

	/// <summary>One linked social account with its token; details is the account's JSON description.</summary>
	[Serializable]
	public class OAuthSocialData2 : OAuthSocialData
	{
		public string access_token;
		public int account_type;
		public string scopes;
		public string details;
		public OAuthSocialDetails detailsObj;

		public void GenerateDetailsObj()
		{
			detailsObj = Utils.FromJson<OAuthSocialDetails>(details);
		}
	}

	[Serializable]
	public class OAuthSocialDetails
	{
		public string name;
	}
}
