// Stand-in for the Vimeo client library (VimeoDotNet): the client, its sign-in part and the models that
// the Vimeo add-in uses, with only the members it calls, talking to the service's web API for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BriviRa.Quamelix.AddinFramework.Classes;
using Newtonsoft.Json.Linq;

namespace VimeoDotNet
{
	public interface IVimeoClient
	{
		/// <summary>The service's sign-in page for this client, which sends the browser back to redirectUri with a code.</summary>
		string GetOauthUrl(string redirectUri, IEnumerable<string> scope, string state);

		/// <summary>The signed-in user.</summary>
		Task<Models.User> GetAccountInformationAsync();
	}

	public class VimeoClient : IVimeoClient
	{
		readonly string clientId, accessToken;

		public VimeoClient(string clientId, string clientSecret)
		{
			this.clientId = clientId;
		}

		public VimeoClient(string accessToken)
		{
			this.accessToken = accessToken;
		}

		/// <summary>The service's web API address (setting VIMEOAPIURL).</summary>
		internal static string ApiUrl => StaticClass.CheckConfig("VIMEOAPIURL", "vimeoapiurl", "https://api.vimeo.com");

		public string GetOauthUrl(string redirectUri, IEnumerable<string> scope, string state)
		{
			return string.Format("{0}/oauth/authorize?response_type=code&client_id={1}&redirect_uri={2}&scope={3}&state={4}", ApiUrl,
				Uri.EscapeDataString(clientId ?? ""), Uri.EscapeDataString(redirectUri ?? ""), Uri.EscapeDataString(string.Join(" ", scope ?? Enumerable.Empty<string>())), Uri.EscapeDataString(state ?? ""));
		}

		public Task<Models.User> GetAccountInformationAsync()
		{
			return Task.Run(() =>
			{
				using (var web = new WebClient { Encoding = Encoding.UTF8 })
				{
					web.Headers[HttpRequestHeader.Authorization] = "bearer " + accessToken;
					var me = JObject.Parse(web.DownloadString(ApiUrl + "/me"));
					var uri = (string)me["uri"] ?? "";
					return new Models.User { Name = (string)me["name"], Id = long.TryParse(uri.Substring(uri.LastIndexOf('/') + 1), out var id) ? id : (long?)null };
				}
			});
		}
	}
}

namespace VimeoDotNet.Authorization
{
	public interface IAuthorizationClient
	{
		Models.AccessTokenResponse GetAccessToken(string authorizationCode, string redirectUri);

		bool VerifyAccessToken(string accessToken);

		Task<bool> VerifyAccessTokenAsync(string accessToken);
	}

	public class AuthorizationClient : IAuthorizationClient
	{
		readonly string clientId, clientSecret;

		public AuthorizationClient(string clientId, string clientSecret)
		{
			this.clientId = clientId;
			this.clientSecret = clientSecret;
		}

		/// <summary>Exchanges the sign-in code for a token (client credentials in Basic auth); a refusal throws WebException.</summary>
		public Models.AccessTokenResponse GetAccessToken(string authorizationCode, string redirectUri)
		{
			using (var web = new WebClient { Encoding = Encoding.UTF8 })
			{
				web.Headers[HttpRequestHeader.Authorization] = "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
				web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
				var reply = JObject.Parse(web.UploadString(VimeoClient.ApiUrl + "/oauth/access_token",
					"grant_type=authorization_code&code=" + Uri.EscapeDataString(authorizationCode ?? "") + "&redirect_uri=" + Uri.EscapeDataString(redirectUri ?? "")));
				return new Models.AccessTokenResponse { AccessToken = (string)reply["access_token"] };
			}
		}

		/// <summary>Whether the service accepts the token: true when it answers the check, false when it refuses it.</summary>
		public bool VerifyAccessToken(string accessToken)
		{
			try
			{
				using (var web = new WebClient())
				{
					web.Headers[HttpRequestHeader.Authorization] = "bearer " + accessToken;
					web.DownloadString(VimeoClient.ApiUrl + "/oauth/verify");
					return true;
				}
			}
			catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
			{
				return false;
			}
		}

		public Task<bool> VerifyAccessTokenAsync(string accessToken)
		{
			return Task.Run(() => VerifyAccessToken(accessToken));
		}
	}
}

namespace VimeoDotNet.Models
{
	public class AccessTokenResponse
	{
		public string AccessToken { get; set; }
	}

	public class User
	{
		public string Name { get; set; }
		public long? Id { get; set; }
	}

	public class Video
	{
		public string Name { get; set; }
		public string Link { get; set; }
	}
}
