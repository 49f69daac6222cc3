/*
 * A static client for Kick's sign-in and public API, holding one access token for the whole
 * process in AccessTokenInstance. Sign-in runs in order: GetAuthUrl stores the PKCE verifier, then
 * GetAccessTokenFromCode exchanges the returned code along with that verifier. Later,
 * RefreshAccessTokenAsNeeded trades the refresh token for a new token. Both go through
 * requestToken, which replaces the held token on success. API calls use getData, which returns a
 * reply's data and lets failures throw, or getResponse, which can turn failures into a reply with
 * ErrorMessage set. All of them reach send, which performs the HTTP call and turns a WebException
 * into an ApiException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using BriviRa.Quamelix.AddinFramework.Classes;
using Newtonsoft.Json;
using FrameworkResources = BriviRa.Quamelix.AddinFramework.Properties.Resources;

namespace Kick.ApiBase
{
    /// <summary>
    /// The Kick web API: OAuth 2.1 with PKCE on the id host, and the public API (users, channels,
    /// categories, livestreams). The token is held once per process.
    /// </summary>
    public static class Kick
    {
        #region Types

        public class AccessToken
        {
            public string access_token { get; set; }
            public string expires_in { get; set; }
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public string token_type { get; set; }
        }

        public class User
        {
            public long user_id { get; set; }
            public string name { get; set; }
        }

        public class Stream
        {
            public string url { get; set; }
            public string key { get; set; }
            public int viewer_count { get; set; }
        }

        public class Channel
        {
            public long broadcaster_user_id { get; set; }
            public string slug { get; set; }
            public string stream_title { get; set; }
            public Stream stream { get; set; }
        }

        public class Category
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>A reply that reports failure in its body rather than by an exception.</summary>
        public class Response<T>
        {
            public T data { get; set; }
            public string message { get; set; }
            [JsonIgnore] public string ErrorMessage { get; set; }
            /// <summary>
            /// Success depends on ErrorMessage alone, which only this code sets; the message field
            /// from the JSON has no effect on it.
            /// </summary>
            [JsonIgnore] public bool IsSuccessful { get { return ErrorMessage == null; } }
        }

        public class TokenData
        {
            public bool active { get; set; }
            public long exp { get; set; }
            public string scope { get; set; }
            /// <summary>
            /// Expired when the service reports the token inactive, or when exp (in Unix seconds)
            /// is now or earlier. For example, exp 1000 with the clock at 1000 is already expired.
            /// </summary>
            [JsonIgnore] public bool IsExpired { get { return !active || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        }

        public class TokenInfo : Response<TokenData> { }

        public class Livestream
        {
            public long broadcaster_user_id { get; set; }
            public string slug { get; set; }
            public int viewer_count { get; set; }
        }

        public class Livestreams : Response<List<Livestream>> { }

        #endregion

        /// <summary>
        /// Space-separated scopes; HttpUtility.UrlEncode in GetAuthUrl turns each space into +.
        /// </summary>
        private const string Scopes = "user:read channel:read channel:write streamkey:read";

        /// <summary>
        /// Shared static state, so only the verifier of the most recent GetAuthUrl is kept for the
        /// exchange.
        /// </summary>
        private static string codeVerifier;

        /// <summary>The token dropped last, which RemoveAccessToken still revokes.</summary>
        private static AccessToken clearedToken;

        /// <summary>Address of the public API (setting KICKAPIURL).</summary>
        private static string ApiUrl { get { return StaticClass.CheckConfig("KICKAPIURL", "kickapiurl", "https://api.kick.com/public/v1"); } }

        /// <summary>Address of the sign-in host (setting KICKIDURL).</summary>
        private static string IdUrl { get { return StaticClass.CheckConfig("KICKIDURL", "kickidurl", "https://id.kick.com"); } }

        private static string ClientId { get { return StaticClass.CheckConfig("KICKCLIENTID", "kickclientid", FrameworkResources.KickClientId); } }

        private static string ClientSecret { get { return StaticClass.CheckConfig("KICKCLIENTSECRET", "kickclientsecret", FrameworkResources.KickClientSecret); } }

        public static bool ShowDebugMessages { get { return StaticClass.DevDebug; } }

        /// <summary>
        /// Changed only by SetAccessToken, ClearAccessToken and a successful requestToken.
        /// </summary>
        public static AccessToken AccessTokenInstance { get; private set; }

        /// <summary>
        /// A token object whose access_token is empty counts as no token.
        /// </summary>
        public static bool HasAccessToken { get { return AccessTokenInstance != null && !string.IsNullOrEmpty(AccessTokenInstance.access_token); } }

        #region Token

        public static void ClearAccessToken()
        {
            // When no token is held, the previously cleared one is kept, so two clears in a row
            // still leave a token for RemoveAccessToken to revoke.
            clearedToken = AccessTokenInstance ?? clearedToken;
            AccessTokenInstance = null;
        }

        public static void SetAccessToken(string access_token, string refresh_token, string expires_in, string scope, string token_type)
        {
            // Replaces the held token outright and leaves clearedToken as it is.
            AccessTokenInstance = new AccessToken { access_token = access_token, refresh_token = refresh_token, expires_in = expires_in, scope = scope, token_type = token_type };
        }

        /// <summary>The authorize address for a new sign-in; the verifier is kept for the code exchange.</summary>
        public static string GetAuthUrl(string verifier)
        {
            // Stored before the URL is built, so the later code exchange sends the verifier whose
            // challenge goes out here.
            codeVerifier = verifier;
            // The challenge is the S256 hash of the verifier. The client id, callback URL and
            // scopes are URL-encoded, while IdUrl is inserted as it is.
            return string.Format("{0}/oauth/authorize?response_type=code&client_id={1}&redirect_uri={2}&scope={3}&code_challenge={4}&code_challenge_method=S256",
                IdUrl, HttpUtility.UrlEncode(ClientId), HttpUtility.UrlEncode(StaticClass.PluginAuthCallbackUrl), HttpUtility.UrlEncode(Scopes), Utility.GenerateCodeChallenge(verifier));
        }

        public static bool GetAccessTokenFromCode(string code)
        {
            // requestToken adds client_id and client_secret to this form.
            return requestToken(new Dictionary<string, string> {
                { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", StaticClass.PluginAuthCallbackUrl }, { "code_verifier", codeVerifier } });
        }

        /// <summary>
        /// Refreshes the token unless it is known not to be expired; saveTokenInfo tells whether new
        /// token values were received.
        /// </summary>
        public static bool RefreshAccessTokenAsNeeded(out bool saveTokenInfo, bool? isTokenDataExpired)
        {
            saveTokenInfo = false;
            // With no held token or no refresh token there is nothing to refresh, and the call
            // reports failure.
            if (!HasAccessToken || string.IsNullOrEmpty(AccessTokenInstance.refresh_token))
                return false;
            // Only an explicit false skips the refresh; null (state unknown) and true both request
            // a new token. For example, null with a refresh token present posts grant_type
            // refresh_token.
            if (isTokenDataExpired == false)
                return true;
            saveTokenInfo = requestToken(new Dictionary<string, string> {
                { "grant_type", "refresh_token" }, { "refresh_token", AccessTokenInstance.refresh_token } });
            // True only when the service returned a non-empty access_token, which requestToken has
            // then made the held token.
            return saveTokenInfo;
        }

        /// <summary>Revokes the token on the service: the one held, or else the one dropped last.</summary>
        public static void RemoveAccessToken()
        {
            // Prefers the held token. clearedToken is emptied either way, so the same dropped
            // token is not offered to a later call.
            var token = AccessTokenInstance ?? clearedToken;
            clearedToken = null;
            if (token == null)
                return;
            try
            {
                // Sent without authorization and with an empty POST body. An ApiException is only
                // logged and never reaches the caller.
                send("POST", string.Format("{0}/oauth/revoke?token={1}&token_hint_type=access_token", IdUrl, HttpUtility.UrlEncode(token.access_token)), null, null, false);
            }
            catch (ApiException ex)
            {
                ex.LogException("Revoking the token failed");
            }
        }

        public static TokenInfo GetTokenInfo(bool throwOnError)
        {
            // A POST with no body; send still writes a zero-length body because the method is not
            // GET. The held token authorizes the call.
            return getResponse<TokenInfo, TokenData>("POST", ApiUrl + "/token/introspect", throwOnError);
        }

        private static bool requestToken(Dictionary<string, string> form)
        {
            // Added here so every grant carries the client credentials, overwriting any keys of
            // the same name.
            form["client_id"] = ClientId;
            form["client_secret"] = ClientSecret;
            try
            {
                // Values are URL-encoded but keys are not. A reply that isn't JSON throws
                // JsonException, which this catch does not handle.
                var token = JsonConvert.DeserializeObject<AccessToken>(send("POST", IdUrl + "/oauth/token",
                    string.Join("&", form.Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value))), "application/x-www-form-urlencoded", false));
                // A reply without an access_token leaves the held token unchanged and reports
                // false.
                if (token == null || string.IsNullOrEmpty(token.access_token))
                    return false;
                // The whole token is replaced, so a refresh reply without refresh_token leaves
                // none for the next refresh.
                AccessTokenInstance = token;
                return true;
            }
            catch (ApiException ex)
            {
                ex.LogException("Token request failed");
                return false;
            }
        }

        #endregion

        #region API

        public static User GetUser(bool throwOnError)
        {
            var users = getData<List<User>>(ApiUrl + "/users");
            // The first user listed, or null when data is null or empty; an HTTP failure throws
            // from getData.
            return users == null ? null : users.FirstOrDefault();
        }

        public static IEnumerable<Channel> GetChannels()
        {
            return getData<List<Channel>>(ApiUrl + "/channels");
        }

        public static bool PatchChannel(string title, string categoryId, IEnumerable<string> tags)
        {
            int catId;
            var body = new Dictionary<string, object>();
            // Only the fields given are sent: a null title or null tags are left out.
            if (title != null)
                body["stream_title"] = title;
            // A categoryId that isn't an int is dropped: "12" sends category_id 12, while "" or
            // null sends no category.
            if (int.TryParse(categoryId, out catId))
                body["category_id"] = catId;
            if (tags != null)
                body["custom_tags"] = tags;
            // True whenever send doesn't throw; a failed PATCH surfaces as an ApiException.
            send("PATCH", ApiUrl + "/channels", JsonConvert.SerializeObject(body), "application/json", true);
            return true;
        }

        public static Category GetCategory(string id)
        {
            // The id is URL-encoded into the path; an unknown id fails in send with the service's
            // status.
            return getData<Category>(ApiUrl + "/categories/" + HttpUtility.UrlEncode(id));
        }

        public static IEnumerable<Category> GetCategories(string searchString, int? page)
        {
            // For example, searchString "chess" with page 2 gives "/categories?q=chess&page=2"; a
            // null search sends an empty q.
            var url = ApiUrl + "/categories?q=" + HttpUtility.UrlEncode(searchString ?? "") + (page.HasValue ? "&page=" + page.Value : "");
            // A null data field becomes an empty list, but HTTP failures still throw.
            return getData<List<Category>>(url) ?? new List<Category>();
        }

        public static Livestreams GetLivestreams(long broadcasterUserId)
        {
            // Never throws ApiException: a failure comes back as a Livestreams with ErrorMessage
            // set and an empty list.
            return getResponse<Livestreams, List<Livestream>>("GET", ApiUrl + "/livestreams?broadcaster_user_id=" + broadcasterUserId, false);
        }

        #endregion

        #region HTTP

        /// <summary>The data of an authorized GET's reply.</summary>
        private static T getData<T>(string url)
        {
            // Each reply is read as a data/message envelope and only data is returned; message is
            // dropped.
            return JsonConvert.DeserializeObject<Response<T>>(send("GET", url, null, null, true)).data;
        }

        /// <summary>
        /// A call whose failure is reported in the reply (ErrorMessage, e.g. "Unauthorized") unless
        /// throwOnError is set. A failed call's reply carries empty data (for a token: not active).
        /// </summary>
        private static TResponse getResponse<TResponse, TData>(string method, string url, bool throwOnError) where TResponse : Response<TData>, new() where TData : new()
        {
            try
            {
                // A reply that deserializes to null becomes a failed response whose data stays
                // unset.
                return JsonConvert.DeserializeObject<TResponse>(send(method, url, null, null, true)) ?? new TResponse { ErrorMessage = "Empty response" };
            }
            catch (ApiException ex) when (!throwOnError)
            {
                // With throwOnError set, the filter fails and the ApiException propagates;
                // otherwise the failure is logged with the URL as context.
                ex.LogException(url);
                // data gets a fresh TData so callers can read it without checking for null; for
                // TokenData that means active is false and IsExpired is true.
                return new TResponse { ErrorMessage = ex.Message, data = new TData() };
            }
        }

        private static string send(string method, string url, string body, string contentType, bool authorized)
        {
            // Only the method and URL are logged, and only under DevDebug; bodies and headers are
            // not.
            if (ShowDebugMessages)
                Utility.WriteToDebugView(string.Format("{0} {1}", method, url), "devdebug");
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Accept = "application/json";
                // 20 seconds, covering both writing the request and GetResponse.
                request.Timeout = 20000;
                // Without a held token, an authorized call goes out with no Authorization header.
                if (authorized && HasAccessToken)
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessTokenInstance.access_token;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                // Every method other than GET writes a body, empty when none is given, with
                // Content-Length set; JSON is the default content type.
                if (body != null || method != "GET")
                {
                    request.ContentType = contentType ?? "application/json";
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                    return BriviRa.Quamelix.AddinFramework.Classes.Utility.GenerateStringFromStream(response.GetResponseStream());
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // With no HTTP reply, such as a timeout or a connection failure, the exception
                // gets status 0 and the WebException's message.
                if (response == null)
                    throw new ApiException(ex.Message, 0, ex);
                var message = BriviRa.Quamelix.AddinFramework.Classes.Utility.GenerateStringFromStream(response.GetResponseStream());
                var status = (int)response.StatusCode;
                // An error body with a message field yields that message. Otherwise, or when the
                // body isn't JSON, the raw body text stays as the message.
                try { message = JsonConvert.DeserializeObject<Response<object>>(message)?.message ?? message; }
                catch (JsonException) { }
                // A 401 always becomes "Unauthorized", whatever the body says. The status and the
                // original WebException go along with it.
                throw new ApiException(status == 401 ? "Unauthorized" : message, status, ex);
            }
        }

        #endregion
    }
}
