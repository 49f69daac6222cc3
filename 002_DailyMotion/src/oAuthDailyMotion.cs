/*
 * Manages OAuth authorization and live-stream setup for a video service account. It obtains,
 * refreshes, revokes and persists tokens, lists the account's live videos and ingest servers,
 * resolves the RTMP URL and stream name for a chosen video, and launches ad breaks. Many API calls
 * go through CallAuthorizedMethodWithRefresh, which retries after a successful token refresh and
 * deauthorizes on TLS trust errors. Token state lives in AccessTokenJson, UserId and Username, and
 * SaveUserData and LoadTokenCredentials mirror it to the parent form's profile store under
 * ProfileId. GetRtmp sets _BwTestFromStartStream and activeVideo, which the location hooks and
 * ShowAds later read.
 */
using DailyMotion.ApiBase;
using System;
using System.Collections.Generic;
using System.Linq;
using BriviRa.StreamingSdk;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using QuameLix.ControlLibrary;
using System.Threading;
using BriviRa.Quamelix.AddinFramework.Classes;
using System.Net;
using System.Globalization;
using Utils = BriviRa.Quamelix.AddinFramework.Utils;

namespace DailyMotion
{
    class oAuthDailyMotion : StreamAuth
    {
        /// <summary>
        /// Cached host name taken from the API base address; it stays empty until ApiDomain is
        /// first read.
        /// </summary>
        private string _apiDomain;
        public override string ApiDomain
        {
            get
            {
                // The host is computed only once. Later reads return the cached value even if
                // Api.BaseAddress changes.
                if (string.IsNullOrEmpty(_apiDomain))
                {
                    var uri = new Uri(Api.BaseAddress);
                    _apiDomain = uri.Host;
                }
                return _apiDomain;
            }
        }
        /// <summary>
        /// Key for the profile store: the parent's ServiceId followed by the username. For example,
        /// ServiceId 7 and Username "user1" give "7user1". Without a parent, the key is the
        /// username alone.
        /// </summary>
        private string ProfileId
        {
            get
            {
                return (Parent == null ? "" : Parent.ServiceId.ToString()) + Username;
            }
        }

        private frmDailyMotion Parent;
        /// <summary>
        /// Live videos keyed by video id. GetChannels fills it, and GetRtmpTargets and ShowAds read
        /// it.
        /// </summary>
        public IDictionary<string, Video> Videos = new Dictionary<string, Video>();

        /// <summary>
        /// RTMP config key under which the bandwidth-test video id is stored on the channel.
        /// </summary>
        private const string BandwidthTestVideoIdKey = "bwtVideoId";
        
        public oAuthDailyMotion(frmDailyMotion parent)
        {
            Parent = parent;

            // Starts with an empty token, so HasSavedAuthorization is false until a token is
            // loaded or exchanged.
            AccessTokenJson = new AuthToken();

            // The handlers are attached to OAuthBase's shared events, so each instance adds its
            // own pair of subscriptions.
            OAuthBase.VerifyCertErrorHandler2 += VerifyCertError;
            OAuthBase.ShowCertErrorHandler2 += ShowCertError;
        }

        private void ShowCertError(string message, string title, string icon)
        {
        }

        private bool VerifyCertError(string url, HttpWebRequest request, out bool usesFailoverAuth)
        {
            usesFailoverAuth = false;
            return false; // a certificate that failed validation is never accepted
        }

        ~oAuthDailyMotion()
        {
            Parent = null;
        }

        public void Dispose()
        {
            Parent = null;
        }
        
        public AuthToken AccessTokenJson { get; private set; }
        public string UserId { get; private set; }

        /// <summary>
        /// The selected video id is stored in the channel's RTMP config under "videoId". It reads
        /// as null, and writes are dropped, while there is no Channel.
        /// </summary>
        public string VideoId
        {
            get
            {
                return Channel == null ? null : Channel.GetRtmpConfig("videoId");
            }
            set
            {
                if (Channel != null)
                    Channel.SetRtmpConfig("videoId", value);
            }
        }

        /// <summary>
        /// Unlike VideoId, this property dereferences Channel directly, so a Channel must exist
        /// before it is read or written.
        /// </summary>
        public string BandwidthTestVideoId
        {
            get { return Channel.GetRtmpConfig(BandwidthTestVideoIdKey); }
            set { Channel.SetRtmpConfig(BandwidthTestVideoIdKey, value); }
        }

        /// <summary>
        /// RTMP data is considered available whenever a non-empty access token is held.
        /// </summary>
        public override bool CheckRtmp()
        {
            return HasSavedAuthorization;
        }

        
        internal bool HasSavedAuthorization
        {
            get
            {
                return AccessTokenJson != null && !string.IsNullOrEmpty(AccessTokenJson.access_token);
            }
        }

        internal bool CheckAuthorizationState()
        {
            return CheckAuthorizationState(Parent, Parent.Text);
        }

