/*
 * Wraps the Vimeo API for live events, teams and users behind static methods that forward to one
 * shared private implementation instance, so the access token and cached clients set through it
 * are seen by every caller. OAuth URL building, token exchange and token checks go through
 * VimeoDotNet clients. Event, team and user calls build REST URLs with field filters and JSON
 * bodies and send them through the inherited request helpers, and the replies are deserialized
 * into the nested data classes. The static facade turns unsuccessful results into ApiException for
 * most calls, while EndEvent only logs the outcome. AccessToken must be set before any
 * authenticated call.
 */
using BriviRa.Quamelix.AddinFramework.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Vimeo
{
    public class Api
    {
        /// <summary>
        /// Created once, when Api is first touched, and used by every static member and by the
        /// nested data classes that log through it, so its token and clients are shared
        /// process-wide.
        /// </summary>
        private static readonly ApiImpl ApiInstance = new ApiImpl();
        internal static bool ShowDebugMessages
        {
            get { return ApiInstance.ShowDebugMessages; }
        }

        internal static void WriteToDebug(string message)
        {
            ApiInstance.WriteToDebug(message);
        }

        /// <summary>
        /// Assigning a different token here also drops the implementation's cached token client, so
        /// the next authenticated client call is built with the new token.
        /// </summary>
        internal static string AccessToken
        {
            get { return ApiInstance.AccessToken; }
            set { ApiInstance.AccessToken = value; }
        }
        /// <summary>
        /// Uses the client id/secret client with the configured redirect URL and scopes; state is
        /// passed through unchanged so the caller can match it on the callback.
        /// </summary>
        internal static string GetOauthUrl(string state)
        {
            return ApiInstance.GetOauthUrl(state);
        }

        /// <summary>
        /// Only returns the exchange result; nothing here stores the new token, so callers must
        /// assign AccessToken themselves.
        /// </summary>
        internal static VimeoDotNet.Models.AccessTokenResponse GetAccessToken(string code)
        {
            return ApiInstance.GetAccessToken(code);
        }

        internal static Task<bool> VerifyAccessTokenAsync()
        {
            return ApiInstance.VerifyAccessTokenAsync();
        }

        internal static bool VerifyAccessToken()
        {
            return ApiInstance.VerifyAccessToken();
        }

        internal static Task<VimeoDotNet.Models.User> GetAccountInformationAsync()
        {
            return ApiInstance.GetAccountInformationAsync();
        }

        /// <summary>
        /// Throws ApiBase.ApiException carrying the reply's ErrorMessage when the deserialized
        /// event reports an error; send failures already arrive as ApiException from the
        /// implementation.
        /// </summary>
        internal static Event CreateEvent(string userId, string streamTitle, string eventTitle, bool autoStop = true, bool isPublic = true, string ingestType = "rtmps", bool srtEncrypted = false)
        {
            var ret = ApiInstance.CreateEvent(userId, streamTitle, eventTitle, autoStop, isPublic, ingestType, srtEncrypted);
            if (!ret.IsSuccessful) throw new ApiBase.ApiException(ret.ErrorMessage);
            return ret;
        }

        internal static Event UpdateEvent(string userId, string eventId,
            string streamTitle, string eventTitle, bool autoStop = true, string ingestType = "rtmps", bool srtEncrypted = false
            )
        {
            var ret = ApiInstance.UpdateEvent(userId, eventId, streamTitle, eventTitle, autoStop, ingestType, srtEncrypted);
            if (!ret.IsSuccessful) throw new ApiBase.ApiException(ret.ErrorMessage);
            return ret;
        }

        /// <summary>
        /// There is no result to return, so success is only checked; a blank reply from the server
        /// counts as success.
        /// </summary>
        internal static void DeleteEvent(string userId, string eventId)
        {
            var ret = ApiInstance.DeleteEvent(userId, eventId);
            if (!ret.IsSuccessful) throw new ApiBase.ApiException(ret.ErrorMessage);
        }

        /// <summary>
        /// ingestType must match the event's real ingest type for the SRT members of the result to
        /// be filled.
        /// </summary>
        internal static Event GetEvent(string userId, string eventId, string ingestType = "rtmps")
        {
            var ret = ApiInstance.GetEvent(userId, eventId, ingestType);
            if (!ret.IsSuccessful) throw new ApiBase.ApiException(ret.ErrorMessage);
            return ret;
        }

        /// <summary>
        /// Unlike the single-event calls, the paged result is returned without checking
        /// IsSuccessful, so callers must inspect it themselves.
        /// </summary>
        internal static Events GetAllEvents(string userId)
        {
            return ApiInstance.GetAllEvents(userId);
        }

        /// <summary>
        /// An unsuccessful end reply never throws here; the outcome is only written to the debug
        /// log. Exceptions raised while sending still propagate as ApiException.
        /// </summary>
        internal static void EndEvent(string userId, string eventId)
        {
            ApiInstance.WriteToDebug(string.Format("Ending event '{0}'", eventId));
            var response = ApiInstance.EndEvent(userId, eventId);
            if (response.IsSuccessful)
            {
                var result = response.result;
                // The link prefers the top-level link field and falls back to the parsed video's
                // Link; a null result leaves the name empty.
                ApiInstance.WriteToDebug(string.Format("Ending event '{0}'... Done.\r\nName: {1}\r\nLink: {2}", eventId, result == null ? "" : result.Name,
                    string.IsNullOrEmpty(response.link) ? result == null ? null : result.Link : response.link));
            }
            else
            {
                ApiInstance.WriteToDebug(string.Format("Ending event '{0}'... Failed. Error: {1}", eventId, response.ErrorMessage));
            }
        }

        /// <summary>
        /// Returns only the data list of the reply; the paging links it carries are not followed
        /// here.
        /// </summary>
        internal static List<Team> GetTeamMembership(string userId)
        {
            var teamsResult = ApiInstance.GetTeamMembership(userId);
            if (!teamsResult.IsSuccessful) throw new ApiBase.ApiException(teamsResult.ErrorMessage);
            return teamsResult.data;
        }

        /// <summary>
        /// A null or empty userId asks for the user that owns the access token.
        /// </summary>
        internal static User GetUser(string userId = null)
        {
            return ApiInstance.GetUser(userId);
        }
        /// <summary>
        /// Holds the access token and lazily created clients as instance state; every authenticated
        /// REST call reads AccessToken at the moment it builds its headers.
        /// </summary>
        private class ApiImpl : ApiBase.IApi
        {
            /// <summary>
            /// Configuration can override the base URL; otherwise the public API host is used.
            /// </summary>
            private static readonly string apiBaseUrl = StaticClass.CheckConfig("VIMEOAPIURL", "vimeoapiurl", @"https://api.vimeo.com");
            /// <summary>
            /// The same redirect URL is used for building the authorization URL and for the code
            /// exchange, as OAuth requires both to match.
            /// </summary>
            private static string redirectUrl = StaticClass.PluginAuthCallbackUrl;

            /// <summary>
            /// Client credentials come from embedded resources and feed both the id/secret client
            /// and the authorization client.
            /// </summary>
            private static string clientId = Vimeo.Properties.Resources.ClientId;
            private static string clientSecret = Vimeo.Properties.Resources.ClientSecret;

            private string accessToken;
            public string AccessToken
            {
                get { return accessToken; }
                set
                {
                    // Comparing first keeps the cached client when the same token is assigned
                    // again; a changed token makes GetClientWithAccessToken build a new client on
                    // next use.
                    if (value != accessToken) vimeoClientWithAccessToken = null;
                    accessToken = value;
                }
            }

            private static IEnumerable<string> _scopes;
            /// <summary>
            /// Read from configuration once, then cached for the process. An empty configured value
            /// yields no scopes, and the comma split does not trim, so "public, private" keeps the
            /// leading space on the second scope.
            /// </summary>
            private static IEnumerable<string> scopes
            {
                get
                {
                    if (_scopes == null)
                    {
                        var storedScopes = StaticClass.CheckConfig<string>("VIMEOSCOPES", "vimeoscopes", "public,private,create,upload,edit,delete");
                        if (string.IsNullOrEmpty(storedScopes))
                        {
                            _scopes = new List<string>();
                        }
                        else
                        {
                            _scopes = storedScopes.Split(',');
                        }
                    }
                    return _scopes;
                }
            }

            

            private VimeoDotNet.IVimeoClient vimeoClientWithClientIdAndSecret;
            internal VimeoDotNet.IVimeoClient GetClientWithClientIdAndSecret()
            {
                return vimeoClientWithClientIdAndSecret ?? (vimeoClientWithClientIdAndSecret = new VimeoDotNet.VimeoClient(clientId, clientSecret));
            }

            /// <summary>
            /// Cleared by the AccessToken setter so a changed token is never served by a client
            /// built with the old one.
            /// </summary>
            private VimeoDotNet.IVimeoClient vimeoClientWithAccessToken;
            internal VimeoDotNet.IVimeoClient GetClientWithAccessToken()
            {
                return vimeoClientWithAccessToken ?? (vimeoClientWithAccessToken = new VimeoDotNet.VimeoClient(AccessToken));
            }

            private VimeoDotNet.Authorization.IAuthorizationClient vimeoAuthClient;
            internal VimeoDotNet.Authorization.IAuthorizationClient GetAuthClient()
            {
                return vimeoAuthClient ?? (vimeoAuthClient = new VimeoDotNet.Authorization.AuthorizationClient(clientId, clientSecret));
            }

            internal string GetOauthUrl(string state)
            {
                return GetClientWithClientIdAndSecret().GetOauthUrl(redirectUrl, scopes, state);
            }

            internal Task<bool> VerifyAccessTokenAsync()
            {
                return GetAuthClient().VerifyAccessTokenAsync(AccessToken);
            }

            internal bool VerifyAccessToken()
            {
                return GetAuthClient().VerifyAccessToken(AccessToken);
            }

            internal Task<VimeoDotNet.Models.User> GetAccountInformationAsync()
            {
                return GetClientWithAccessToken().GetAccountInformationAsync();
            }

            internal VimeoDotNet.Models.AccessTokenResponse GetAccessToken(string code)
            {
                return GetAuthClient().GetAccessToken(code, redirectUrl);
            }

            /// <summary>
            /// Builds the event JSON and posts it as a single form field named data, with the
            /// fields filter in the query string so the reply carries links and the stream key.
            /// Example: public, empty streamTitle, rtmps gives title, streaming_auto_stop,
            /// stream_privacy {view: anybody} and automatically_title_stream true.
            /// </summary>
            internal Event CreateEvent(string userId, string streamTitle, string eventTitle, bool autoStop = true, bool isPublic = true, string ingestType = "rtmps", bool srtEncrypted = false)
            {
                var json = new Dictionary<string, object>
                {
                    { "title", eventTitle },
                    { "streaming_auto_stop", autoStop }
                };
                // Privacy is only sent for public events; otherwise no stream_privacy key is
                // included at all.
                if (isPublic) json["stream_privacy"] = new Dictionary<string, object> { { "view", "anybody" } };
                // A blank title lets the server name the stream; a given title turns automatic
                // naming off so the title is kept.
                if (string.IsNullOrEmpty(streamTitle))
                {
                    json["automatically_title_stream"] = true;
                }
                else
                {
                    json["stream_title"] = streamTitle;
                    json["automatically_title_stream"] = false;
                }

                var fields = new StringBuilder(eventFields);
                // Only the exact string "srt" counts; it adds the encryption flag to the body and
                // the SRT link, flag and passphrase to the fields list. Any other ingest type adds
                // nothing.
                if (ingestType == "srt")
                {
                    json["srt_encryption_enabled"] = srtEncrypted;
                    fields.Append(",srt_link,srt_encryption_enabled,srt_passphrase");
                }

                // The JSON is nested as a string value under data rather than being the raw body.
                var postForm = new Dictionary<string, string> { { "data", BriviRa.Quamelix.AddinFramework.Utils.ToJson(json) } };
                try
                {
                    return SendPostRequest<Event>($@"{apiBaseUrl}/users/{userId}/live_events?{fields.ToString()}", postForm, getHeadersForAuthenticatedRequest());
                }
                catch (ArgumentException e)
                {
                    // An ArgumentException raised while sending or reading the reply is logged and
                    // reported as a WebException with ReceiveFailure, so callers see it like a bad
                    // server reply.
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    // Any other exception, including an ApiException raised inside, is wrapped in
                    // a new ApiException with an empty message.
                    throw new ApiBase.ApiException("", e);
                }
            }

            /// <summary>
            /// Builds the same body as CreateEvent except stream_privacy, so an update never
            /// changes privacy, and sends it as PATCH to the event's own URL.
            /// </summary>
            internal Event UpdateEvent(string userId, string eventId,
                string streamTitle, string eventTitle, bool autoStop = true, string ingestType = "rtmps", bool srtEncrypted = false
                )
            {
                var json = new Dictionary<string, object>
                {
                    { "title", eventTitle },
                    { "streaming_auto_stop", autoStop }
                };
                if (string.IsNullOrEmpty(streamTitle))
                {
                    json["automatically_title_stream"] = true;
                }
                else
                {
                    json["stream_title"] = streamTitle;
                    json["automatically_title_stream"] = false;
                }

                var fields = new StringBuilder(eventFields);
                if (ingestType == "srt")
                {
                    json["srt_encryption_enabled"] = srtEncrypted;
                    fields.Append(",srt_link,srt_encryption_enabled,srt_passphrase");
                }

                var postForm = new Dictionary<string, string> { { "data", BriviRa.Quamelix.AddinFramework.Utils.ToJson(json) } };
                try
                {
                    return SendHttpUploadRequest<Event>($@"{apiBaseUrl}/users/{userId}/live_events/{eventId}?{fields}", postForm
                        , getHeadersForAuthenticatedRequest(), HttpRequestType.PATCH);
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }

            internal Response DeleteEvent(string userId, string eventId)
            {
                try
                {
                    // DELETE carries no body; the raw reply string decides the result.
                    var result = SendHttpUploadRequest($@"{apiBaseUrl}/users/{userId}/live_events/{eventId}"
                        , null, getHeadersForAuthenticatedRequest(), HttpRequestType.DELETE);

                    // A blank reply becomes a Response with only developer_message set; error
                    // stays empty, so IsSuccessful is true and the facade treats it as success.
                    if (string.IsNullOrEmpty(result))
                    {
                        return new Response {developer_message = "Returned blank string - no error."};
                    }
                    else
                    {
                        // A non-blank body goes through TryParseResponse, so an error object in it
                        // makes the delete unsuccessful.
                        return TryParseResponse<Response>(result);
                    }
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }
            
            /// <summary>
            /// SRT fields are requested only for ingest type "srt"; for other types those Event
            /// members keep their defaults.
            /// </summary>
            internal Event GetEvent(string userId, string eventId, string ingestType = "rtmps")
            {
                var fields = new StringBuilder(eventFields);
                if (ingestType == "srt")
                {
                    fields.Append(",srt_link,srt_encryption_enabled,srt_passphrase");
                }
                try
                {
                    return SendGetRequest<Event>($@"{apiBaseUrl}/users/{userId}/live_events/{eventId}/?{fields.ToString()}", null,
                        getHeadersForAuthenticatedRequest());
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }

            internal Events GetAllEvents(string userId)
            {
                try
                {
                    // Always asks for the SRT fields, so every listed event carries them whatever
                    // its ingest type.
                    var fields = new StringBuilder(eventFields);
                    fields.Append(",srt_link,srt_encryption_enabled,srt_passphrase");
                    return SendGetRequest<Events>($@"{apiBaseUrl}/users/{userId}/live_events?{fields.ToString()}", null, getHeadersForAuthenticatedRequest());
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }

            /// <summary>
            /// Posts with no body to the event's end endpoint and wraps the raw reply in Video,
            /// which parses it into a VimeoDotNet video; IsSuccessful then also needs that video to
            /// be non-null.
            /// </summary>
            internal Video EndEvent(string userId, string eventId)
            {
                try
                {
                    var result = SendHttpUploadRequest($@"{apiBaseUrl}/users/{userId}/live_events/{eventId}/end", 
                        null, getHeadersForAuthenticatedRequest(), HttpRequestType.POST_STRING);
                    return new Video(result);
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }

            internal Teams GetTeamMembership(string userId)
            {
                try
                {
                    // The reply is limited to team ids, the owner summary and the roles used by
                    // GetTeamNameAndRole and CanCreateLive.
                    return SendGetRequest<Teams>($@"{apiBaseUrl}/users/{userId}/teams?{teamFields}", null,
                        getHeadersForAuthenticatedRequest());
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
                
            }

            internal User GetUser(string userId = null)
            {
                try
                {
                    // An empty id uses /me, the token's own user; otherwise /users/{id}. Both ask
                    // for the live subscription flag and live quota.
                    if (string.IsNullOrEmpty(userId))
                    {
                        return SendGetRequest<User>($@"{apiBaseUrl}/me?{userFields}", null, getHeadersForAuthenticatedRequest());
                    }
                    else
                    {
                        return SendGetRequest<User>($@"{apiBaseUrl}/users/{userId}?{userFields}", null, getHeadersForAuthenticatedRequest());
                    }
                }
                catch (ArgumentException e)
                {
                    Utility.WriteException(e);
                    throw new ApiBase.ApiException("", new System.Net.WebException("The remote server returned an unexpected response.", e, System.Net.WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiBase.ApiException("", e);
                }
            }

            /// <summary>
            /// Passes the service name and base URL to the base class, then sets the inherited
            /// Timeout to 10000 for every request this instance sends.
            /// </summary>
            public ApiImpl() : base(Props.ServiceName, apiBaseUrl)
            {
                Timeout = 10000;
            }

            /// <summary>
            /// Comma-separated field filters; dotted names such as streamable_clip.link select
            /// nested properties. Callers append SRT fields with a leading comma, so these strings
            /// must not end in one.
            /// </summary>
            private const string eventFields = @"fields=link,uri,rtmps_link,rtmp_link,stream_key,streamable_clip.link,title,stream_title,created_time,parent_folder,stream_privacy";
            private const string teamFields = @"fields=team_data.id,team_data.owner_id,owner.name,owner.account,owner.uri,user_role,untranslated_user_role";
            private const string userFields = @"fields=name,id,account,capabilities.hasLiveSubscription,live_quota,uri";
            /// <summary>
            /// Built fresh per request so the current AccessToken is used; the Accept header pins
            /// API version 3.4.
            /// </summary>
            private IDictionary<string, string> getHeadersForAuthenticatedRequest()
            {
                return new Dictionary<string, string>
                       {
                           { "Authorization", string.Format("bearer {0}", AccessToken) },
                           { "Content-Type", "application/json" },
                           { "Accept", "application/vnd.vimeo.*+json;version=3.4" }
                       };
            }

            /// <summary>
            /// All typed replies are parsed through the add-in framework's JSON helper.
            /// </summary>
            protected override T Deserialize<T>(string s)
            {
                return BriviRa.Quamelix.AddinFramework.Utils.FromJson<T>(s);
            }

            /// <summary>
            /// Recovers the error body of a failed HTTP call: returns false when there is no
            /// response or its body is blank, otherwise logs the body and hands it out for
            /// deserialization. Rate-limit and request-hash headers go to the debug view,
            /// www-authenticate to the debug log.
            /// </summary>
            protected override bool TryHandleWebException(System.Net.WebException e, out string response)
            {
                response = null;
                var responseStream = e.Response;
                if (responseStream == null) return false;
                var responseHeaders = responseStream.Headers;
                // Header names are compared case-sensitively with lower-case strings, so a header
                // is logged only when the server sends its name in exactly that form.
                foreach (var key in responseHeaders.AllKeys)
                {
                    if (key == "www-authenticate")
                    {
                        WriteToDebug($"{key}: {responseHeaders[key]}");
                    } else if (key == "x-ratelimit-limit" || key == "x-ratelimit-remaining" || key == "x-ratelimit-reset" || key == "request-hash")
                    {
                        BriviRa.Quamelix.AddinFramework.Utils.WriteToDebugView($"{key}: {responseHeaders[key]}");
                    }
                }
                string responseText;
                // The response stream is disposed once its text has been read.
                using (var responseReader = responseStream.GetResponseStream())
                {
                    responseText = Utility.GenerateStringFromStream(responseReader);
                }
                if (responseText != null && responseText.Trim() != "")
                {
                    WriteToDebug(@"WebException response stream: " + responseText);
                    response = responseText;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Filters out client_id, client_secret and code before logging so credentials and auth
            /// codes stay out of debug output; a new dictionary is built, so the caller's queries
            /// are left unchanged.
            /// </summary>
            protected override void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries, HttpRequestType requestType)
            {
                if (queries != null && queries.Any())
                {
                    string[] allQueryKeysToHide = { "client_id", "client_secret", "code" };
                    queries = queries.Where(kvp => !allQueryKeysToHide.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                base.WriteHttpRequestToDebug(request, queries, requestType);
            }
        }

        /// <summary>
        /// Paged list of events, as returned by GetAllEvents.
        /// </summary>
        public class Events : PagedResponse<Event>
        {
            
        }

        /// <summary>
        /// Members are bound by name from the reply's JSON, so their names must match the API's
        /// field names.
        /// </summary>
        public class Event : Response
        {
            public string uri;
            private string _id;
            /// <summary>
            /// Split uri on both "/" and "live_events" and take the last piece:
            /// "/users/123/live_events/456" gives users, 123, 456, so "456". With no uri, the last
            /// computed id, or null, is returned.
            /// </summary>
            public string Id
            {
                get
                {
                    if (!string.IsNullOrEmpty(uri))
                    {
                        var split = uri.Split(new[] { "/", "live_events" }, StringSplitOptions.RemoveEmptyEntries);
                        if (split.Length > 0) _id = split[split.Length - 1];
                    }
                    return _id;
                }
            }
            public StreamableClip streamable_clip;
            public Privacy stream_privacy;
            public string rtmps_link;
            public string rtmp_link;
            public string srt_link;
            public bool srt_encryption_enabled;
            public string srt_passphrase;
            public string stream_key;
            public string title;
            public string stream_title;
        }

        public class Privacy
        {
            public string view;
        }

        public class StreamableClip
        {
            public string link;
        }

        /// <summary>
        /// Wraps a raw reply string and parses it on construction into a VimeoDotNet video result.
        /// </summary>
        public class Video : Response<VimeoDotNet.Models.Video>
        {
            public Video(string response) : base(response)
            {
            }
        }

        public class Teams : PagedResponse<Team>
        {

        }

        public class Team
        {
            public string user_role;
            public string untranslated_user_role;
            public TeamData team_data;
            public User owner;

            /// <summary>
            /// Owner name and role, e.g. owner "Studio" with role "Editor" gives "Studio (Editor)";
            /// a missing owner leaves the name part empty.
            /// </summary>
            internal string GetTeamNameAndRole()
            {
                return $"{owner?.name} ({user_role})";
            }

            /// <summary>
            /// Compares the untranslated role with exactly Admin, Contributor Plus or Owner; any
            /// other value, including null or a different letter case, gives false.
            /// </summary>
            internal bool CanCreateLive
            {
                get
                {
                    return untranslated_user_role == "Admin" ||
                           untranslated_user_role == "Contributor Plus" ||
                           untranslated_user_role == "Owner";
                }
            }

        }

        public class TeamData
        {
            /// <summary>
            /// Nullable, so a missing team id stays null instead of becoming 0.
            /// </summary>
            public long? id;
            public long owner_id;
        }

        public class User : Response
        {
            public string uri;
            private string _id;
            /// <summary>
            /// Same scheme as Event.Id with "users" as the extra separator: "/users/789" gives
            /// "789". Every read writes the uri, piece count and result to the debug log.
            /// </summary>
            public string Id
            {
                get
                {
                    ApiInstance.WriteToDebug("User.Id: uri = " + uri);
                    if (!string.IsNullOrEmpty(uri))
                    {
                        var split = uri.Split(new[] { "/", "users" }, StringSplitOptions.RemoveEmptyEntries);
                        ApiInstance.WriteToDebug("User.Id: a.Length = " + split.Length);
                        if (split.Length > 0)
                            _id = split[split.Length - 1];
                    }
                    ApiInstance.WriteToDebug("User.Id: _id = " + _id);
                    return _id;
                }
            }
            public string name;
            public string account;
            public Capabilities capabilities;
            public LiveQuota live_quota;

            /// <summary>
            /// Name followed by the derived id, e.g. a uri of "/users/789" gives "Name (789)".
            /// </summary>
            internal string GetUsername()
            {
                return $"{name} ({Id})";
            }
        }

        public class Capabilities
        {
            /// <summary>
            /// Nullable, so a reply without this flag leaves it null rather than false.
            /// </summary>
            public bool? hasLiveSubscription;
        }

        /// <summary>
        /// Filled from the live_quota field that userFields requests.
        /// </summary>
        public class LiveQuota
        {
            public string status;
            public int studio_seats;
            public LiveQuotaTime time;
            public LiveQuotaStreams streams;
        }

        public class LiveQuotaTime
        {
            public long monthly_remaining;
            public long monthly_maximum;
            public int event_maximum;
        }

        public class LiveQuotaStreams
        {
            public int remaining;
            public int maximum;
        }
    }
}
