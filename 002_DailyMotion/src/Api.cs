/*
 * Wraps the Dailymotion HTTP API for the add-in. A static facade (Api) forwards every call to one
 * shared private ApiImpl instance, which builds requests, attaches the access token and turns
 * transport failures into ApiException. Most calls go out as a JSON envelope holding a "METHOD
 * /path" string plus arguments, POSTed to the API root, and the Response wrapper that comes back
 * decides success through its error and result. Token exchange and refresh post to oauth/token
 * and, when that answer is null or carries an error, retry through a service proxy with a hashed
 * payload. The shared instance keeps the last token passed in and GetPresetWebClient reads it for
 * each client, so every call sets it before sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Net;
using BriviRa;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.Quamelix.AddinFramework.Classes;
using DailyMotion.ApiBase;
using DailyMotion.Properties;

namespace DailyMotion
{
    internal class Api
    {
        /// <summary>
        /// Static field initializers run in textual order, so this must stay above ApiInstance and
        /// WebServerAuthUrl, which both read it during type initialization.
        /// </summary>
        internal static readonly string BaseAddress = StaticClass.CheckConfig("DMAPIURL", "dmapiurl", "https://api.dailymotion.com");

        /// <summary>
        /// Cached by the ClientId getter; it stays null until first read, and a null config result
        /// makes the next read query the configuration again.
        /// </summary>
        private static string clientId;
        private static string clientSecret;
        /// <summary>
        /// Read once at type initialization; the same value goes into the authorize URL and is sent
        /// again in the code exchange, where the two must match.
        /// </summary>
        private static string redirectUrl = StaticClass.PluginAuthCallbackUrl;

        /// <summary>
        /// The single instance behind every static call, so its AccessToken property is state
        /// shared by all of them.
        /// </summary>
        private static readonly ApiImpl ApiInstance = new ApiImpl();

        /// <summary>
        /// Lazily resolved from configuration with the resource value as the fallback; the
        /// WebServerAuthUrl initializer reads it, so the lookup happens during type initialization.
        /// </summary>
        internal static string ClientId
        {
            get
            {
                if (clientId == null)
                {
                    clientId = StaticClass.CheckConfig<string>("DMAPIKEY", "dmapikey", Resources.ApiKey);
                }
                
                return clientId;
            }
        }

        /// <summary>
        /// Resolved and cached like ClientId, but only on first use, which is inside the token
        /// requests.
        /// </summary>
        internal static string ClientSecret
        {
            get
            {
                if (clientSecret == null)
                {
                    clientSecret = StaticClass.CheckConfig<string>("DMAPISECRET", "dmapisecret", Resources.ApiSecret);
                }

                return clientSecret;
            }
        }

        internal static bool ShowDebugMessages { get { return ApiInstance.ShowDebugMessages; } }

        /// <summary>
        /// Built once from BaseAddress, ClientId and redirectUrl in that order, giving BaseAddress
        /// +
        /// "/oauth/authorize?scope=...&amp;client_id=&lt;id&gt;&amp;redirect_uri=&lt;url&gt;&amp;display=popup";
        /// later changes to configuration do not rebuild it.
        /// </summary>
        internal static string WebServerAuthUrl =
            string.Concat
                (
                    BaseAddress + "/oauth/authorize?scope=manage_videos userinfo&response_type=code&client_id=",
                    ClientId,
                    "&redirect_uri=",
                    redirectUrl,
                    "&display=popup");

        internal const int MaxListResponseLimit = 100;

        /// <summary>
        /// Sends one "GET /channels" call capped at MaxListResponseLimit entries and returns only
        /// the list part, so at most one page comes back and paging fields are dropped.
        /// </summary>
        public static IEnumerable<Category> GetCategoryList()
        {
            var result =
                CallPublicMethod<ListObject<Category>>
                    ("channels", new { limit = MaxListResponseLimit, localization = Localization }, "GET");
            return result.list;
        }

        /// <summary>
        /// The argument becomes the path segment after "video/", and only the two requested fields
        /// are filled; any field absent from the reply keeps its zero default.
        /// </summary>
        public static VideoStats GetVideoStats(string ChannelID)
        {
            var result =
                CallPublicMethod<VideoStats>
                    (string.Format("video/{0}", ChannelID), new {fields = "audience,views_total", localization = Localization}, "GET");
            return result;
        }

        /// <summary>
        /// Converts the raw JSON token from ApiImpl into an AuthToken; failures arrive as
        /// ApiException from the instance method.
        /// </summary>
        public static AuthToken GetAccessTokenFromCode(string code)
        {
            AuthTokenJson tokenInfo = ApiInstance.GetAccessTokenFromCode(code);

            return  AuthToken.FromJsonToken(tokenInfo);
        }

        public static AuthToken GetAccessTokenFromRefreshToken(string refreshToken)
        {
            AuthTokenJson tokenInfo = ApiInstance.GetAccessTokenFromRefreshToken(refreshToken);

            return  AuthToken.FromJsonToken(tokenInfo);
        }

        public static void RevokeToken(string accessToken)
        {
            ApiInstance.RevokeToken(accessToken);
        }

        public static void CallPublicMethod(string resourceUri, object arguments, string method)
        {
            ApiInstance.CallMethod(resourceUri, arguments, method, null);
        }

        public static T CallPublicMethod<T>(string resourceUri, object arguments, string method)
        {
            return ApiInstance.CallMethod<T>(resourceUri, arguments, method, null);
        }

        /// <summary>
        /// Rejects a null or empty token before any request, so an authorized call never leaves
        /// without the Authorization header that GetPresetWebClient adds only for a non-empty
        /// token.
        /// </summary>
        public static T CallAuthorizedMethod<T>(string resourceUri, object arguments, string method, string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken)) {
                throw new ArgumentNullException("accessToken");
            }

            return ApiInstance.CallMethod<T>(resourceUri, arguments, method, accessToken);
        }

        /// <summary>
        /// Same token guard as CallAuthorizedMethod, but arguments are a dictionary sent as the
        /// request body by CallMethod2 rather than wrapped in the method envelope.
        /// </summary>
        public static T CallAuthorizedMethod2<T>(string resourceUri, IDictionary<string, object> arguments, string method, string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken)) {
                throw new ArgumentNullException("accessToken");
            }

            return ApiInstance.CallMethod2<T>(resourceUri, arguments, method, accessToken);
        }

        /// <summary>
        /// Two-letter code of the current thread's UI culture, for example "en" under en-US; it is
        /// read on each call, so it follows culture changes made on the calling thread.
        /// </summary>
        public static string Localization { 
            get  {
                return System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            }
        }

        private class ApiImpl : IApi
        {
            /// <summary>
            /// Passes the service name and BaseAddress to the base class; the timeout set below is
            /// fixed for the one shared instance.
            /// </summary>
            public ApiImpl()
               : base(frmDailyMotion.ServiceName, BaseAddress)
            {
                this.Timeout = 10000;
            }

            public string AccessToken { get; set; }

            /// <summary>
            /// Exchanges an authorization code for tokens: a direct POST to oauth/token first,
            /// then, if the reply is null or reports an error, the same arguments are packed and
            /// sent through the service proxy.
            /// </summary>
            public AuthTokenJson GetAccessTokenFromCode(string code)
            {
                var arguments = new Dictionary<string, string>
                {
                    { "scope", "manage_videos userinfo" },  //need to specify it here - still dunno why it's not passed from query
                    { "grant_type", "authorization_code" },
                    { "client_id", ClientId },
                    { "client_secret", ClientSecret },
                    { "redirect_uri", redirectUrl },    //needs to be re-specified here as it is a parameter for validation
                    { "code", code }
                };

                AuthTokenJson response = null;

                try
                {
                    response = base.SendPostRequest<AuthTokenJson>("oauth/token", arguments);
                    // A reply counts as unsuccessful when AuthTokenJson has a non-empty error or
                    // error_description.
                    if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(response))
                    {
                        using (var webClient = GetPresetWebClient())
                        {
                            // Must be read before BaseAddress is overwritten on the next line,
                            // because the proxy needs the real token endpoint inside its payload.
                            string requestUrl = webClient.BaseAddress + "/oauth/token";
                            webClient.BaseAddress = oAuthDailyMotion.ServiceAPIAuthUri + "/";
                            // The secret is removed only after the direct attempt has used it, so
                            // the proxy payload carries everything except client_secret; this
                            // mutates the local dictionary.
                            arguments.Remove("client_secret");
                            // The payload packs the target URL, this client's headers (including
                            // an Authorization header if a token is still stored on the instance),
                            // the verb and the arguments.
                            string encrypted_data = OAuthBase.CreateJSONServiceAPIProxyParams(requestUrl, webClient.Headers.ToDictionary(),
                                "POST", arguments);
                            // The hash is computed over the exact payload string sent in the body.
                            string url_query = string.Format("?service={0}&hash={1}", "dailymotion",
                                oAuthDailyMotion.GenerateServiceAPIHash(encrypted_data));
                            response = SendPostRequest<AuthTokenJson>(url_query, encrypted_data, webClient);
                        }
                    }
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException GetAccessTokenFromCode");
                    Utility.WriteException(argEx);
                    throw (new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }

                return response;
            }

            /// <summary>
            /// Same two-stage flow as GetAccessTokenFromCode, with grant_type refresh_token and no
            /// redirect_uri; the proxy retry drops client_secret the same way.
            /// </summary>
            public AuthTokenJson GetAccessTokenFromRefreshToken(string refreshToken)
            {
                var arguments = new Dictionary<string, string>
                {
                    { "scope", "manage_videos userinfo" },  //need to specify it here - still dunno why it's not passed from query
                    { "grant_type", "refresh_token" },
                    { "client_id", ClientId },
                    { "client_secret", ClientSecret },
                    { "refresh_token", refreshToken }
                };

                AuthTokenJson response = null;

                try
                {
                    response = base.SendPostRequest<AuthTokenJson>("oauth/token", arguments);
                    if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(response))
                    {
                        using (var webClient = GetPresetWebClient())
                        {
                            // As in the code exchange, the endpoint is captured before BaseAddress
                            // switches to the proxy.
                            string requestUrl = webClient.BaseAddress + "/oauth/token";
                            webClient.BaseAddress = oAuthDailyMotion.ServiceAPIAuthUri + "/";
                            arguments.Remove("client_secret");
                            string encrypted_data = OAuthBase.CreateJSONServiceAPIProxyParams(requestUrl, webClient.Headers.ToDictionary(),
                                "POST", arguments);
                            string url_query = string.Format("?service={0}&hash={1}", "dailymotion",
                                oAuthDailyMotion.GenerateServiceAPIHash(encrypted_data));
                            response = SendPostRequest<AuthTokenJson>(url_query, encrypted_data, webClient);
                        }
                    }
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException GetAccessTokenFromRefreshToken");
                    Utility.WriteException(argEx);
                    throw (new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }

                return response;
            }

            /// <summary>
            /// Sends an empty-query GET to "logout"; the caller's token reaches the server only
            /// through the header GetPresetWebClient builds from AccessToken.
            /// </summary>
            public Response RevokeToken(string accessToken)
            {
                try
                {
                    // The accessToken argument is stored on the instance, so the logout request
                    // carries it in its header.
                    if (this.AccessToken != accessToken) {
                        this.AccessToken = accessToken;
                    }
                    return base.SendGetRequest<Response>("logout", new Dictionary<string, string>());
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException RevokeToken");
                    Utility.WriteException(argEx);
                    throw(new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }
            }

            /// <summary>
            /// Validates both strings, stores the token, then POSTs the envelope built by
            /// MethodObject to the API root and throws DMApiException when the Response reports an
            /// error.
            /// </summary>
            public void CallMethod(string resourceUri, object arguments, string method, string accessToken)
            {
                if (string.IsNullOrEmpty(resourceUri)) {
                    throw new ArgumentNullException();
                }

                if (string.IsNullOrEmpty(method)) {
                    throw new ArgumentNullException();
                }

                // A null accessToken, as from CallPublicMethod, clears the stored token so no
                // Authorization header is sent.
                var arg = MethodObject.Create(method, resourceUri, arguments);
                if (this.AccessToken != accessToken) {
                    this.AccessToken = accessToken;
                }

                try
                {
                    // The empty path targets the base address itself; the verb and resource travel
                    // inside the JSON body, not in the HTTP request line.
                    var response = base.SendPostRequest<Response>("", arg.ToJson());
                    if (!response.IsSuccessful) {
                        throw new DMApiException(response);
                    }
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException CallMethod :: " + resourceUri + " :: " + method);
                    Utility.WriteException(argEx);
                    throw(new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }
            }

            /// <summary>
            /// Like the non-generic CallMethod but unwraps result; Response&lt;T&gt; also fails
            /// when result is null, so a reply without a result raises DMApiException instead of
            /// returning null.
            /// </summary>
            public T CallMethod<T>(string resourceUri, object arguments, string method, string accessToken)
            {
                if (string.IsNullOrEmpty(resourceUri)) {
                    throw new ArgumentNullException();
                }

                if (string.IsNullOrEmpty(method)) {
                    throw new ArgumentNullException();
                }

                var arg = MethodObject.Create(method, resourceUri, arguments);
                if (this.AccessToken != accessToken) {
                    this.AccessToken = accessToken;
                }

                try
                {
                    var response = base.SendPostRequest<Response<T>>("", arg.ToJson());
                    if (!response.IsSuccessful) {
                        throw new DMApiException(response);
                    }
                    return response.result;
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException CallMethod :: " + resourceUri + " :: " + method);
                    Utility.WriteException(argEx);
                    throw(new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }
            }

            /// <summary>
            /// Bypasses the base-class client and the envelope: sends arguments as JSON with the
            /// given verb straight to BaseAddress/resourceUri, with a Bearer header built from the
            /// parameter.
            /// </summary>
            public T CallMethod2<T>(string resourceUri, IDictionary<string, object> arguments, string method, string accessToken)
            {
                if (string.IsNullOrEmpty(resourceUri)) {
                    throw new ArgumentNullException();
                }

                if (string.IsNullOrEmpty(method)) {
                    throw new ArgumentNullException();
                }

                // The stored token is updated even though this request builds its own header,
                // keeping the shared state in step with the last call.
                if (this.AccessToken != accessToken) {
                    this.AccessToken = accessToken;
                }

                try
                {
                    var jsonResp =
                        Utils.GenerateHttpWebRequestResponse(
                            string.Format("{0}/{1}", BaseAddress, resourceUri),
                            arguments.ToJson(),
                            method, 
                            null, 
                            null, 
                            new Dictionary<string, string>
                            {
                                { "Authorization", "Bearer " + accessToken }
                            });
                    // An empty body yields default(T); any other body is deserialized directly
                    // into T with no Response wrapper or success check.
                    return !string.IsNullOrEmpty(jsonResp) ? Utils.FromJson<T>(jsonResp) : default(T);
                }
                catch (ArgumentException argEx)
                {
                    Utility.WriteToDebugView("ArgumentException CallMethod :: " + resourceUri + " :: " + method);
                    Utility.WriteException(argEx);
                    throw(new ApiException("", new WebException(
                                                    "The remote server returned an unexpected response.",
                                                    argEx,
                                                    WebExceptionStatus.ReceiveFailure,
                                                    null)));
                }
                catch (WebException webEx)
                {
                    throw new ApiException("", webEx);
                }
            }

            /// <summary>
            /// Routes the base class's typed responses through the same JSON reader CallMethod2
            /// uses.
            /// </summary>
            protected override T Deserialize<T>(string s)
            {
                return Utils.FromJson<T>(s);
            }

            /// <summary>
            /// Every client gets UTF-8 encoding, and the "OAuth " Authorization header appears only
            /// when a non-empty token is stored on the shared instance.
            /// </summary>
            protected override WebClient GetPresetWebClient()
            {
                var wc = base.GetPresetWebClient();
                wc.Encoding = Encoding.UTF8;

                string accessToken = this.AccessToken;
                if (!string.IsNullOrEmpty(accessToken)) {
                    wc.Headers.Add(HttpRequestHeader.Authorization, "OAuth " + accessToken);
                }

                return wc;
            }

            /// <summary>
            /// Turns an HTTP error into a JSON response string the caller can parse: an error body
            /// that reads as a Response is used as is; otherwise a protocol error gets a synthetic
            /// Response whose code is the HTTP status.
            /// </summary>
            protected override bool TryHandleWebException(WebException e, out string response)
            {
                response = null;

                // No response at all, as with a timeout or DNS failure, leaves the exception
                // unhandled.
                if (e.Response == null) {
                    return false;
                }

                string resp;
                using (var stream = e.Response.GetResponseStream())
                {
                    resp = Utility.GenerateStringFromStream(stream);
                }

                if(resp != null && resp.Trim() != "")
                {
                    Utility.WriteToDebugView("WebException response stream: " + resp);
                    try 
                    {
                        // Any exception from parsing is swallowed so a non-JSON body, such as an
                        // HTML error page, falls through to the status-code path.
                        this.TryParseResponse<Response>(resp);
                        response = resp;
                        return true;
                    } 
                    catch 
                    {
                    }
                }
                

                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    // The numeric status is cast straight to ErrorCode; for example a 404 becomes
                    // (ErrorCode)404, and Response.ErrorMessage maps it only if that value is in
                    // its table, otherwise it reports an unknown error.
                    var statusCode = ((HttpWebResponse)e.Response).StatusCode;
                    response = new Response {
                        error = new DMError { code = (ErrorCode)statusCode }
                    }.SerializeToJson();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Drops the credential keys before logging; ToDictionary builds a new dictionary, so
            /// the query actually sent keeps all its entries.
            /// </summary>
            protected override void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries, HttpRequestType requestType)
            {
                if (queries != null && queries.Any())
                {
                    var allQueryKeysToHide = new [] { "client_id", "client_secret", "code", "refresh_token" };
                    queries =  queries.Where(kvp => (!allQueryKeysToHide.Contains(kvp.Key)))
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }

                base.WriteHttpRequestToDebug(request, queries, requestType);
            }

            /// <summary>
            /// Envelope serialized as the request body by CallMethod; its field names become the
            /// JSON keys.
            /// </summary>
            private class MethodObject
            {
                public string call;     // ex. "GET /channels/{id}"
                public object args;

                public static MethodObject Create(string method, string resourceUri, object arguments)
                {
                    // The verb gets a trailing space and the slash comes from the format, so
                    // method "GET" and resourceUri "video/x1" give "GET /video/x1", and an empty
                    // method gives "/video/x1".
                    var call = string.Format("{0}/{1}", string.IsNullOrEmpty(method) ? "" : method + " ", resourceUri);
                    return new MethodObject { call = call, args = arguments };
                }
            }
        }
    }

    /// <summary>
    /// Raw oauth/token reply; fields keep their defaults when the server omits them.
    /// </summary>
    public class AuthTokenJson : IResponse
    {
        public string access_token = null;
        public int expires_in = 0;
        public string refresh_token = null;
        
        public string error = null;

        public string error_description = null;

        /// <summary>
        /// Both error fields must be empty; a reply carrying either one counts as failed.
        /// </summary>
        public bool IsSuccessful
        {
            get { return string.IsNullOrEmpty(error) && string.IsNullOrEmpty(error_description); }
        }

        /// <summary>
        /// Can be null even on failure when only error is set, in which case
        /// GetErrorMessageOrDefault falls back to its default message.
        /// </summary>
        public string ErrorMessage
        {
            get { return IsSuccessful ? null : error_description; }
        }
    }

    #region List Response Objects
    public class Category
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Filled by GetVideoStats, which requests exactly these two fields.
    /// </summary>
    public class VideoStats
    {
        public int audience = 0;
        public int views_total = 0;
    }
    #endregion

    #region Response Objects
    /// <summary>
    /// Profile shape deserialized from API replies; Status and Type translate the raw strings, and
    /// ScriptIgnore keeps those computed properties out of JavaScriptSerializer output.
    /// </summary>
    public class User
    {
        [ScriptIgnore]
        public UserStatus Status
        {
            get
            {
                // A null status is looked up as "", which is not in the map, so null and any
                // unmapped string both give Unknown.
                return UserStatusMap.TryGetValue(status ?? "", out UserStatus s) ? s : UserStatus.Unknown;
            }
        }

        [ScriptIgnore]
        public UserType Type
        {
            get
            {
                // The map has no "unknown" key, but a missing or unmapped type still falls through
                // to UserType.Unknown.
                return UserTypeMap.TryGetValue(type ?? "", out UserType t) ? t : UserType.Unknown;
            }
        }

        public bool? can_create_live;
        public string id;
        public Dictionary<string, string> limits;
        public string screenname;
        public string status;
        public string type;
        public string username;
        public bool partner;

        private static readonly IDictionary<string, UserStatus> UserStatusMap = new Dictionary<string, UserStatus>
        {
            { "active", UserStatus.Active },
            { "disabled", UserStatus.Disabled },
            { "pending-activation", UserStatus.PendingActivation },
            { "unknown", UserStatus.Unknown }
        };

        private static readonly IDictionary<string, UserType> UserTypeMap = new Dictionary<string, UserType>
        {
            { "ugc", UserType.UGC },
            { "motionmaker", UserType.MotionMaker },
            { "official", UserType.Official }
        };
    }

    /// <summary>
    /// Video or live-stream resource; nullable fields stay null when the reply leaves them out, and
    /// only requested fields are populated.
    /// </summary>
    public class Video
    {
        [ScriptIgnore]
        public VideoStatus Status
        {
            get
            {
                // Null and unrecognized strings both map to VideoStatus.Unknown, which is absent
                // from the table below.
                return VideoStatusMap.TryGetValue(status ?? "", out VideoStatus s) ? s : VideoStatus.Unknown;
            }
        }

        public Dictionary<string, string> access_error;
        public long? added_in_playlist_at;
        public string channel;
        public long? created_time;
        public short? encoding_progress;
        public string id;
        public Dictionary<string, string> live_ingests;
        public string live_publish_url;
        public string mode;
        public bool? onair;
        public bool? @private;
        public bool? published;
        public Dictionary<string, string> sharing_urls;
        public string status;
        public List<string> tags;
        public string title;
        public string url;
        public long? live_ad_break_end_time;
        public bool partner;
        public bool live_auto_record;

        /// <summary>
        /// Returns null whenever SplitPublishUrl cannot split the URL; the stream name is
        /// discarded.
        /// </summary>
        public string GetDefaultRtmpUrl()
        {
            SplitPublishUrl(out string rtmpUrl, out string _);
            return rtmpUrl;
        }

        /// <summary>
        /// Splits live_publish_url around the first "/publish-dm/" segment, matched
        /// case-insensitively; both outputs stay null when id or the URL is empty or the segment is
        /// absent.
        /// </summary>
        public void SplitPublishUrl(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = null;
            streamName = null;

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(live_publish_url)) {
                return;
            }

            // The capture group keeps the matched "/publish-dm" as its own array entry, so for
            // "A/publish-dm/B" parts is ["A", "/publish-dm", "B"] and the separator's trailing
            // slash is lost.
            var parts = Regex.Split(live_publish_url,
                string.Format("({0}){1}", Regex.Escape("/publish-dm"), Regex.Escape("/")),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Fewer than three parts means no match; with several matches only the first three
            // entries are used.
            if (parts.Length < 3) {
                return;
            }

            // Rejoining the first two parts restores the prefix with the matched casing, giving
            // "A/publish-dm" and stream "B" in the example above.
            rtmpUrl = parts[0] + parts[1];
            streamName = parts[2];
        }

        private static readonly IDictionary<string, VideoStatus> VideoStatusMap = new Dictionary<string, VideoStatus>
        {
            { "waiting", VideoStatus.Waiting },
            { "processing", VideoStatus.Processing },
            { "published", VideoStatus.Published },
            { "rejected", VideoStatus.Rejected },
            { "ready", VideoStatus.Ready },
            { "deleted", VideoStatus.Deleted },
            { "encoding_error", VideoStatus.EncodingError }
        };
    }

    public class Game
    {
        public decimal audience;
        public string description;
        public string[] genres;
        public string id;
        public string publisher;
        public string title;
        public string uid;
    }
    #endregion

    #region Exceptions
    /// <summary>
    /// Carries the failed Response so callers can inspect the server error; the one-argument
    /// constructor passes a null message to the base.
    /// </summary>
    public class DMApiException : ApiException
    {
        public DMApiException(Response response)
            : this(response, null)
        {}

        public DMApiException(Response response, string message)
            : base(message)
        {
            this.ErrorResponse = response;
        }

        public Response ErrorResponse { get; private set; }

        /// <summary>
        /// Prefers the formatted server error and uses the base message only when the response is
        /// null or has no error text.
        /// </summary>
        public override string Message
        {
            get { return ResponseHelper.GetErrorMessageOrDefault(ErrorResponse, base.Message); }
        }
    }
    #endregion

    #region Response Handling
    public static class ResponseHelper
    {
        /// <summary>
        /// Extension on IResponse; for example an expired token yields "The &lt;menu name&gt;
        /// server returned an error: The access token has expired.", while a null object or empty
        /// message returns defaultMessage unchanged.
        /// </summary>
        public static string GetErrorMessageOrDefault(this IResponse obj, string defaultMessage)
        {
            if (obj != null) {
                if (!string.IsNullOrEmpty(obj.ErrorMessage))
                {
                    string errorMsg = string.Format("The {0} server returned an error: {1}",
                                                        frmDailyMotion.MenuName,
                                                        obj.ErrorMessage);
                    return errorMsg;
                }
            }

            return defaultMessage;
        }
    }

    public class DMError
    {
        public ErrorCode? code;
        public string message;
        public string type;
    }

    /// <summary>
    /// Common wrapper for API replies; success depends only on whether an error object was
    /// deserialized.
    /// </summary>
    public class Response : IResponse
    {
        private static readonly IDictionary<ErrorCode, string> ErrorMessageMap = new Dictionary<ErrorCode, string>
        {
            { ErrorCode.ParameterMissingOrInvalid, "A parameter is missing or invalid." },
            { ErrorCode.AccessTokenExpired, "The access token has expired." },
            { ErrorCode.TokenHasInsufficientRights, "Your token doesn’t have sufficient rights to perform this action." },
            { ErrorCode.ResourceNotFound, "The specified resource could not be found." },
            { ErrorCode.ApplicationError, "An internal server error occurred." },
            { ErrorCode.MethodDoesNotExist, "The specified method does not exist." },
            { ErrorCode.Unknown, "An unknown error occurred." },
        };

        public virtual bool IsSuccessful
        {
            get { return error == null; }
        }

        /// <summary>
        /// Picks the first available text: the server's own message, then the table entry for the
        /// code, then the generic unknown-error text; it is null only on success.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (IsSuccessful) {
                    return null;
                }

                if (error != null)
                {
                    // custom message explicitly returned
                    if (!string.IsNullOrEmpty(error.message)) {
                        return error.message;
                    }

                    string mappedMessage;
                    if (error.code.HasValue && ErrorMessageMap.TryGetValue(error.code.Value, out mappedMessage)) {
                        return mappedMessage;
                    }
                }

                return "An unknown error occurred.";
            }
        }

        public DMError error;
    }

    /// <summary>
    /// Typed reply used by CallMethod&lt;T&gt;; for a value-type TResult the null check always
    /// passes, so only the error field decides success.
    /// </summary>
    public class Response<TResult> : Response
    {
        public override bool IsSuccessful
        {
            get { return base.IsSuccessful && result != null; }
        }

        public TResult result;
    }

    /// <summary>
    /// One page of a list reply; the paging fields are nullable and stay null when omitted, and
    /// list itself may be null.
    /// </summary>
    public class ListObject<TResult>
    {
        public int? page;
        public int? limit;
        public int? total;
        public bool has_more;
        public List<TResult> list;
    }
    #endregion
}
