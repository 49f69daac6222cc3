using System;
using System.Collections.Generic;
using System.Linq;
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

		/// <summary>Asked when a service's certificate fails validation: whether to go on, and whether the failover sign-in is used.</summary>
		public delegate bool VerifyCertErrorDelegate(string url, System.Net.HttpWebRequest request, out bool usesFailoverAuth);

		public static event VerifyCertErrorDelegate VerifyCertErrorHandler2;

		/// <summary>Shows a certificate error (message, title, icon).</summary>
		public static event Action<string, string, string> ShowCertErrorHandler2;

		/// <summary>
		/// The request the host's web service forwards to a service (its proxy for calls that need the host's own
		/// credentials): address, headers, method and form parameters, as JSON.
		/// </summary>
		public static string CreateJSONServiceAPIProxyParams(string url, Dictionary<string, string> headers, string method, Dictionary<string, string> args)
		{
			return Utils.ToJson(new { url, headers, method, @params = args });
		}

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