        /// <summary>
        /// Shows the localized "authorization required" error with the given owner and title when
        /// no token is held. It returns whether a token is present.
        /// </summary>
        internal bool CheckAuthorizationState(IWin32Window owner, string text)
        {
            if (!HasSavedAuthorization)
            {
                Parent.ShowError(owner,
                                Parent.GetLocalizedText("msgAuthorizeRequired"), 
                                text);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the API with the current access token and handles failures. TLS trust,
        /// secure-channel and proxy-prohibited failures clear and save the authorization, then
        /// rethrow. An expired-token error loops back and retries the call, but only when
        /// TryRefreshAccessToken succeeds. Every other error is rethrown unchanged.
        /// </summary>
        public T CallAuthorizedMethodWithRefresh<T>(string resourceUri, object arguments, string method)
        {
            while (true)
            {
                try
                {
                    return Api.CallAuthorizedMethod<T>(resourceUri, arguments, method, AccessTokenJson.access_token);
                }
                catch (ApiException e)
                {
                    if (IsSecurityError(e))
                    {
                        DeauthorizeAndSave();
                    }
                    else if (IsTokenExpiredError(e) && TryRefreshAccessToken())
                    {
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// A security error is an ApiException whose inner WebException has one of three statuses:
        /// TrustFailure, SecureChannelFailure or RequestProhibitedByProxy.
        /// </summary>
        private static bool IsSecurityError(ApiException e)
        {
            if (e == null)
                return false;
            var webException = e.InnerException as WebException;
            if (webException == null)
                return false;

            return webException.Status == WebExceptionStatus.TrustFailure ||
                   webException.Status == WebExceptionStatus.SecureChannelFailure ||
                   webException.Status == WebExceptionStatus.RequestProhibitedByProxy;
        }

        /// <summary>
        /// Only the DMApiException subtype carries an error code. Any other exception type, or
        /// null, counts as not expired.
        /// </summary>
        private static bool IsTokenExpiredError(ApiException e)
        {
            if (e == null)
                return false;
            var die = e as DMApiException;
            if (die == null)
                return false;
            var code = die.ErrorResponse.error.code;
            return code == ErrorCode.AccessTokenExpired;
        }

        /// <summary>
        /// Swaps in a token obtained from the refresh token and persists it. A failure with an
        /// expired-token code also deauthorizes. Any failure returns false, so the caller rethrows
        /// its original error.
        /// </summary>
        private bool TryRefreshAccessToken()
        {
            try
            {
                AuthToken authToken = Api.GetAccessTokenFromRefreshToken(AccessTokenJson.refresh_token);
                AccessTokenJson = authToken;
                SaveUserData();
                return true;
            }
            catch (Exception e)
            {
                if (IsTokenExpiredError(e as ApiException))
                {
                    DeauthorizeAndSave();
                }
                return false;
            }
        }

        /// <summary>
        /// Maps display titles to video URLs for the account's live videos and replaces the Videos
        /// cache on each call. It returns null when no token is held.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            Dictionary<string, string> targets = null;

            if (HasSavedAuthorization)
            {
                // ToDictionary throws if two videos share an id.
                Videos = GetAllLiveVideos().ToDictionary(v => v.id);
                targets = new Dictionary<string, string>();
                foreach (Video video in Videos.Values)
                {
                    string title = Parent.GetUniqueTitle(video);
                    // If two videos end up with the same title, the later one overwrites the
                    // earlier entry.
                    targets[title] = video.url;
                }
                // With no live videos, a single "create new video" entry with an empty URL is
                // offered instead.
                if (targets.Count == 0)
                {
                    targets.Add(Parent.CreateNewVideoLabel, "");
                }
            }

            targets = targets == null || targets.Count == 0 ? null : targets;
            return targets;
        }

        /// <summary>
        /// Fetches every page of the account's videos with the "all-live" filter, then keeps only
        /// those whose mode is "live".
        /// </summary>
        private IEnumerable<Video> GetAllLiveVideos()
        {
            IEnumerable<Video> videos = new List<Video>();

            try
            {
                videos = CallListMethod<Video>("me/videos",
                                                new Dictionary<string, object>
                                                {
                                                    {
                                                        "fields",
                                                        "access_error,channel,created_time,id,live_ingests,live_publish_url,mode,private,title,url,live_auto_record"
                                                            },
                                                    {"filters", "all-live"}
                                                },
                                                "GET");
            }
            catch (ApiException e)
            {
                // Only a timeout is absorbed: it is logged and reported to the user, and the
                // method returns an empty sequence. Every other API error propagates.
                Exception inner = e.InnerException;
                if (inner == null)
                    throw;
                var webException = inner as WebException;
                if (webException == null)
                    throw;
                if (webException.Status != WebExceptionStatus.Timeout)
                    throw;

                if (Parent.DevDebug)
                    Utility.WriteException(e);
                Utils.LogException(e, "Error in getting live videos");

                Parent.ShowError(Parent.GetLocalizedText("msgAPIError"));
            }

            return videos.Where(v => v.mode == "live");
        }

        /// <summary>
        /// Reads one page of up to 10 videos from the public "videos" list and collects their
        /// distinct ingest name and URL pairs. This serves as a fallback list of ingest servers
        /// when no account videos are cached.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetFirstPublicIngests()
        {
            IEnumerable<Video> videos = new List<Video>();

            try
            {
                videos = CallListMethod<Video>("videos",
                                               new Dictionary<string, object>
                                                   {
                                                       {
                                                           "fields", 
                                                           "access_error,live_ingests"
                                                       },
                                                   },
                                                "GET",
                                                1,
                                                10);
            }
            catch (ApiException e)
            {
                // Unlike GetAllLiveVideos, a timeout here is turned into a ShowMessageException,
                // so the caller sees an error rather than an empty list.
                Exception inner = e.InnerException;
                if (inner == null)
                    throw;
                var webException = inner as WebException;
                if (webException == null)
                    throw;
                if (webException.Status != WebExceptionStatus.Timeout)
                    throw;

                if (Parent.DevDebug)
                    Utility.WriteException(e);
                Utils.LogException(e, "Error in getting ingest servers");

                throw new ShowMessageException(Parent.GetLocalizedText("msgAPIError"));
            }

            return videos.SelectMany(v => v.live_ingests).Distinct();
        }

        /// <summary>
        /// Unbounded paging: maxPages 0 keeps requesting until the server reports no more pages,
        /// with 100 results per page.
        /// </summary>
        private IEnumerable<T> CallListMethod<T>(string resourceUri, IDictionary<string, object> arguments, string method)
        {
            return CallListMethod<T>(resourceUri, arguments, method, 0, 100);
        }

        /// <summary>
        /// Pages through a list resource by adding "limit" and "page" to a copy of the arguments,
        /// so the caller's dictionary is left untouched. A maxPages of 0 or less means no page
        /// limit. For example, maxPages 1 and limit 10 stop after the first page even if has_more
        /// is true.
        /// </summary>
        private IEnumerable<T> CallListMethod<T>(string resourceUri, IDictionary<string, object> arguments, string method, int maxPages, int maxResponsesPerPage)
        {
            var argumentsWithPages = new Dictionary<string, object>(arguments);
            argumentsWithPages["limit"] = maxResponsesPerPage;

            var responses = new List<IList<T>>();
            var hasMaxPages = maxPages > 0;

            // intentionally start page from 1
            argumentsWithPages["page"] = 1;
            while (!hasMaxPages || (int)argumentsWithPages["page"] <= maxPages)
            {
                var listObject = CallAuthorizedMethodWithRefresh<ListObject<T>>(resourceUri, argumentsWithPages, method);
                responses.Add(listObject.list);
                if (!listObject.has_more)
                {
                    break;
                }
                // The next page number is taken from the page the server reports, not from the
                // local counter.
                argumentsWithPages["page"] = listObject.page + 1;
            }
            return responses.SelectMany(list => list);
        }

        /// <summary>
        /// Builds the ingest choices offered to the user. It always starts with the auto-select
        /// label mapped to itself.
        /// </summary>
        public override Dictionary<string, string> GetRtmpTargets()
        {
            var targets = new Dictionary<string, string>
                              {
                                  {Parent.AutoIngestLabel,Parent.AutoIngestLabel}
                              };

            if (HasSavedAuthorization)
            {
                // The default ingest URL comes from the active video's default RTMP URL, falling
                // back to the channel's RTMP URL, then to an empty string.
                var defaultIngestUrl = null as string;
                if (Parent.ActiveVideo != null)
                    defaultIngestUrl = Parent.ActiveVideo.GetDefaultRtmpUrl();
                if (string.IsNullOrEmpty(defaultIngestUrl))
                    defaultIngestUrl = Channel.RtmpUrl ?? "";

                IEnumerable<KeyValuePair<string, string>> ingestPairs;
                // Ingests of the cached live videos are preferred. Only when none are cached are
                // public videos queried.
                if (Videos.Any())
                    ingestPairs = Videos.Values.SelectMany(v => v.live_ingests).Distinct();
                else
                    ingestPairs = GetFirstPublicIngests();

                foreach (var kvp in ingestPairs)
                {
                    Uri absoluteUrl;
                    // Entries whose URL is not an absolute URI are skipped, and kept entries are
                    // normalized to AbsoluteUri.
                    if (Uri.TryCreate(kvp.Value, UriKind.Absolute, out absoluteUrl))
                    {
                        targets[kvp.Key] = absoluteUrl.AbsoluteUri;
                    }
                }

                // If the default URL already appears under a named ingest, that name becomes the
                // default label. Otherwise the default label is added with that URL. A
                // KeyValuePair default has a null Key, which signals no match.
                var customIngestPair = targets.FirstOrDefault(kvp => kvp.Value.Equals(defaultIngestUrl));
                if (customIngestPair.Key == null)
                {
                    targets[Parent.DefaultIngestLabel] = defaultIngestUrl;
                }
                else
                {
                    Parent.DefaultIngestLabel = customIngestPair.Key;
                }
            }

            targets = targets == null || targets.Count == 0 ? null : targets;
            return targets;
        }
        public override bool IsAutoSelectLocation(StartStreamArgs streamArgs)
        {
            return IsAutoSelectLocation(streamArgs.Channel);
        }

        /// <summary>
        /// Location auto-selection applies when no preferred RTMP URL is set, or when either URL
        /// holds the "dummy" placeholder that GetRtmp writes.
        /// </summary>
        private static bool IsAutoSelectLocation(Channel channel)
        {
            return string.IsNullOrEmpty(channel.PreferredRtmpUrl)
                   || channel.RtmpUrl == "dummy"
                   || channel.PreferredRtmpUrl == "dummy";
        }

        /// <summary>
        /// Prepares the ingest list for the location test. The auto entry is removed, and the
        /// default entry is either dropped when there is no RTMP URL or set to that URL when it is
        /// a valid RTMP URL.
        /// </summary>
        public override void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
        {
            base.OnBeforeGetBestLocationAsync(streamArgs);
            streamArgs.IngestsRemove(Parent.AutoIngestLabel);
            if (string.IsNullOrEmpty(streamArgs.RtmpUrl))
            {
                streamArgs.IngestsRemove(Parent.DefaultIngestLabel);
            }
            else
            {
                if (Utils.IsValidRtmpUrl(streamArgs.RtmpUrl))
                {
                    streamArgs.Ingests[Parent.DefaultIngestLabel] = streamArgs.RtmpUrl;
                }
            }

            Parent.WriteLogLine(null);
            Parent.WriteLogLine(string.Format("Ingest Test - {0}", frmDailyMotion.MenuName));
            Parent.WriteLogLine(Parent.GetLocalizedText("BwTester_Autosel"));

            // Reads activeVideo, which GetRtmp sets, so GetRtmp must have run first when
            // AskForGameName is on. Setting Cancel otherwise lets OnAfterGetBestLocationAsync stop
            // waiting at once.
            if (frmDailyMotion.AskForGameName && activeVideo.channel == "videogames")
                AskToSetGameName();
            else
                drSetGame = DialogResult.Cancel;
        }

        /// <summary>
        /// Result of the game-name dialog. None means the dialog is still pending, and
        /// OnAfterGetBestLocationAsync polls for any other value.
        /// </summary>
        DialogResult drSetGame;
        string gameId;

        private void AskToSetGameName()
        {
            // Resets the state to pending before posting, so the waiting thread cannot see a
            // result left over from an earlier run.
            drSetGame = DialogResult.None;
            gameId = null;
            // The dialog runs through Context, not on the calling thread. The result fields are
            // written from there when the dialog closes.
            Context.Post(a =>
                             {
                                 using (var setGame = new SetGame(Parent))
                                 {
                                     var mainForm = (Form) Parent.Host.CallFunction2("getmainform");
                                     // The dialog is made topmost when the main window is topmost,
                                     // so it is not hidden behind it.
                                     if (Win32.IsWindowTopMost(mainForm.Handle))
                                         setGame.TopMost = true;
                                     drSetGame = setGame.ShowDialog(mainForm);
                                     gameId = drSetGame == DialogResult.OK ? setGame.GameId : null;
                                 }
                             }, null);
        }

        /// <summary>
        /// After the base location test, this waits in 50 ms steps until the game dialog has
        /// closed. The wait sits in finally, so it also runs when the base call throws. If OK was
        /// chosen, the selected game is written to the current video. Because drSetGame starts as
        /// None, OnBeforeGetBestLocationAsync must have set it first.
        /// </summary>
        public override void OnAfterGetBestLocationAsync(ref StartStreamArgs streamArgs)
        {
            try
            {
                base.OnAfterGetBestLocationAsync(ref streamArgs);
            }
            finally
            {
                while (drSetGame == DialogResult.None)
                {
                    Thread.Sleep(50);
                }
                if (drSetGame == DialogResult.OK)
                {
                    UpdateVideo(VideoId, new
                                             {
                                                 gamename = gameId
                                             });
                }
            }
        }

        /// <summary>
        /// Posts the given fields to the video and reports success as a bool. Failures are written
        /// to the debug view and never thrown. This call bypasses the token-refresh retry.
        /// </summary>
        private bool UpdateVideo(string videoId, object args)
        {
            try
            {
                var video = Api.CallAuthorizedMethod<Video>("video/" + Utility.UrlEncode(videoId),
                                                            args,
                                                            "POST",
                                                            AccessTokenJson.access_token);
                if (video == null)
                {
                    Utility.WriteToDebugView("Video update failed (please check the log)", "Dailymotion :: ");
                    return false;
                }
            }
            catch (Exception e)
            {
                Utility.WriteException(e);
                Utility.WriteToDebugView("Video update failed:" + e, "Dailymotion :: ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The profile is saved while Username is still set, so ProfileId still points at this
        /// user's entry when the cleared token values are written. Username is cleared only
        /// afterwards.
        /// </summary>
        internal void DeauthorizeAndSave()
        {
            Deauthorize();
            SaveUserData();
            Username = null;
        }

        /// <summary>
        /// Revoking the token on the server is best effort, and any error is swallowed. The local
        /// video id, token and user id are always cleared.
        /// </summary>
        internal void Deauthorize()
        {
            try
            {
                if (AccessTokenJson != null && !string.IsNullOrEmpty(AccessTokenJson.access_token))
                {
                    Api.RevokeToken(AccessTokenJson.access_token);
                }
            }
            catch
            {
            }
            VideoId = null;
            AccessTokenJson = new AuthToken();
            UserId = null;
        }

        internal void ToggleAuthorization(ChannelProps caller)
        {
            if (HasSavedAuthorization)
            {
                DeauthorizeAndSave();
            }
            else
            {
                AuthorizeAndSave(caller);
            }
        }

        /// <summary>
        /// Runs the external browser authorization with this object as the handler. It returns
        /// whether the authorization state changed.
        /// </summary>
        private bool AuthorizeAndSave(ChannelProps caller)
        {
            bool authChanged;
            using (var auth = new ExternalAuth())
                auth.DoAuthProc(this, caller, caller.Host, Api.WebServerAuthUrl, out authChanged);

            return authChanged;
        }

        internal static string ServiceAPIAuthUri { get { return OAuthBase.GetServiceAPIAuthUri(); } }
        internal const string service = "dailymotion";

        /// <summary>
        /// Resolves the ingest URL and stream name for the video to stream. The stream name starts
        /// as the "dummy" placeholder, and the URL is "dummy" when location auto-selection applies.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            streamName = "dummy";
            var channelPort = Channel.PreferredRtmpUrl;
            // The ingest counts as custom when the channel's preferred URL equals the
            // default-ingest label rather than a real URL.
            bool ingestIsCustom = Parent.DefaultIngestLabel.Equals(channelPort);
            bool autoSelected = IsAutoSelectLocation(Channel);
            rtmpUrl = autoSelected ? "dummy" : Channel.RtmpUrl;
            if (ingestIsCustom && string.IsNullOrEmpty(rtmpUrl))
                return false;
            // A bandwidth test started from stream start under the host's new test succeeds with
            // the placeholder values, without any video lookup.
            if (_BwTestFromStartStream && Parent.Host.UseNewBWTest())
                return true;
            if (!_BwTestFromStartStream && string.IsNullOrEmpty(VideoId))
                return false;
            // During a bandwidth test, the dedicated test video is used when one is stored.
            // Otherwise the selected VideoId is used. The result is also cached in activeVideo for
            // the location hooks and ShowAds.
            activeVideo = GetVideo(_BwTestFromStartStream && !string.IsNullOrEmpty(BandwidthTestVideoId) ? BandwidthTestVideoId : VideoId);
            string ingest;
            activeVideo.SplitPublishUrl(out ingest, out streamName);
            // The stream name always comes from the video's publish URL. The ingest part of that
            // URL is used only for a custom ingest; otherwise the URL is "dummy" or the channel's
            // preferred URL.
            rtmpUrl = ingestIsCustom ? ingest : autoSelected ? "dummy" : Channel.PreferredRtmpUrl;
            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }

        /// <summary>
        /// Fetches a single video with the fields needed for streaming and ads. API errors become a
        /// ShowMessageException carrying the API message, or a generic text when that message is
        /// empty.
        /// </summary>
        private Video GetVideo(string videoId)
        {
            Video video = null;
            try
            {
                video = CallAuthorizedMethodWithRefresh<Video>("video/" + Utility.UrlEncode(videoId),
                                                               new
                                                                   {
                                                                       fields =
                                                                       "access_error,channel,created_time,id,live_ingests,live_publish_url,title,url,partner"
                                                                   },
                                                               "GET");
            }
            catch (ApiException e)
            {
                string message = null;
                if (e is DMApiException)
                    message = (e as DMApiException).Message;
                if (string.IsNullOrEmpty(message))
                    message = "Error getting video";
                throw new ShowMessageException(message);
            }
            return video;
        }

        /// <summary>
        /// Handles the result passed back by the authorization flow. A JSON object with a code is
        /// exchanged for a token and returns true. Anything else, including non-JSON input, returns
        /// false, and a JSON result without a code shows its error text or a generic API error.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            if (param.StartsWith("{"))
            {
                var resultJSON = Utils.FromJson<OAuthResultXbcBeta>(param);
                if (!string.IsNullOrEmpty(resultJSON.code))
                {
                    ExchangeOAuthCodeToToken(resultJSON.code); return true;
                }
                else
                {
                    Parent.ShowError((resultJSON != null && !string.IsNullOrEmpty(resultJSON.error)) ? resultJSON.error : Parent.GetLocalizedText("msgAPIError"));
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the token with the one obtained for the code, then loads and saves the user
        /// profile. It returns a JSON token object, whose storageId is itself a nested JSON string
        /// of userId and username. The result is null when the exchange fails or the profile checks
        /// leave Username or UserId empty.
        /// </summary>
        public override string ExchangeOAuthCodeToToken(string code)
        {
            AccessTokenJson = new AuthToken();
            if (!string.IsNullOrEmpty(code) && getAccessToken(code))
            {
                doPostAuthProc();
                // A Channel is created if none exists, so the username can be stored on it.
                if (Channel == null) Channel = new Channel();
                Channel.Username = Username;
                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(UserId))
                    return Utils.ToJson(new XbcConfigTokenObject() { token = AccessTokenJson.access_token, username = Username, storageId = Utils.ToJson(new StorageIdObj { userId = UserId, username = Username }) });
            }
            return null;
        }

        [Serializable]
        class StorageIdObj
        {
            public string userId, username;
        }

        #region Code for OAuth2
        /// <summary>
        /// On failure, the error is logged and shown with a help link derived from the exception.
        /// It then returns false, and AccessTokenJson keeps the empty token set by the caller.
        /// </summary>
        bool getAccessToken(string code)
        {
            bool success = false;

            try {
                AccessTokenJson = Api.GetAccessTokenFromCode(code);
                success = true;
            }
            catch (Exception ex)
            {
                var desc = "An error is preventing you from authenticating.";
                var message = string.Format("{1}{0}{2}", Environment.NewLine, desc, string.Format("Please read this blog post to get help: [{0}]({0})", Utils.GetBlogUrlForException(ex)));

                Utils.LogException(ex, desc, "", "Please read this blog post to get help: [{0}]({0})");
                Parent.ShowError(message, "Failure getting auth token.");
            }
            return success;
        }

        /// <summary>
        /// The profile is loaded before saving, so SaveUserData can write under the username that
        /// getUserProfile sets.
        /// </summary>
        private void doPostAuthProc()
        {
            getUserProfile();
            SaveUserData();
        }

        User user;
        /// <summary>
        /// Loads the current user's profile and accepts it only when the status is Active and live
        /// creation is allowed. When either check fails, an error is shown and Username and UserId
        /// are left unchanged.
        /// </summary>
        private void getUserProfile()
        {
            user = Api.CallAuthorizedMethod<User>("user/me",
                                                  new
                                                      {
                                                          fields = "can_create_live,id,limits,screenname,status,type,username"
                                                      },
                                                  "GET",
                                                  AccessTokenJson.access_token);

            string statusIssue = null;
            switch (user.Status)
            {
                case UserStatus.Disabled:
                    statusIssue = Parent.GetLocalizedText("msgAccountIsDisabled", "Your account is disabled.");
                    break;
                case UserStatus.PendingActivation:
                    statusIssue = Parent.GetLocalizedText("msgAccountIsPendingActivation", "Your account is pending activation.");
                    break;
                case UserStatus.Active:
                    break;
                case UserStatus.Unknown:
                default:
                    statusIssue = Parent.GetLocalizedText("msgAccountStatusIsUnknown", "Cannot get your account status.");
                    break;
            }
            if (!string.IsNullOrEmpty(statusIssue))
            {
                Parent.ShowError(statusIssue);
                return;
            }

            if (!UserCanCreateLive)
            {
                Parent.ShowError(Parent.GetLocalizedText("msgNotAllowedToCreateLiveStreams", "You are not allowed to create live streams."));
                return;
            }

            Username = user.username;
            UserId = user.id;
        }

        /// <summary>
        /// True only when a profile has been loaded and its can_create_live is exactly true. A null
        /// flag counts as false.
        /// </summary>
        public bool UserCanCreateLive
        {
            get
            {
                if (user == null)
                    return false;
                return user.can_create_live == true;
            }
        }

        #endregion

        /// <summary>
        /// Stream-start entry point. It reloads stored credentials and marks whether this is a
        /// bandwidth test only while base.GetRtmp runs, resetting the flag in finally so later
        /// calls never see it. A missing token after that clears the channel password and sets an
        /// auth-expired message. Any failure leaves a non-null Exception on the arguments.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            bool result = true, invalidPwd = false;

            LoadTokenCredentials();
            _BwTestFromStartStream = streamArgs.xsplitbwtest;
            try
            {
                if (!base.GetRtmp(streamArgs))
                    result = false;
            }
            finally
            {
                _BwTestFromStartStream = false;
            }

            if (!this.HasSavedAuthorization)
            {
                streamArgs.Exception = new ShowMessageException(Parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                result = false;
                invalidPwd = true;
            }

            var channel = streamArgs.Channel;
            if (!result)
            {
                if (invalidPwd)
                {
                    channel.Password = null;
                }
                if (streamArgs.Exception == null)
                {
                    streamArgs.Exception = new HandledException("");
                }
                return false;
            }
            return result;
        }

        private bool _BwTestFromStartStream = false;
        /// <summary>
        /// Video resolved by GetRtmp or ShowAds. It is reused by the game-name check and by later
        /// ad requests.
        /// </summary>
        Video activeVideo = null;

        internal void OnAfterTestBandwidth()
        {
            TryDeleteBandwidthTestVideo();
        }

        /// <summary>
        /// Deletes the stored bandwidth-test video, if any, and logs failures. The stored id is
        /// cleared in finally, so a failed delete is not retried on the next call.
        /// </summary>
        private void TryDeleteBandwidthTestVideo()
        {
            string videoId = BandwidthTestVideoId;
            if (string.IsNullOrEmpty(videoId))
                return;

            try
            {
                CallAuthorizedMethodWithRefresh<Video>("video/" + Utility.UrlEncode(videoId), null, "DELETE");
            }
            catch (Exception ex)
            {
                Utility.WriteException(ex);
            }
            finally
            {
                BandwidthTestVideoId = null;
            }
        }

        /// <summary>
        /// Without a username there is no profile to read, so the account is deauthorized instead.
        /// Otherwise the token, refresh token, expiry and user id are read from this user's profile
        /// entry.
        /// </summary>
        internal void LoadTokenCredentials()
        {
            if (string.IsNullOrEmpty(Username))
            {
                DeauthorizeAndSave();
                return;
            }

            Utility.WriteToDebugView(string.Format("Loading {0} profile for user: {1}", frmDailyMotion.ServiceName, Username));
            AccessTokenJson.access_token = Parent.GetProfileData<string>(ProfileId, "access_token");
            AccessTokenJson.refresh_token = Parent.GetProfileData<string>(ProfileId, "refresh_token");
            AccessTokenJson.expires_in = Parent.GetProfileData<int>(ProfileId, "expires_in");
            UserId = Parent.GetProfileData<string>(ProfileId, "uid");
        }
        /// <summary>
        /// Writes the four token fields under ProfileId. When there is no username or no token
        /// object, nulls are written, which clears the stored values.
        /// </summary>
        internal void SaveUserData()
        {
            object access_token = null;
            object refresh_token = null;
            object expires_in = null;
            object uid = null;
            if (!string.IsNullOrEmpty(Username) && AccessTokenJson != null)
            {
                access_token = AccessTokenJson.access_token;
                refresh_token = AccessTokenJson.refresh_token;
                expires_in = AccessTokenJson.expires_in;
                uid = this.UserId;
            }

            Utility.WriteToDebugView(string.Format("Saving {0} profile for user: {1}", frmDailyMotion.ServiceName, Username));
            Parent.SetProfileData(ProfileId, "access_token", access_token);
            Parent.SetProfileData(ProfileId, "refresh_token", refresh_token);
            Parent.SetProfileData(ProfileId, "expires_in", expires_in);
            Parent.SetProfileData(ProfileId, "uid", uid);
        }

        internal static string GenerateServiceAPIHash(string json)
        {
            return OAuthBase.GenerateServiceAPIHash(service, json);
        }

        /// <summary>
        /// Deletes the video identified by a URL on a best-effort basis. URLs without an id are
        /// ignored, and API errors are only logged.
        /// </summary>
        internal void DeleteVideoByUrl(string url)
        {
            string videoId = GetVideoIdFromUrl(url);
            if (!string.IsNullOrEmpty(videoId))
            {
                try
                {
                    CallAuthorizedMethodWithRefresh<Video>("video/" + Utility.UrlEncode(videoId), null, "DELETE");
                }
                catch (Exception ex)
                {
                    Utility.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Takes the text between "/video/" and the next "_". For example, ".../video/x7abc_title"
        /// splits into three tokens and yields "x7abc". A URL without either separator yields null.
        /// </summary>
        private string GetVideoIdFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            var tokens = url.Split(new[] { "/video/", "_" }, StringSplitOptions.None);
            if (tokens.Length < 2)
                return null;
            return tokens[1];
        }

        /// <summary>
        /// Launches a live ad break on the selected video and sets length to the seconds left until
        /// it ends. It needs a StreamMonitor with no ad already running, a host license, a token
        /// and a partner video. Each failed check writes a status to the monitor and returns false.
        /// </summary>
        public override bool ShowAds(Channel channel, ref ushort length, IStreamStat streamStat)
        {
            bool result = false, disableAd = false;
            var monitor = streamStat == null ? null : streamStat as StreamMonitor;
            if (monitor != null && !monitor.IsAdsRunning)
            {
                if (Parent != null && Parent.Host != null && !Parent.Host.HasLicense())
                {
                    Utility.WriteToDebugView("Ad failed: No XSplit license", "Dailymotion :: ");
                    monitor.SetProperty("PropAdsStatus", "Ad failed: No XSplit license");
                    return false;
                }

                // A token is loaded from the profile only when none is held, then checked again.
                if (!HasSavedAuthorization)
                {
                    LoadTokenCredentials();
                }

                if (!HasSavedAuthorization)
                {
                    Utility.WriteToDebugView("Not authenticated", "Dailymotion :: ");
                    monitor.SetProperty("PropAdsStatus", "Ad failed: Not authenticated");
                    return false;
                }

                #region get video
                // The cached live video is tried first. The API is queried only when neither
                // activeVideo nor the cache has it.
                if (activeVideo == null && Videos.ContainsKey(VideoId))
                {
                    activeVideo = Videos[VideoId];
                }
                if (activeVideo == null)
                {
                    try
                    {
                        activeVideo = GetVideo(VideoId);
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteException(ex);
                        Utility.WriteToDebugView("Ad failed (please check the log)", "Dailymotion :: ");
                        monitor.SetProperty("PropAdsStatus", "Ad failed (please check the log)");
                        return false;
                    }
                }
                if (activeVideo == null)
                    return false;
                if (!activeVideo.partner)
                {
                    Utility.WriteToDebugView("Not a partner", "Dailymotion :: ");
                    monitor.SetProperty("PropAdsStatus", "Ad failed: not a partner");
                    return false;
                }
                #endregion

                // The ad count defaults to 2 and is then taken from an input prompt. Cancelling
                // the prompt, a non-number (TryParse sets 0) or a value below 1 aborts, and values
                // above 10 are capped at 10. For example, an input of "15" becomes 10.
                int adDuration = 2;

                if (Parent != null && Parent.Host != null)
                {
                    var result2 = (string)Parent.Host.CallFunction2("inputbox", Parent.Text, Parent.GetLocalizedText("lblNumAds"), adDuration.ToString());
                    // The countdown flag is turned off while an ad is requested and turned back on
                    // when the request is abandoned.
                    monitor.SetProperty<bool>("PropAdsReadCountdownTextFromStatus", false);
                    if (result2 == null)
                    {
                        monitor.SetProperty<bool>("PropAdsReadCountdownTextFromStatus", true);
                        return false;
                    }
                    Int32.TryParse(result2, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out adDuration);
                    if (adDuration < 1)
                    {
                        monitor.SetProperty<bool>("PropAdsReadCountdownTextFromStatus", true);
                        return false;
                    }
                    if (adDuration > 10)
                        adDuration = 10;
                }

                try
                {
                    // Posting live_launch_ad_break asks the server to start the break. The reply's
                    // live_ad_break_end_time is null when the break could not start yet.
                    var videoObj = Api.CallAuthorizedMethod<Video>("video/" + Utility.UrlEncode(VideoId),
                                                                new Dictionary<string, object>
                                                                {
                                                                    {"fields", "access_error,live_ad_break_end_time"},
                                                                    {"live_launch_ad_break", adDuration}
                                                                },
                                                                "POST",
                                                                AccessTokenJson.access_token);
                    if (videoObj == null)
                    {
                        Utility.WriteToDebugView("Ad failed (please check the log)", "Dailymotion :: ");
                        monitor.SetProperty("PropAdsStatus", "Ad failed (please check the log)");
                        return false;
                    }
                    var adEndTime = videoObj.live_ad_break_end_time;
                    if (adEndTime == null)
                    {
                        Utility.WriteToDebugView("Ad failed: not ready, retry later", "Dailymotion :: ");
                        if (videoObj.access_error.ContainsKey("message"))
                        {
                            Utility.WriteToDebugView(videoObj.access_error["message"]);
                        }
                        monitor.SetProperty("PropAdsStatus", "Ad failed: not ready, retry later");
                        return false;
                    }
                    else
                    {
                        // The end time is a Unix timestamp converted to a DateTime. For example,
                        // an end 45 seconds ahead gives a length of 45.
                        DateTime current = DateTime.Now, end = Utility.UnixTimeStampToDateTime(adEndTime.Value);
                        Utility.WriteToDebugView(string.Format("now: {0}, end: {1}", current, end), "Dailymotion :: ");
                        var diff = end - current;
                        length = (ushort)diff.TotalSeconds;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Utility.WriteException(ex);
                    Utility.WriteToDebugView("Ad failed:" + ex, "Dailymotion :: ");
                    monitor.SetProperty("PropAdsStatus", "Ad failed (please check the log)");
                    disableAd = false;
                }

            }
            return disableAd;
        }

        /// <summary>
        /// Searches suggested games by title and returns id-to-title pairs from one page of up to
        /// 100 results. Searches shorter than 3 characters and failed requests return null.
        /// </summary>
        internal IDictionary<string, string> GetGames(string search)
        {
            if (search == null || search.Length < 3)
                return null;
            IEnumerable<Game> games = null;
            try
            {
                games = CallListMethod<Game>("games", new Dictionary<string, object>()
                                                          {
                                                              {"search", search}, {"fields", "title,id"},
                                                              {"flags", "suggested"}
                                                          }, "GET", 1, 100);
            }
            catch (Exception ex)
            {
                Utility.WriteException(ex);
                Utility.WriteToDebugView(string.Concat("GetGames failed:", ex), "Dailymotion :: ");
            }
            if (games != null)
            {
                // ToDictionary throws if the results contain the same game id twice.
                return games.ToDictionary(g => g.id, g => g.title);
            }
            return null;
        }
    }
}
