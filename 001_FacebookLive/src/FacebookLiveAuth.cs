/*
 * Connects a channel to the Facebook Graph API, prepares each broadcast and follows it while it is
 * live. Starting a stream runs GetRtmp(StartStreamArgs), then ShowPreBroadcastDialog and
 * getPrestreamParams, which build PreBroadcastParams from the channel's saved StreamInfo or from
 * profile data, then PostLiveVideo, which updates or creates a live video and fills
 * FbStreamDetails for GetRtmp(out, out). Instance fields hold the access token, user id, current
 * live video and several per-query caches, and all of these methods share them.
 * LoadTokenCredentials fills the token fields from stored profile data, and the public entry
 * points call it before they need a token. While streaming, UpdateMonitor polls the live video and
 * ad-break state, and ShowAds moves the ad-break state machine forward with thread-pool timers.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using QuameLix.CommonUtils;
using QuameLix.ControlLibrary;
using QuameLix.Localization;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.Quamelix.AddinFramework.Classes;
using BriviRa.StreamingSdk;

using Utility = FacebookLive.ApiBase.Utility;
using ApiException = FacebookLive.ApiBase.ApiException;
using Utils = BriviRa.Quamelix.AddinFramework.Utils;
using System.Reflection;
using System.Web;
using System.Net.NetworkInformation;

namespace FacebookLive
{
    /// <summary>
    /// Keeps its state in instance fields: the token, the posting target's live video and the
    /// search caches. Most methods read or update those fields instead of passing values along, so
    /// the order in which callers use them matters.
    /// </summary>
    class FacebookLiveAuth : StreamAuth
    {
        #region properties
        /// <summary>
        /// Backing field for ApiDomain. A null or empty value makes the getter parse the Graph host
        /// URL again.
        /// </summary>
        private string _apiDomain = null;

        /// <summary>
        /// Takes the host part of the configured Graph host URL and caches it, so the URI is parsed
        /// once per instance. If the configured value is not an absolute URI, the Uri constructor
        /// throws on every read.
        /// </summary>
        override public string ApiDomain
        {
            get
            {
                if (String.IsNullOrEmpty(_apiDomain))
                {
                    Uri uri = new Uri(FacebookLive.Api.GraphHostUrl);
                    _apiDomain = uri.Host;
                }

                return _apiDomain;
            }
        }

        /// <summary>
        /// Both profile id properties read from Parent seen as a ChannelProps. GetProfileData and
        /// SetProfileData try ProfileId2 first, and ProfileId serves as the fallback for reads.
        /// </summary>
        private string ProfileId
        {
            get
            {
                return (Parent as BriviRa.Quamelix.AddinFramework.ChannelProps).ProfileId;
            }
        }

        private string ProfileId2
        {
            get
            {
                return (Parent as BriviRa.Quamelix.AddinFramework.ChannelProps).ProfileId2;
            }
        }
        #endregion

        /// <summary>
        /// Owning props object. Dispose and the finalizer set it to null, and almost every method
        /// dereferences it without a check, so no other member should be called after Dispose.
        /// </summary>
        protected internal FacebookLiveProps Parent;
        /// <summary>
        /// Graph client taken from the shared FacebookLive.Api.Graph when the instance is built.
        /// Every network call in this class goes through this field.
        /// </summary>
        internal GraphApi Api = FacebookLive.Api.Graph;
        public FacebookLiveAuth(FacebookLiveProps parent)
        {
            this.Parent = parent;

            //initialize oauth access_token object
            this.AccessTokenJson = new AuthToken();
        }

        ~FacebookLiveAuth()
        {
            this.Parent = null;
        }

        public void Dispose()
        {
            this.Parent = null;
        }

        /// <summary>
        /// Content tag id handled specially. getPrestreamParams strips it from the tags it reads
        /// back, and ShowPreBroadcastDialog appends it again to the tags the dialog returns, so it
        /// is posted without appearing in the editable tag text.
        /// </summary>
        public const String XSPLIT_BROADCASTER_CONTENT_TAG = "6014257998345";
        /// <summary>
        /// Content tag id that getPrestreamParams adds whenever the host returns a non-empty
        /// "getgamexml" result.
        /// </summary>
        public const String VIDEO_GAMES_CONTENT_TAG = "6003940339466";

        /// <summary>
        /// Win32 WM_ACTIVATE message id. It is sent to the main form after the modal prestream
        /// dialog closes.
        /// </summary>
        private const uint WM_ACTIVATE = 0x0006;

        #region user data cache

        /// <summary>
        /// Live videos fetched per posting target, keyed by the "userId|targetId" string. A key may
        /// hold null: a lookup then finds no data and fetches again. No member clears these caches,
        /// Deauthorize included.
        /// </summary>
        private Dictionary<String, LiveVideos> cachedLiveVideos = new Dictionary<string, LiveVideos>();
        /// <summary>
        /// Filtered and sorted live video lists shown in the dialog, keyed by postAs plus mode, for
        /// example "111|222prestream". This lets the prestream and other dialog modes keep separate
        /// lists for the same target.
        /// </summary>
        private Dictionary<String, List<LiveVideo>> cachedLiveVideoList = new Dictionary<string, List<LiveVideo>>();
        /// <summary>
        /// Content tag search results keyed by the raw query text. Only successful lookups are
        /// stored.
        /// </summary>
        private Dictionary<String, FacebookSearchResults> cachedSearchTags = new Dictionary<string, FacebookSearchResults>();
        /// <summary>
        /// Place search results keyed by the raw query text. With API versions above 2.11, empty
        /// results are not stored, so they are searched again.
        /// </summary>
        private Dictionary<String, FacebookSearchResults> cachedSearchPlaces = new Dictionary<string, FacebookSearchResults>();
        /// <summary>
        /// Game search results keyed by query, each stored as a dictionary from game id to game
        /// name. fixGameIdAsNeeded uses them to turn a game name into an id.
        /// </summary>
        private Dictionary<String, IDictionary<String, String>> cachedSearchGames = new Dictionary<string, IDictionary<String, String>>();
        /// <summary>
        /// Single search results keyed by object id. Tag and place lookups fill it as a side
        /// effect, and SearchById reads it. A null value records an id that the API reported as not
        /// existing.
        /// </summary>
        private Dictionary<String, FacebookSearchResult> cachedSearchIds = new Dictionary<string, FacebookSearchResult>();
        #endregion

        #region prestream dialog

        /// <summary>
        /// Result of the last prestream dialog. It is reset to None on each call and set to OK when
        /// the dialog is skipped.
        /// </summary>
        private DialogResult _popupResult;
        /// <summary>
        /// Holds the content returned for the embedded "prestream_dialog.html" resource, loaded
        /// once by GetPopupUrl and passed to each StreamPopup.
        /// </summary>
        private String popupUrl;

        #region Authorized

        protected internal AuthToken AccessTokenJson { get; set; }

        /// <summary>
        /// Id of the authorized Facebook user. It is compared with the post-as user id to decide
        /// whether a page or event token is needed.
        /// </summary>
        public String UserId { get; private set; }

        /// <summary>
        /// A channel can stream if it has either an OAuth token or a typed-in stream key. Token
        /// expiry is not checked here.
        /// </summary>
        public override bool CheckRtmp()
        {
            return this.HasSavedAuthorization || this.HasSavedStreamKeyAuth(this.Channel);
        }

        /// <summary>
        /// True whenever an access token string is present. expires_in is stored but not compared
        /// with the clock anywhere in this class.
        /// </summary>
        internal bool HasSavedAuthorization
        {
            get
            {
                return (this.AccessTokenJson != null) && !String.IsNullOrEmpty(this.AccessTokenJson.access_token);
            }
        }

        /// <summary>
        /// Same test as CheckRtmp, but it also shows the localized "authorize required" error
        /// through Parent when both ways are missing.
        /// </summary>
        internal bool CheckAuthorizationState()
        {
            if (this.HasSavedAuthorization || this.HasSavedStreamKeyAuth(this.Channel))
            {
                return true;
            }
            else
            {
                this.Parent.ShowError(this.Parent.GetLocalizedText("msgAuthorizeRequired"));
                return false;
            }
        }

        /// <summary>
        /// Disables the host's main menu for a real stream, not a bandwidth test.
        /// OnAfterGetBestLocationAsync re-enables it in a finally block, so the two calls must come
        /// as a pair.
        /// </summary>
        public override void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
        {
            base.OnBeforeGetBestLocationAsync(streamArgs);

            if (!streamArgs.xsplitbwtest)
            {
                this.Parent.Host.CallFunction2("disable-mainmenu");
            }

            // The automatic ingest entry is removed. The default entry is kept only when the args
            // carry an RTMP URL, and it is overwritten with that URL.
            streamArgs.IngestsRemove(Parent.AutoIngestLabel);

            if (String.IsNullOrEmpty(streamArgs.RtmpUrl))
                streamArgs.IngestsRemove(Parent.DefaultIngestLabel);
            else
                streamArgs.Ingests[Parent.DefaultIngestLabel] = streamArgs.RtmpUrl;

            this.Parent.WriteLogLine(null);
            this.Parent.WriteLogLine(String.Format("Ingest Test - {0}", FacebookLiveProps.MenuName));
            this.Parent.WriteLogLine(Parent.GetLocalizedText("BwTester_Autosel"));
        }

        /// <summary>
        /// Loads the dialog resource only once. An empty result leaves popupUrl empty, so the load
        /// is tried again next time and ShowPreBroadcastDialog returns null meanwhile.
        /// </summary>
        public void GetPopupUrl(StartStreamArgs streamArgs)
        {
            if (String.IsNullOrEmpty(this.popupUrl))
            {
                this.popupUrl = CefControl.GetResourceFileContent(Assembly.GetAssembly(this.GetType()), "prestream_dialog.html", true);
            }
        }

        /// <summary>
        /// Convenience overload that drops the saveChannelChanges flag. It passes all other
        /// arguments through unchanged.
        /// </summary>
        protected internal PreBroadcastParams ShowPreBroadcastDialog(StartStreamArgs args, 
            string mode = "prestream", string postAs2 = null, string postAsLabel = null, Form parentWindow = null, PreBroadcastParams pbparams = null, String userId = null,
            PostOnEnum postOn = PostOnEnum.UNKNONWN, String targetId = null, StreamPopup.LiveVideoEventHandler idSavedAction = null, StreamPopup.LiveVideoEventHandler idDeletedAction = null)
        {
            bool saveChannelChanges;

            return this.ShowPreBroadcastDialog(args, out saveChannelChanges, mode, postAs2, postAsLabel, parentWindow, 
              pbparams, userId, postOn, targetId, idSavedAction, idDeletedAction);
        }

        /// <summary>
        /// Builds or takes prestream params, shows the HTML prestream dialog unless it is
        /// suppressed, and merges the dialog's returned query string back into the params. It
        /// returns the params on OK and null otherwise. A Cancel result also sets args.Cancel.
        /// saveChannelChanges reports whether any edited field differs from the value before the
        /// dialog.
        /// </summary>
        protected internal PreBroadcastParams ShowPreBroadcastDialog(StartStreamArgs args, out bool saveChannelChanges, 
            string mode = "prestream", string postAs2 = null, string postAsLabel = null, Form parentWindow = null, PreBroadcastParams pbparams = null, String userId = null, 
            PostOnEnum postOn = PostOnEnum.UNKNONWN, String targetId = null, StreamPopup.LiveVideoEventHandler idSavedAction = null, StreamPopup.LiveVideoEventHandler idDeletedAction = null)
        {
            saveChannelChanges = false;

            // CurrentUser may fetch the user from the API. With no user (not authorized, or the
            // fetch failed) nothing is shown and null is returned.
            if (this.CurrentUser == null) return null;
            Form iw = parentWindow;

            String allTags = null;
            List<String> tagList = new List<string>();
            String title, description, videogame, game_id, location, privacy, locations;
            List<LiveVideo> liveVideoList = null;
            StreamPopup popup = null;
            bool useStreamInfo;
            
            // The wait cursor stays on for the whole preparation, including the modal dialog, and
            // is released before the result is processed.
            using (new WaitCursorBackground())
            {
                _popupResult = DialogResult.None;
                if (pbparams == null)
                {
                    // The ref arguments are resolved here as well: postOn, postAs2, userId and
                    // targetId come back filled from the channel's post-as config when they were
                    // missing. A null result means no page or event token could be found for the
                    // target.
                    pbparams = this.getPrestreamParams(ref postOn, out allTags, out tagList, ref postAs2, ref userId, ref targetId, args.Channel, ref liveVideoList, mode, args.SuppressPrestreamDialog);
                    if (pbparams == null)
                    {
                        return null;
                    }
                }

                // The values before the dialog are kept in locals so that each field the dialog
                // returns can be compared for saveChannelChanges.
                pbparams.mode = mode;
                title = pbparams.title;
                description = pbparams.description;
                videogame = pbparams.videogame;
                game_id = pbparams.game_id;
                location = pbparams.checkin;
                privacy = pbparams.privacy;
                locations = pbparams.locations;
                useStreamInfo = pbparams.useStreamInfo;

                // Operator precedence makes this (prestream mode and useStreamInfo) or suppressed.
                // For example, in any mode other than "prestream" a saved "always use this info"
                // flag still shows the dialog, while suppression skips it in every mode.
                if (mode == "prestream" && pbparams.useStreamInfo || args.SuppressPrestreamDialog)
                {
                    _popupResult = DialogResult.OK;
                }
                else
                {
                    if (!args.SuppressPrestreamDialog)
                    {
                        this.GetPopupUrl(args);
                        if (String.IsNullOrEmpty(this.popupUrl))
                        {
                            return null;
                        }

                        // With no parent window given, the host's main form becomes the dialog's
                        // owner.
                        if (iw == null)
                        {
                            iw = this.Parent.Host.CallFunction2("getmainform") as Form;
                        }

                        // The popup is created on Parent's UI thread. A minimized owner is
                        // restored first, and topmost is copied from the owner so the dialog is
                        // not hidden behind it. Saved and deleted handlers are attached only when
                        // they are given.
                        Utility.InvokeIfRequired(this.Parent, () =>
                        {
                            if (iw.WindowState == FormWindowState.Minimized)
                            {
                                iw.WindowState = FormWindowState.Normal;
                            }

                            popup = new StreamPopup(this.popupUrl, this.Parent, pbparams, liveVideoList, postAs2, postAsLabel);

                            if (Win32.IsWindowTopMost(iw.Handle))
                            {
                                popup.TopMost = true;
                            }

                            popup.Init(args);

                            if (idSavedAction != null)
                                popup.LiveVideoSaved += idSavedAction;

                            if (idDeletedAction != null)
                                popup.LiveVideoDeleted += idDeletedAction;
                        });

                        // Waits while the popup's firstLoadEnd flag is set. Messages are pumped
                        // only when this runs on Parent's UI thread, and the wait ends early once
                        // DoEvents returns true.
                        bool invokeRequired = ((System.Windows.Forms.Control)this.Parent).InvokeRequired;

                        while (popup.firstLoadEnd)
                        {
                            if (!invokeRequired && QuameLix.ControlLibrary.Utils.DoEvents())
                            {
                                break;
                            }
                        }


                        // The owner is enabled before ShowDialog. After the modal dialog returns,
                        // WM_ACTIVATE is sent so the main form becomes active again.
                        Utility.InvokeIfRequired(this.Parent, () =>
                        {
                            if (!iw.Enabled)
                                iw.Enabled = true;
                            _popupResult = popup.ShowDialog(iw);
                            if (iw != null)
                            {
                                WinApi.SendMessage(iw.Handle, WM_ACTIVATE, (IntPtr)QuameLix.ControlLibrary.Utils.MakeDWord(1, 0), iw.Handle);
                            }
                        });

                    }
                }
            }
            // OK comes either from the dialog or from skipping it. When it was skipped, popup is
            // null and pbparams is returned as built.
            if (_popupResult == DialogResult.OK)
            {
                // A skipped dialog in prestream mode means the stream starts right away with the
                // saved info.
                if (args.SuppressPrestreamDialog || pbparams.useStreamInfo)
                {
                    if (mode == "prestream")
                    {
                        pbparams.startBroadcast = true;
                    }
                }

                if (popup != null)
                {
                    // The dialog returns its fields as a query string. A missing key becomes an
                    // empty string, so an old null title or description compared with "" still
                    // counts as a change.
                    var @params = HttpUtility.ParseQueryString(popup.returnParams);
                    string newValue = @params["title"] ?? String.Empty;
                    if (title != newValue) { saveChannelChanges = true; }
                    pbparams.title = newValue;

                    newValue = @params["description"] ?? String.Empty;
                    if (description != newValue) { saveChannelChanges = true; }
                    pbparams.description = newValue;

                    // Tags are compared in their raw returned form, before the broadcaster tag is
                    // appended below.
                    newValue = @params["tags"] ?? String.Empty;
                    if ((allTags ?? String.Empty) != newValue) { saveChannelChanges = true; }
                    pbparams.tags = newValue;
                    // Tags split on commas and spaces, and the broadcaster tag is appended once.
                    // For example, "a, b" becomes "a,b,<tag>", and "a,<tag>" stays as it is.
                    tagList.Clear();

                    if (!String.IsNullOrEmpty(newValue))
                    {
                        tagList.AddRange(newValue.Split(new Char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    }

                    if (tagList.Count == 0 || !tagList.Contains(FacebookLiveAuth.XSPLIT_BROADCASTER_CONTENT_TAG))
                    {
                        tagList.Add(FacebookLiveAuth.XSPLIT_BROADCASTER_CONTENT_TAG);
                    }
                    pbparams.tags = String.Join(",", tagList.ToArray());

                    newValue = @params["videogame"] ?? String.Empty;
                    if ((videogame ?? String.Empty) != newValue) { saveChannelChanges = true; }
                    pbparams.videogame = newValue;

                    newValue = @params["game_id"] ?? String.Empty;
                    if ((game_id ?? String.Empty) != newValue) { saveChannelChanges = true; }
                    pbparams.game_id = newValue;

                    // Only the exact string "true" switches the flag on. Any other value, or a
                    // missing key, switches it off.
                    bool newBoolValue = @params["useStreamInfo"] == "true";
                    if (useStreamInfo != newBoolValue) { saveChannelChanges = true; }
                    pbparams.useStreamInfo = newBoolValue;

                    if (pbparams.useStreamInfo && mode == "prestream")
                    {
                        pbparams.startBroadcast = true;
                    }
                    // The game id is resolved here only for an immediate start. PostLiveVideo
                    // resolves it for the other case, so the name lookup runs once per post.
                    if (pbparams.startBroadcast)
                    {
                        this.fixGameIdAsNeeded(pbparams);
                    }

                    newValue = @params["checkin"] ?? String.Empty;
                    if (location != newValue) { saveChannelChanges = true; }
                    pbparams.checkin = newValue;

                    // type is copied without being compared, so changing it alone does not set
                    // saveChannelChanges. PostLiveVideo reads it to tell scheduled videos apart.
                    pbparams.type = @params["type"];

                    newValue = @params["privacy"] ?? String.Empty;
                    if (privacy != newValue) { saveChannelChanges = true; }
                    pbparams.privacy = newValue;

                    newValue = @params["locations"] ?? String.Empty;
                    if (locations != newValue) { saveChannelChanges = true; }
                    pbparams.locations = newValue;

                    //Update new params
                    this.SaveUserData(pbparams, true);
                }
                // The merged values were persisted just above by SaveUserData(pbparams, true).
                // That call skips the token fields and rewrites the channel's StreamInfo from the
                // listed fields only, so mode, type and id are not stored.
                return pbparams;
            }
            else if (this._popupResult == System.Windows.Forms.DialogResult.Cancel)
            {
                // Only an explicit Cancel cancels the stream. A None result, such as a closed or
                // failed dialog, returns null without setting args.Cancel.
                args.Cancel = true;
            }

            return null;
        }

        /// <summary>
        /// Resolves the posting target and returns the cached dialog list for it. When any of
        /// userId, postOn or targetId is missing, all of them are parsed again from postAs2 or from
        /// the channel config. Otherwise postAs2 is rebuilt as "userId|targetId".
        /// </summary>
        private List<LiveVideo> getLiveVideoList(ref String userId, ref PostOnEnum postOn, ref String targetId, ref String postAs2, Channel channel, string mode)
        {
            #region validate target reading and permissions
            if (String.IsNullOrEmpty(userId) || postOn == PostOnEnum.UNKNONWN || String.IsNullOrEmpty(targetId))
            {
                // The explicit postAs2 wins over the channel's stored "live_video_post_as" value.
                String postAsToParse = String.IsNullOrEmpty(postAs2) ? channel.GetRtmpConfig(RTMP_CONFIG_LIVE_VIDEO_POST_AS) : postAs2;
                postAs2 = this.ReadPostAsValues(postAsToParse, out userId, out postOn, out targetId);

                // Group and event targets return null when the props hide those options. The ref
                // arguments have already been updated by then.
                if ((postOn == PostOnEnum.GROUP_WALL && FacebookLiveProps.HidePostOnGroup) || (postOn == PostOnEnum.EVENT && FacebookLiveProps.HidePostOnEvent))
                    return null;
            }
            else
            {
                postAs2 = userId + "|" + targetId;
            }
            #endregion

            // The list cache is keyed by target plus mode. For example, "111|222" in prestream
            // mode reads key "111|222prestream", and a miss gives null.
            return this.cachedLiveVideoList.ContainsKey(postAs2 + mode) ? this.cachedLiveVideoList[postAs2 + mode] : null;
        }

        /// <summary>
        /// Produces the params for the dialog. It fills them from StreamInfo or from profile data,
        /// normalizes tags, marks the target kind, and sets savedScheduledLive from the target's
        /// live videos, fetched unless suppressPrestreamDialog is true. It returns null only when a
        /// page or event target has no page token.
        /// </summary>
        private PreBroadcastParams getPrestreamParams(ref PostOnEnum postOn, out String tags, out List<String> tagList, 
          ref String postAs, ref String userId, ref String targetId, Channel channel, ref List<LiveVideo> liveVideoList, string mode="prestream", bool suppressPrestreamDialog = true)
        {
            // liveVideoList starts as the cached list, or null. Further down, a non-null list
            // decides whether videos are collected into a new list or taken as they are.
            liveVideoList = this.getLiveVideoList(ref userId, ref postOn, ref targetId, ref postAs, channel, mode);

            PreBroadcastParams pbparams = null;
            #region select pbparams
            // Saved channel StreamInfo JSON wins. Profile data is the fallback for channels that
            // never saved prestream info.
            string prestreamParams = channel.StreamInfo;
            if (String.IsNullOrEmpty(prestreamParams))
            {
                pbparams = new PreBroadcastParams()
                {
                    mode = mode,
                    title = this.GetProfileData<String>(PROFILE_DATA_TITLE) ?? "",
                    description = this.GetProfileData<String>(PROFILE_DATA_DESCRIPTION) ?? "",
                    checkin = this.GetProfileData<String>(PROFILE_DATA_PLACE),
                    locations = this.GetProfileData<String>(PROFILE_DATA_INCLUDED_COUNTRIES),
                };

                // Privacy applies only when posting to the user's own wall. For other targets it
                // stays null here, or is cleared in the JSON branch.
                if (postOn == PostOnEnum.USER_WALL)
                {
                    pbparams.privacy = this.GetProfileData<String>(PROFILE_DATA_PRIVACY) ?? "";
                }

                if (FacebookLiveProps.ShowVideoGameTag)
                {
                    pbparams.videogame = this.GetProfileData<String>(PROFILE_DATA_VIDEO_GAME);
                    pbparams.game_id = this.GetProfileData<String>(PROFILE_DATA_GAME_ID);
                }

                pbparams.tags = tags = (this.GetProfileData<String>(PROFILE_DATA_CONTENT_TAGS) ?? "");

                // The stored value is cast straight to bool, so it must be either a bool or
                // absent.
                Object obj = this.GetProfileData<Object>(PROFILE_DATA_ALWAYS_USE_THIS_INFO);
                pbparams.useStreamInfo = (obj != null && (bool)obj);
            }
            else
            {
                #region deserialize PreBroadcastParams

                // Bad JSON is logged and not rethrown. The method then goes on with empty params
                // and null tags.
                try
                {
                    pbparams = Utils.FromJson<PreBroadcastParams>(prestreamParams);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Error deserializing pparams");
                }

                if (pbparams == null)
                {
                    pbparams = new PreBroadcastParams();
                    tags = null;
                }
                else
                {
                    // Fields that the current target or settings do not allow are cleared, so
                    // stale saved values are not shown or posted.
                    if (postOn != PostOnEnum.USER_WALL)
                    {
                        pbparams.privacy = String.Empty;
                    }

                    if (!FacebookLiveProps.ShowVideoGameTag)
                    {
                        pbparams.videogame = null;
                        pbparams.game_id = null;
                    }

                    tags = pbparams.tags;
                }
                #endregion
            }
            #endregion

            #region check auto-populate tags for add-in, gaming, xsplit
            // Tag normalization: split on commas and spaces, remove the broadcaster tag, and add
            // the video games tag when the host reports game data. For example, "x,<broadcaster>"
            // with game data becomes "x,<games>".
            tagList = new List<String>();
            if (!String.IsNullOrEmpty(tags))
            {
                tagList.AddRange(tags.Split(new Char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }

            if (tagList.Count > 0 && tagList.Contains(FacebookLiveAuth.XSPLIT_BROADCASTER_CONTENT_TAG))
            {
                tagList.Remove(FacebookLiveAuth.XSPLIT_BROADCASTER_CONTENT_TAG);
            }

            if (!String.IsNullOrEmpty(this.Parent.Host.CallFunction2("getgamexml", 0) as String))
            {
                if (!tagList.Contains(FacebookLiveAuth.VIDEO_GAMES_CONTENT_TAG))
                {
                    tagList.Add(FacebookLiveAuth.VIDEO_GAMES_CONTENT_TAG);
                }
            }
            pbparams.tags = String.Join(",", tagList.ToArray());
            #endregion

            #region handling post on target
            // Exactly one target flag is set. An UNKNONWN postOn leaves all four flags false.
            switch (postOn)
            {
                case PostOnEnum.USER_WALL:
                    pbparams.isUserWall = true;
                    break;
                case PostOnEnum.GROUP_WALL:
                    pbparams.isGroupWall = true;
                    break;
                case PostOnEnum.PAGE_WALL:
                    pbparams.isPageWall = true;
                    break;
                case PostOnEnum.EVENT:
                    pbparams.isEvent = true;
                    break;
            }
            #endregion

            #region retrieve live video list
            FacebookUser _CurrentUser = this.CurrentUser;
            // Whole hours of the standard offset, with no daylight saving. For example, a +5:30
            // zone gives 5, because the cast truncates 5.5.
            pbparams.timezone = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalHours;

            String newAccessToken = null;
            // Live videos are fetched only on a cache miss or when a null was cached. A page or
            // event target needs its page token for the fetch.
            LiveVideos liveVideos = this.cachedLiveVideos.ContainsKey(postAs) ? this.cachedLiveVideos[postAs] : null;
            if (liveVideos == null)
            {
                String pageOrLiveVideoAccessToken = AccessTokenJson.access_token;

                // A target user that is not the authorized user needs special handling. Pages and
                // events switch to the page's token and return null if there is none. Another
                // user's wall is not possible, so it falls back to the user's own wall.
                if (userId != this.UserId)
                {
                    if (postOn == PostOnEnum.PAGE_WALL)
                    {
                        // post on page
                        newAccessToken = _CurrentUser.GetTokenFromPageId(userId);

                        if (String.IsNullOrEmpty(newAccessToken))
                            return null;

                        pageOrLiveVideoAccessToken = newAccessToken;
                    }
                    else if (postOn == PostOnEnum.USER_WALL)
                    {
                        // not authorized to post on this user. use default.
                        userId = targetId = UserId;
                        postAs = String.Format("{0}|{1}", userId, targetId);
                        // The fallback is written back to the channel config as "uid|uid|postOn",
                        // so later reads resolve to the own wall directly.
                        channel.SetRtmpConfig(RTMP_CONFIG_LIVE_VIDEO_POST_AS, String.Format("{0}|{1}", postAs, (int)postOn));
                    }
                    else if (postOn == PostOnEnum.EVENT)
                    {
                        // post on event
                        newAccessToken = _CurrentUser.GetTokenFromPageId(userId);

                        if (String.IsNullOrEmpty(newAccessToken))
                            return null;

                        pageOrLiveVideoAccessToken = newAccessToken;
                    }
                }
                try
                {
                    // With the dialog suppressed, null is cached instead of calling the API, so a
                    // later unsuppressed call still fetches. Only ApiException is caught, and
                    // other exceptions propagate to the caller.
                    this.cachedLiveVideos[postAs] = liveVideos = suppressPrestreamDialog == true ? null : this.Api.GetLiveVideos(pageOrLiveVideoAccessToken, targetId);
                }
                catch (ApiException e)
                {
                    if (this.Api.ShowDebugMessages)
                        Utils.WriteToDebugView(e.ToString());
                }
            }

            // No live videos gives an empty list, and savedScheduledLive is left as it was.
            if (liveVideos == null)
            {
                liveVideoList = new List<LiveVideo>();
            }
            else
            {
                // A cached list passed in is used as the source and is not appended to. Otherwise
                // the API data is filtered into a new list, which is cached at the end.
                List<LiveVideo> videos = liveVideos.data;

                if (liveVideoList != null) videos = liveVideoList;
                else liveVideoList = new List<LiveVideo>();

                // Maps each offered video id to its escaped display label. The HTML dialog reads
                // it through pbparams.savedScheduledLive.
                Dictionary<String, String> savedScheduleLive = new Dictionary<string, string>();


                // Order of the offered videos: live-but-waiting videos first, and only in
                // prestream mode, then scheduled videos, then manual-mode videos. Each group is
                // sorted by planned start and then by creation time.
                if (mode == "prestream")
                {
                    //find live videos that are waiting for the stream
                    foreach (LiveVideo liveVideo in videos.FindAll(v => v.IsLiveButWaiting && !v.is_manual_mode).OrderBy(v => v.PlannedStartDateTime).ThenBy(v => v.CreationDateTime))
                    {
                        // Each label fills a localized template with the planned start in general
                        // date/time format and " - title" when a title exists. The text is then
                        // JavaScript-string-encoded and data-escaped for the dialog.
                        savedScheduleLive.Add(liveVideo.id, Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(string.Format(Parent.GetLocalizedText("LiveTextTemplate"),
                            liveVideo.PlannedStartDateTime.ToString("G"), string.IsNullOrEmpty(liveVideo.title) ? string.Empty : " - " + liveVideo.title))));

                        if (liveVideoList != videos)
                            liveVideoList.Add(liveVideo);
                    }
                }

                //find scheduled videos
                foreach (LiveVideo liveVideo in videos.FindAll(v => v.IsScheduled && !v.is_manual_mode).OrderBy(v => v.PlannedStartDateTime).ThenBy(v => v.CreationDateTime))
                {
                    savedScheduleLive.Add(liveVideo.id, Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(string.Format(Parent.GetLocalizedText("ScheduledLiveTextTemplate"),
                            liveVideo.PlannedStartDateTime.ToString("G"), string.IsNullOrEmpty(liveVideo.title) ? string.Empty : " - " + liveVideo.title))));

                    if (liveVideoList != videos)
                        liveVideoList.Add(liveVideo);
                }

                //find scheduled manual mode videos
                foreach (LiveVideo liveVideo in videos.FindAll(v => v.is_manual_mode).OrderBy(v => v.PlannedStartDateTime).ThenBy(v => v.CreationDateTime))
                {
                    savedScheduleLive.Add(liveVideo.id, Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(string.Format(Parent.GetLocalizedText("ManualLiveTextTemplate"),
                            liveVideo.PlannedStartDateTime.ToString("G"), string.IsNullOrEmpty(liveVideo.title) ? string.Empty : " - " + liveVideo.title))));

                    if (liveVideoList != videos)
                        liveVideoList.Add(liveVideo);
                }

                pbparams.savedScheduledLive = savedScheduleLive;

                // Caches the list under target plus mode so that getLiveVideoList can return it on
                // the next dialog.
                this.cachedLiveVideoList[postAs+mode] = liveVideoList;
            }
            #endregion

            return pbparams;
        }

        /// <summary>
        /// With an explicit profileId, only that profile is read. Otherwise ProfileId2 is tried
        /// first and then ProfileId. For a value type such as int, the null test is always false,
        /// so only ProfileId2 is read.
        /// </summary>
        private T GetProfileData<T>(String name, String profileId = null)
        {
            if (!String.IsNullOrEmpty(profileId))
            {
                return this.Parent.GetProfileData<T>(profileId, name);
            }

            T value = this.Parent.GetProfileData<T>(this.ProfileId2, name);
            if (value == null)
            {
                value = this.Parent.GetProfileData<T>(this.ProfileId, name);
            }
            return value;
        }

        /// <summary>
        /// Writes go to ProfileId2 unless a profile is named, never to ProfileId by default.
        /// </summary>
        private void SetProfileData(String name, object value, String profileId = null)
        {
            if (String.IsNullOrEmpty(profileId))
            {
                profileId = this.ProfileId2;
            }
            this.Parent.SetProfileData(profileId, name, value);
        }

        /// <summary>
        /// Profile keys: the first three hold the token data, and the rest hold the prestream
        /// fallback values that getPrestreamParams reads.
        /// </summary>
        const String PROFILE_DATA_ACCESS_TOKEN = "access_token";
        const String PROFILE_DATA_EXPIRES_IN = "expires_in";
        const String PROFILE_DATA_UID = "uid";
        const String PROFILE_DATA_TITLE = "fblive_title";
        const String PROFILE_DATA_DESCRIPTION = "fblive_description";
        const String PROFILE_DATA_PLACE = "fblive_place";
        const String PROFILE_DATA_INCLUDED_COUNTRIES = "fblive_included_countries";
        const String PROFILE_DATA_PRIVACY = "fblive_privacy";
        const String PROFILE_DATA_VIDEO_GAME = "fblive_videogame";
        const String PROFILE_DATA_GAME_ID = "fblive_game_id";
        const String PROFILE_DATA_CONTENT_TAGS = "fblive_content_tags";
        const String PROFILE_DATA_ALWAYS_USE_THIS_INFO = "fblive_always_use_this_info";

        /// <summary>
        /// Clears the prestream fields in ProfileId2. The token, the uid and the always-use flag
        /// are left in place.
        /// </summary>
        private void ClearFBLiveProfileData()
        {
            this.SetProfileData(PROFILE_DATA_TITLE, null);
            this.SetProfileData(PROFILE_DATA_DESCRIPTION, null);
            this.SetProfileData(PROFILE_DATA_CONTENT_TAGS, null);
            this.SetProfileData(PROFILE_DATA_PLACE, null);
            this.SetProfileData(PROFILE_DATA_VIDEO_GAME, null);
            this.SetProfileData(PROFILE_DATA_GAME_ID, null);
            this.SetProfileData(PROFILE_DATA_PRIVACY, null);
            this.SetProfileData(PROFILE_DATA_INCLUDED_COUNTRIES, null);
        }
        #endregion
        #endregion

        /// <summary>
        /// Channel RTMP config key whose value has the form "userId|targetId[|postOn]", parsed by
        /// ReadPostAsValues.
        /// </summary>
        const String RTMP_CONFIG_LIVE_VIDEO_POST_AS = "live_video_post_as";

        /// <summary>
        /// Process-wide cache for DefaultRtmpServerUrl, filled on first read.
        /// </summary>
        static String defaultRtmpServerUrl = null;

        /// <summary>
        /// Backing field for FbStreamDetails. PostLiveVideo fills it and GetRtmp(out, out) reads
        /// it.
        /// </summary>
        private StreamDetails _fbStreamDetails;
        /// <summary>
        /// Token used for the current live video: a page token when posting as a page or event,
        /// otherwise the user token. UpdateMonitor, stream stop and the ad-break calls prefer it.
        /// </summary>
        public String LiveVideoToken;
        /// <summary>
        /// Id of the live video for the current stream. GetRtmp(StartStreamArgs) resets it and
        /// PostLiveVideo sets it.
        /// </summary>
        public String LiveVideoId;
        /// <summary>
        /// Reset to false in GetRtmp(StartStreamArgs). PostLiveVideo adds
        /// "&amp;stream_type=REGULAR" when it is true.
        /// </summary>
        private bool isContinuous;
        /// <summary>
        /// Last fetched live video. GetLiveVideo reuses it when the id matches and the call is not
        /// forced.
        /// </summary>
        internal LiveVideo liveVideo;
        internal AdBreakStatus AdStatus;
        /// <summary>
        /// Read once per process from configuration, defaulting to false, and then kept.
        /// </summary>
        private static bool? useRtmps;
        /// <summary>
        /// Token details returned by GetTokenDetails, rebuilt by LoadTokenCredentials whenever a
        /// user id is known.
        /// </summary>
        private SocialInfo siTokenDetails;

        /// <summary>
        /// The finally block re-enables the main menu even if the base call throws, which matches
        /// the disable in OnBeforeGetBestLocationAsync.
        /// </summary>
        public override void OnAfterGetBestLocationAsync(ref StartStreamArgs streamArgs)
        {
            try
            {
                base.OnAfterGetBestLocationAsync(ref streamArgs);
            }
            finally
            {
                if (!streamArgs.xsplitbwtest)
                {
                    this.Parent.Host.CallFunction2("enable-mainmenu");
                }
            }
        }

        #region login

        /// <summary>
        /// Username is cleared before saving, which makes SaveUserData write nulls for the token,
        /// expiry and uid. The in-memory state is cleared afterwards.
        /// </summary>
        internal void DeauthorizeAndSave()
        {
            this.Username = null;
            this.SaveUserData();
            this.Deauthorize();
        }
        /// <summary>
        /// Clears only the in-memory identity. A fresh empty AuthToken is kept so code that writes
        /// into AccessTokenJson still has an object.
        /// </summary>
        internal void Deauthorize()
        {
            this.AccessTokenJson = new AuthToken();
            this.Username = null;
            this.UserId = null;
            this.CurrentUser = null;
        }

        /// <summary>
        /// Runs the external OAuth flow with the scope-specific auth URL. The flow itself reports
        /// success through the out argument.
        /// </summary>
        internal bool TryAuthorizeAndSave(String scopes = null)
        {
            bool authResult;

            using (ExternalAuth extauth = new ExternalAuth())
            {
                extauth.DoAuthProc(this, this.Parent, this.Parent.Host, this.Api.GetWebServerAuthUrlForScopes(scopes), out authResult);
            }

            return authResult;
        }

        /// <summary>
        /// Stores the token and user, writes the uid into both "fb-uid" and "social-uid", then
        /// saves. Once "fb-uid" is set, LoadTokenCredentials reads tokens from ProfileId2, which is
        /// where SaveUserData writes them.
        /// </summary>
        private void doPostAuthProc(AuthToken AccessTokenJson, FacebookUser CurrentUser)
        {
            this.AccessTokenJson = AccessTokenJson;
            this.CurrentUser = CurrentUser;

            this.Username = CurrentUser.name;
            this.UserId = CurrentUser.id;

            this.Channel.SetRtmpConfig("fb-uid", this.UserId);
            this.Channel.SetRtmpConfig("social-uid", this.UserId);

            this.SaveUserData();
        }
        #endregion

        /// <summary>
        /// Created on first read, so readers never see null. The setter can replace or reset it.
        /// </summary>
        protected StreamDetails FbStreamDetails
        {
            get
            {
                if (this._fbStreamDetails == null)
                {
                    this._fbStreamDetails = new StreamDetails();
                }

                return this._fbStreamDetails;
            }
            set
            {
                this._fbStreamDetails = value;
            }
        }

        /// <summary>
        /// A configured override wins. Otherwise the built-in secure RTMP URL is used. The value is
        /// cached process-wide after the first read.
        /// </summary>
        internal static String DefaultRtmpServerUrl
        {
            get
            {
                if (String.IsNullOrEmpty(defaultRtmpServerUrl))
                {
                    defaultRtmpServerUrl = StaticClass.CheckConfig("FACEBOOKRTMPSERVERURLDEFAULT", "facebookrtmpserverurldefault", "rtmps://live-api-s.facebook.com:443/rtmp/");
                }

                return defaultRtmpServerUrl;
            }
        }

        /// <summary>
        /// A stream-key channel uses the default server and the channel's own key. Otherwise the
        /// values come from FbStreamDetails, and its time limit is passed to the monitor. It
        /// returns true only when both URL and stream name are non-empty.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = null;
            streamName = null;

            if (this.HasSavedStreamKeyAuth(this.Channel))
            {
                rtmpUrl = FacebookLiveAuth.DefaultRtmpServerUrl;
                streamName = this.Channel.StreamName;
            }
            else
            {
                try
                {
                    rtmpUrl = this.FbStreamDetails.RtmpUrl;
                    streamName = this.FbStreamDetails.StreamName;
                    this.ShareLink = this.FbStreamDetails.ShareLink;

                    if (this.Parent != null)
                    {
                        if (this.Parent.monitor != null)
                        {
                            this.Parent.monitor.FacebookLiveTimeLimit = this.FbStreamDetails.TimeLimit;
                        }
                    }
                }
                catch (ApiException e)
                {
                    // An ApiException becomes a user-facing ShowMessageException. Only a
                    // FacebookApiException's message is shown, and anything else gets a generic
                    // text.
                    String msg = null;

                    if (e is FacebookApiException)
                    {
                        msg = e.Message;
                    }

                    if (String.IsNullOrEmpty(msg))
                    {
                        msg = "Error getting video";
                    }

                    throw new ShowMessageException(msg);
                }
            }

            return !String.IsNullOrEmpty(rtmpUrl) && !String.IsNullOrEmpty(streamName);
        }

        /// <summary>
        /// Prepares a stream. It loads the credentials, requires a token or stream key, and for
        /// OAuth channels runs the prestream dialog and posts the live video. Then it calls the
        /// base implementation. Every failure path returns false with streamArgs.Exception set.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // Credentials are reloaded from the profile first, so the checks below see the stored
            // token.
            this.LoadTokenCredentials();
            
            if(!this.HasSavedAuthorization && !this.HasSavedStreamKeyAuth(this.Channel))
            {
                streamArgs.Exception = new ShowMessageException(this.Parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                return false;
            }

            bool postLiveVideoOk = true;
            bool authExpired = false;
            // Stream-key channels skip the dialog and the posting and go straight to the base
            // call.
            if (!this.HasSavedStreamKeyAuth(this.Channel))
            {
                PreBroadcastParams pbparams = null;

                bool saveChannelChanges;
                // For a bandwidth test no dialog runs, so pbparams stays null and the method
                // returns false just below.
                if (!streamArgs.xsplitbwtest)
                {
                    pbparams = this.ShowPreBroadcastDialog(streamArgs, out saveChannelChanges);
                    streamArgs.SaveChannelChanges = saveChannelChanges;
                }
                if (streamArgs.Cancel || pbparams == null)
                {
                    return false;
                }

                // Clears the previous stream's live video state so that PostLiveVideo and
                // GetLiveVideo do not reuse it.
                this.LiveVideoId = null;
                this.liveVideo = null;
                this.isContinuous = false;

                bool isPublish = !streamArgs.xsplitbwtest;
                if (isPublish)
                {
                    try
                    {
                        postLiveVideoOk = this.PostLiveVideo(streamArgs, pbparams, isPublish);
                    }
                    catch (FacebookLive.ApiBase.ApiException invalidSessionEx)
                    {
                        streamArgs.Exception = new ShowMessageException(invalidSessionEx.Message);
                        postLiveVideoOk = false;
                        authExpired = true;
                    }
                }
                else
                {
                    FbStreamDetails.RtmpUrl = this.Channel.RtmpUrl;
                    FbStreamDetails.StreamName = this.Channel.StreamName;
                    FbStreamDetails.ShareLink = null;
                }
            }

            // The base step runs only after a successful post, and its failure also fails the
            // start.
            if (postLiveVideoOk && !base.GetRtmp(streamArgs))
            {
                postLiveVideoOk = false;
            }

            streamArgs.ShareLink = FbStreamDetails.ShareLink;
            // The base call saved the live video's key as the channel's stream key, which would make the channel
            // read as a stream-key channel from then on; the channel's own stream key is kept.
            if (streamArgs.Channel.StreamName == FbStreamDetails.StreamName) streamArgs.Channel.StreamName = String.Empty;

            // Authorization is checked again after posting and the base step, and any loss is
            // reported as expired.
            if (postLiveVideoOk && (!this.HasSavedAuthorization && !this.HasSavedStreamKeyAuth(this.Channel)))
            {
                streamArgs.Exception = new ShowMessageException(this.Parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                postLiveVideoOk = false;
                authExpired = true;
            }

            if (!postLiveVideoOk)
            {
                // Only an authorization failure clears the saved channel password.
                if (authExpired)
                {
                    streamArgs.Channel.Password = null;
                }

                // Every failure leaves an exception on the args. An empty HandledException is used
                // when no message was set.
                if (streamArgs.Exception == null)
                {
                    streamArgs.Exception = new HandledException("");
                }

                return false;
            }
            return postLiveVideoOk;
        }

        /// <summary>
        /// Posts the broadcast. A pbparams.id updates that existing live video, and no id creates a
        /// new one through FbStreamDetails.Fill. It returns false when a page or event token is
        /// missing, or when a scheduled or saved video ends a prestream start.
        /// </summary>
        internal bool PostLiveVideo(StartStreamArgs streamArgs, PreBroadcastParams pbparams, bool isPublish, String postAs2 = null, String postAsLabel = null)
        {
            bool success = true;

            #region Setup prestream params
            String title = pbparams.title;
            String description = pbparams.description;
            String tags = pbparams.tags;
            String game_specs = null;
            String game_id = null;
            if (!String.IsNullOrEmpty(pbparams.videogame))
            {
                // game_specs is a JSON object with only a name. The name is JavaScript-encoded and
                // then data-escaped, so quotes and non-ASCII characters survive the query string.
                game_specs = @"{""name"":""" + Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(pbparams.videogame)) + @"""}";
                // When starting, ShowPreBroadcastDialog has already resolved the game id, so it is
                // resolved here only for saves.
                if (!pbparams.startBroadcast)
                {
                    this.fixGameIdAsNeeded(pbparams);
                }
                game_id = pbparams.game_id;
            }

            String location = pbparams.checkin;
            // An explicit postAs2 wins over the channel config, as in getLiveVideoList.
            String postAs = String.IsNullOrEmpty(postAs2) ? streamArgs.Channel.GetRtmpConfig(RTMP_CONFIG_LIVE_VIDEO_POST_AS) : postAs2;

            #region resolve target tokens
            String userId,target;
            PostOnEnum postOn;
            // postAs2 is rebuilt as "userId|targetId" without the postOn part. It becomes the key
            // of the live video caches updated below.
            postAs2 = ReadPostAsValues(postAs, out userId, out postOn, out target);

            // Starts from the user token. Page and event targets replace it with the page's token
            // below.
            this.LiveVideoToken = this.AccessTokenJson.access_token;

            // The same target rules as in getPrestreamParams. Page and event posts need a page
            // token, and a missing one aborts the post. Another user's wall falls back to the own
            // wall and is written back to the config.
            if (userId != this.UserId)
            {
                // validate user can post on page's wall.
                FacebookUser _CurrentUser = this.CurrentUser;

                if (postOn == PostOnEnum.PAGE_WALL)
                {
                    String pageAccessToken = _CurrentUser.GetTokenFromPageId(userId);

                    if (String.IsNullOrEmpty(pageAccessToken))
                        return false;

                    this.LiveVideoToken = pageAccessToken;
                }
                else if (postOn == PostOnEnum.USER_WALL)
                {
                    // not authorized to post on this user, force user default.
                    userId = target = UserId;
                    postAs2 = String.Format("{0}|{1}", userId, target);
                    streamArgs.Channel.SetRtmpConfig(RTMP_CONFIG_LIVE_VIDEO_POST_AS, String.Format("{0}|{1}", postAs2, (int)postOn));
                }
                else if (postOn == PostOnEnum.EVENT)
                {
                    String pageAccessToken = _CurrentUser.GetTokenFromPageId(userId);

                    if (String.IsNullOrEmpty(pageAccessToken))
                        return false;

                    this.LiveVideoToken = pageAccessToken;
                }
            }
            #endregion

            #region get facebook params
            String privacy = pbparams.privacy;
            String appId = null;
            String creation_time = null;

            String locations = null;
            // Country targeting is sent only for page posts.
            if (postOn == PostOnEnum.PAGE_WALL)
                locations = pbparams.locations;
            #endregion
            #endregion

            // A non-empty id means the user picked an existing scheduled or saved video in the
            // dialog.
            this.LiveVideoId = pbparams.id;

            if (!String.IsNullOrEmpty(this.LiveVideoId))
            {
                // The dialog's type value "scheduled" marks an event-style video with a planned
                // start.
                bool isEvent = pbparams.type == "scheduled";
                FacebookUpdateAction action = null;

                // The facebook API somehow does not recognize new string values for planned_start_time on POST parameters (which is actually being processed as GET)
                // we will use a more complex POST method for events to enable patching.
                if (pbparams.saveLiveVideo && isEvent && !String.IsNullOrEmpty(pbparams.customProfileImage))
                {
                    // Privacy is sent as a JSON object such as {"value":"EVERYONE"}. Title and
                    // description are URL-encoded in UTF-8, and the whole dictionary is turned
                    // into a query string at the end.
                    Dictionary<String, Object> event_params = new Dictionary<string, object>() { { "privacy", "{\"value\":\"" + privacy + "\"}" } };

                    if (!String.IsNullOrEmpty(title))
                        event_params["title"] = this.UrlEncode(title, Encoding.UTF8);

                    if (!String.IsNullOrEmpty(description))
                        event_params["description"] = this.UrlEncode(description, Encoding.UTF8);

                    if (!String.IsNullOrEmpty(location))
                        event_params["place"] = location;

                    if (!String.IsNullOrEmpty("REGULAR"))
                        event_params["stream_type"] = "REGULAR";

                    if (!String.IsNullOrEmpty(tags))
                        event_params["content_tags"] = "[" + tags + "]";

                    if (!String.IsNullOrEmpty(game_specs))
                        event_params["game_specs"] = game_specs;

                    if (!String.IsNullOrEmpty(game_id))
                        event_params["game_id"] = game_id;

                    // Targeting applies only to an unpublished selected video with countries set.
                    // A comma list such as "US,CA" becomes
                    // {"geo_locations":{"countries":["US","CA"]}} from version 2.8 on, or
                    // {"countries":["US","CA"]} for "v2.7".
                    if (pbparams.selectedLive != null)
                    {
                        if ((pbparams.selectedLive.status ?? "").EndsWith("UNPUBLISHED") && !String.IsNullOrEmpty(locations))
                        {
                            StringBuilder country_locations = new StringBuilder();
                            if (!String.IsNullOrEmpty(locations))
                            {
                                if (this.Api.FacebookVersion == "v2.7")
                                {
                                    country_locations.AppendFormat("{0}\"countries\":[\"{1}\"]", country_locations.Length > 0 ? "," : String.Empty, locations.Replace(",", "\",\""));
                                }
                                else if (this.Api.FacebookVersionNumber >= new Version(2, 8))
                                {
                                    country_locations.AppendFormat("{0}\"geo_locations\":{{\"countries\":[\"{1}\"]}}", country_locations.Length > 0 ? "," : String.Empty, locations.Replace(",", "\",\""));
                                }
                            }

                            event_params["targeting"] = "{" + country_locations.ToString() + "}";
                        }
                    }

                    // start_time and cover travel inside a nested event_params JSON string. A
                    // planned start also marks the video UNPUBLISHED and uses the title as the
                    // description when none was given.
                    Dictionary<String, String> event_params2 = new Dictionary<string, string>();
                    if (pbparams.planned_start_time.HasValue)
                    {
                        event_params2["start_time"] = pbparams.planned_start_time.Value.ToString();
                        event_params["status"] = "UNPUBLISHED";

                        if (String.IsNullOrEmpty(description))
                        {
                            event_params["description"] = this.UrlEncode(title);
                        }
                    }

                    event_params2["cover"] = pbparams.customProfileImage;
                    event_params["event_params"] = Utils.ToJson<Dictionary<String, String>>(event_params2);

                    action = this.Api.UpdateFacebookObject(this.LiveVideoToken, this.LiveVideoId, ApiBase.Utility.ToQueryString<Object>(event_params));
                }
                else
                {
                    // The simple update path. Title and description are URL-encoded, while place,
                    // tags and privacy are inserted as they are.
                    StringBuilder queryString = new StringBuilder();

                    queryString.AppendFormat("&title={0}", this.UrlEncode(title, Encoding.UTF8));
                    queryString.AppendFormat("&place={0}", location);
                    queryString.AppendFormat("&content_tags={0}", tags);
                    queryString.AppendFormat(@"&privacy={{""value"":""{0}""}}", privacy);

                    // Manual mode wins over LIVE_NOW when both are set. Without a start, neither
                    // is sent.
                    if (pbparams.startBroadcast)
                    {
                        if (pbparams.isManualMode)
                        {
                            queryString.Append("&is_manual_mode=true");
                        }
                        else if (pbparams.isLiveNow)
                        {
                            queryString.Append("&status=LIVE_NOW");
                        }
                    }

                    if (isContinuous)
                    {
                        queryString.AppendFormat("&stream_type={0}", "REGULAR");
                    }

                    // A scheduled video with a planned start is sent as unpublished with
                    // start_time. An empty description is replaced by the title before it is
                    // encoded below.
                    if (isEvent && pbparams.planned_start_time.HasValue)
                    {
                        queryString.AppendFormat("&event_params={{start_time:{0}}}", pbparams.planned_start_time.Value);
                        queryString.AppendFormat("&status={0}", "UNPUBLISHED");

                        if (String.IsNullOrEmpty(description))
                        {
                            description = title;
                        }
                    }

                    queryString.AppendFormat("&description={0}", this.UrlEncode(description, Encoding.UTF8));

                    if (!String.IsNullOrEmpty(game_specs))
                    {
                        queryString.AppendFormat("&game_specs={0}", game_specs);
                    }

                    if (!String.IsNullOrEmpty(game_id))
                    {
                        queryString.AppendFormat("&game_id={0}", game_id);
                    }

                    action = this.Api.UpdateFacebookObject(this.LiveVideoToken, this.LiveVideoId, queryString.ToString());
                }

                // Non-forced fetch of the updated object. GetRtmp cleared liveVideo beforehand, so
                // this normally fetches fresh data.
                this.liveVideo = this.GetLiveVideo(action.id, false, this.LiveVideoToken);

                // Starting: the place name is filled in, then the stream URL (secure or plain, as
                // UseRtmps selects) is split at "/rtmp/" into server and key. For example, a URL
                // ending "/rtmp/abc" gives a server ending in "/rtmp/" and the key "abc".
                if (pbparams.startBroadcast)
                {
                    this.SetPlaceOfVideo(this.liveVideo, location, this.LiveVideoToken);
                   
                    String key = "/rtmp/";
                    String[] streamPair = (FacebookLiveAuth.UseRtmps ? this.liveVideo.secure_stream_url : this.liveVideo.stream_url).Split(new String[] { key }, StringSplitOptions.None);

                    // When "/rtmp/" does not occur exactly once, the stream details are left
                    // unchanged and GetRtmp later sees whatever they held.
                    if (streamPair.Length == 2)
                    {
                        this.FbStreamDetails.RtmpUrl = streamPair[0] + key;
                        this.FbStreamDetails.StreamName = streamPair[1];
                        this.FbStreamDetails.ShareLink = "https://www.facebook.com" + this.liveVideo.permalink_url;
                        // Manual mode has no time limit, so the largest int stands in for it, as
                        // in UpdateMonitor.
                        this.FbStreamDetails.TimeLimit = this.liveVideo.is_manual_mode ? Int32.MaxValue : this.liveVideo.seconds_left;
                    }

                    Utility.WriteToDebugView(String.Format("liveVideo.id={0}, seconds_left={1}", this.liveVideo.id, this.liveVideo.seconds_left));
                }
                else
                {
                    // Saving without starting. A prestream start is cancelled and reported as
                    // failed, the caches are updated so the next dialog lists the video, and the
                    // user gets an asynchronous message.
                    if (pbparams.mode == "prestream")
                    {
                        streamArgs.Cancel = true;
                        success = false;
                    }

                    // Cache update by id: an existing entry is replaced and a new one appended, in
                    // both the raw and the per-mode lists.
                    LiveVideos videos = this.cachedLiveVideos.ContainsKey(postAs2) ? this.cachedLiveVideos[postAs2] : null;
                    
                    if (videos == null)
                    {
                        // On a cache miss, the per-mode list is the same List object as the raw
                        // data, so later changes to one show in the other.
                        this.cachedLiveVideos[postAs2] = videos = new LiveVideos() { data = new List<LiveVideo>() { liveVideo } };
                        this.cachedLiveVideoList[postAs2 + pbparams.mode] = videos.data;
                    }
                    else
                    {
                        int i = videos.data.FindIndex(v => v.id == liveVideo.id);

                        if (i >= 0)
                        {
                            videos.data[i] = liveVideo;
                        }
                        else
                        {
                            videos.data.Add(liveVideo);
                        }

                        List<LiveVideo> videoList = this.cachedLiveVideoList.ContainsKey(postAs2 + pbparams.mode) ? this.cachedLiveVideoList[postAs2 + pbparams.mode] : null;

                        if (videoList == null)
                        {
                            this.cachedLiveVideoList[postAs2 + pbparams.mode] = videoList = new List<LiveVideo>() { liveVideo };
                        }
                        else
                        {
                            i = videoList.FindIndex(v => v.id == liveVideo.id);

                            if (i >= 0)
                            {
                                videoList[i] = liveVideo;
                            }
                            else
                            {
                                videoList.Add(liveVideo);
                            }
                        }
                    }

                    IWin32Window mainWindow = (IWin32Window)this.Parent.Host.CallFunction2("getmainform");
                    // "&" is doubled so that WinForms shows it as text instead of a mnemonic
                    // marker.
                    String titleText = String.IsNullOrEmpty(postAsLabel) ? streamArgs.Channel.DisplayName.Replace("&", "&&") : String.Format("{0} - {1}", Parent.GetMenuName(), postAsLabel);

                    // The message box is posted asynchronously to Parent's UI thread, so this
                    // method returns without waiting for it.
                    Utility.BeginInvokeIfRequired(this.Parent, () =>
                    {
                         QuameLix.ControlLibrary.frmMessageBox.Show(mainWindow, this.Parent.GetLocalizedText("msgScheduledLiveUpdated"), titleText, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    });
                }
            }
            else
            {
                // Creation path. Fill creates the live video with all fields and outputs it into
                // liveVideo, whose id becomes the current LiveVideoId.
                this.FbStreamDetails.Fill(this.LiveVideoToken, target, isPublish, title, description, privacy, "REGULAR", appId, creation_time, null, locations, tags, location, FacebookLiveAuth.UseRtmps, game_specs, game_id, out liveVideo,pbparams.planned_start_time,pbparams.customProfileImage);
                this.LiveVideoId = this.liveVideo.id;
                SetPlaceOfVideo(this.liveVideo, location, this.LiveVideoToken);

                // An UNPUBLISHED result is a scheduled creation. It cancels a prestream start and
                // is appended to the caches without an id check.
                if (this.liveVideo.status == "UNPUBLISHED")
                {
                    if (pbparams.mode == "prestream")
                    {
                        streamArgs.Cancel = true;
                        success = false;
                    }

                    LiveVideos videos = this.cachedLiveVideos.ContainsKey(postAs2) ? this.cachedLiveVideos[postAs2] : null;

                    if (videos == null)
                    {
                        this.cachedLiveVideos[postAs2] = videos = new LiveVideos() { data = new List<LiveVideo>() { liveVideo } };
                        // Unlike the update path, a new per-mode cache entry here is a copy of the
                        // raw list.
                        this.cachedLiveVideoList[postAs2 + pbparams.mode] = new List<LiveVideo>(videos.data);
                    }
                    else
                    {
                        videos.data.Add(liveVideo);
                        List<LiveVideo> videoList = this.cachedLiveVideoList.ContainsKey(postAs2 + pbparams.mode) ? this.cachedLiveVideoList[postAs2 + pbparams.mode] : null;

                        if (videoList == null)
                        {
                            this.cachedLiveVideoList[postAs2 + pbparams.mode] = videoList = new List<LiveVideo>() { liveVideo };
                        }
                        else
                        {
                            videoList.Add(liveVideo);
                        }
                    }

                    IWin32Window mainWindow = (IWin32Window)this.Parent.Host.CallFunction2("getmainform");
                    String titleText = String.IsNullOrEmpty(postAsLabel) ? streamArgs.Channel.DisplayName.Replace("&", "&&") : String.Format("{0} - {1}", Parent.GetMenuName(), postAsLabel);

                    Utility.BeginInvokeIfRequired(this.Parent, () =>
                    {
                        QuameLix.ControlLibrary.frmMessageBox.Show(mainWindow, this.Parent.GetLocalizedText("msgScheduledLiveCreated"), titleText, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    });
                }
            }
            return success;
        }

        /// <summary>
        /// Writes the resolved id back into pbparams.game_id.
        /// </summary>
        private void fixGameIdAsNeeded(PreBroadcastParams pbparams)
        {
            fixGameIdAsNeeded(pbparams.videogame, ref pbparams.game_id);
        }

        /// <summary>
        /// Turns a game name into its id through the game search. An empty name clears the id. A
        /// lookup with no exact, case-sensitive name match sets null, and a failed lookup keeps the
        /// old id. For example, {"10":"Chess","11":"chess"} with "chess" gives "11".
        /// </summary>
        private void fixGameIdAsNeeded(string videogame, ref string game_id)
        {
            if(string.IsNullOrEmpty(videogame))
            {
                game_id = null;
                return;
            }
            string foundId = game_id;
            // GameTagLookup runs the callback synchronously, so foundId is final before the next
            // line. When the lookup throws internally, the callback is not called.
            this.GameTagLookup(videogame, (dic) =>
            {
                foundId = dic.FirstOrDefault(kvp => kvp.Value.Equals(videogame)).Key;
            });
            game_id = foundId;
        } 

        /// <summary>
        /// Sets the place id on the video. When the place name is not filled, it is looked up as a
        /// "checkin" search by id, using the target's token. An empty placeId does nothing.
        /// </summary>
        private void SetPlaceOfVideo(LiveVideo liveVideo, String placeId, String token = null)
        {
            if (String.IsNullOrEmpty(placeId))
            {
                return;
            }

            liveVideo.SetPlace(placeId);
            
            if (String.IsNullOrEmpty(liveVideo.video.place.name))
            {
                FacebookSearchResult result2 = this.SearchById(placeId, type: "checkin", token: token);
                if (result2 != null)
                {
                    liveVideo.video.place.name = result2.name;
                }
            }
        }

        /// <summary>
        /// Loads the identity and token from profile data, and needs a Username first. Without
        /// "fb-uid" in the channel config, uid, token and expiry come from ProfileId. With it, the
        /// uid comes from the config and the token from ProfileId2.
        /// </summary>
        internal void LoadTokenCredentials()
        {
            if(String.IsNullOrEmpty(Username))
            {
                return;
            }

            String platformName = FacebookLiveProps.ServiceName;
            Utility.WriteToDebugView(String.Format("Loading {0} profile for user: {1}", platformName, this.Username));

            var rtmpUid = Channel.GetRtmpConfig("fb-uid");
            if (String.IsNullOrEmpty(rtmpUid))
            {
                this.UserId = this.GetProfileData<String>(PROFILE_DATA_UID, this.ProfileId);
                // The existing AccessTokenJson object is written into, so it must not be null. The
                // constructor and Deauthorize make sure of that.
                this.AccessTokenJson.access_token = this.GetProfileData<String>(PROFILE_DATA_ACCESS_TOKEN, this.ProfileId);
                this.AccessTokenJson.expires_in = this.GetProfileData<int>(PROFILE_DATA_EXPIRES_IN, this.ProfileId);
            }
            else
            {
                this.UserId = rtmpUid;
                this.AccessTokenJson.access_token = this.GetProfileData<String>(PROFILE_DATA_ACCESS_TOKEN, this.ProfileId2);
                this.AccessTokenJson.expires_in = this.GetProfileData<int>(PROFILE_DATA_EXPIRES_IN, this.ProfileId2);
            }

            // Token details are rebuilt only when a user id is known. Otherwise the previous
            // siTokenDetails stays as it was.
            if (!String.IsNullOrEmpty(this.UserId))
            {
                this.siTokenDetails = new SocialInfo();
                this.siTokenDetails.token = this.AccessTokenJson.access_token;
                this.siTokenDetails.expires_in = this.AccessTokenJson.expires_in;
                this.siTokenDetails.id = this.UserId;
            }
        }

        /// <summary>
        /// Persists token data unless skipTokenData is set, and persists prestream params when
        /// given. Without a Username, the token, expiry and uid are written as null, which is how
        /// DeauthorizeAndSave erases them.
        /// </summary>
        internal void SaveUserData(PreBroadcastParams pbparams = null, bool skipTokenData = false)
        {
            if (!skipTokenData)
            {
                Object accessToken = null;
                Object expiresIn = null;
                Object uId = null;
                if (!String.IsNullOrEmpty(this.Username))
                {
                    accessToken = this.AccessTokenJson.access_token;
                    expiresIn = this.AccessTokenJson.expires_in;
                    uId = this.UserId;
                }

                String platformName = FacebookLiveProps.ServiceName;
                Utility.WriteToDebugView(String.Format("Saving {0} profile for user: {1}", platformName, this.Username));

                // These writes go to ProfileId2, the profile that LoadTokenCredentials reads once
                // "fb-uid" is set.
                this.SetProfileData(PROFILE_DATA_ACCESS_TOKEN, accessToken);
                this.SetProfileData(PROFILE_DATA_EXPIRES_IN, expiresIn);
                this.SetProfileData(PROFILE_DATA_UID, uId);
            }
            if (pbparams != null)
            {
                setPrestreamParams(pbparams);
            }
        }

        private void setPrestreamParams(PreBroadcastParams pbparams)
        {
            this.setPrestreamParams(pbparams.title, pbparams.description, pbparams.tags, pbparams.checkin, pbparams.videogame, pbparams.game_id, pbparams.privacy, pbparams.locations, pbparams.useStreamInfo);
        }

        /// <summary>
        /// Serializes only these nine fields into the channel's StreamInfo, which
        /// getPrestreamParams prefers over profile data. alwaysUseThisInfo is stored as
        /// useStreamInfo.
        /// </summary>
        private void setPrestreamParams(string title, string description, string tags, string checkin, string videogame, string game_id, string privacy, string locations, bool alwaysUseThisInfo)
        {
            this.Channel.StreamInfo = Utils.ToJson(new PreBroadcastParams()
            {
                title = title,
                description = description,
                tags = tags,
                checkin = checkin,
                videogame = videogame,
                game_id = game_id,
                privacy = privacy,
                locations = locations,
                useStreamInfo = alwaysUseThisInfo
            });
        }
        /// <summary>
        /// Polls the live video for viewers, remaining seconds and status, and updates the ad-break
        /// status text. It returns true with default outputs when not authorized, and false when
        /// there is no token or video id or the fetch fails.
        /// </summary>
        internal bool UpdateMonitor(out int viewers, out int secondsLeft, out string status, out string adBreakStatus)
        {
            viewers = 0;
            secondsLeft = Int32.MaxValue;
            status = null;
            adBreakStatus = null;

            if (!this.HasSavedAuthorization)
            {
                return true;
            }

            bool result = false;
            // The live video's own token is preferred, so a page's video is read with the page
            // token.
            String accessToken = this.LiveVideoToken ?? (this.AccessTokenJson == null ? null : this.AccessTokenJson.access_token);

            if (!String.IsNullOrEmpty(accessToken) && !String.IsNullOrEmpty(this.LiveVideoId))
            {
                // A forced fetch always asks the API, and the result replaces the cached
                // liveVideo, even when it is null.
                LiveVideo video = this.liveVideo = this.GetLiveVideo(this.LiveVideoId, true, accessToken);
                if (video != null)
                {
                    viewers = video.live_views;
                    secondsLeft = video.is_manual_mode ? Int32.MaxValue : video.seconds_left;
                    status = video.status;

                    if (Parent.SupportsAds)
                    {
                        string reason = null;
                        FacebookAdBreakConfig config = null;

                        // The ad-break state is refreshed on every poll. NOT_READY moves to READY
                        // when ads are enabled and the API gives reason "NONE". READY and PREPARED
                        // then show their hotkey-aware status text with a new countdown.
                        if (AdBreakExists(out config, out reason))
                        {
                            Utils.WriteToDebugView(string.Format("Ad Break Reason: {0}, AdStatus: {1}", reason, AdStatus));
                            if (config.is_enabled)
                            {
                                if (reason == "NONE")
                                {
                                    if (this.AdStatus == AdBreakStatus.NOT_READY)
                                    {
                                        this.AdStatus = AdBreakStatus.READY;
                                    }

                                    if (this.AdStatus == AdBreakStatus.READY)
                                    {
                                        FacebookLiveStreamMonitor monitor = Parent.monitor as FacebookLiveStreamMonitor;
                                        if (monitor != null)
                                        {
                                            if (!String.IsNullOrEmpty(this.AdBreakHotkeyString))
                                            {
                                                monitor.SetProperty<String>("PropAdsStatus", String.Format(Parent.GetLocalizedText("msgAdBreakReady"), this.AdBreakHotkeyString));
                                            }
                                            else
                                            {
                                                monitor.SetProperty<String>("PropAdsStatus", Parent.GetLocalizedText("msgAdBreakReadyNoHotkey"));
                                            }

                                            // The countdown shown equals one monitor interval in
                                            // seconds. For example, an Interval of 5000 ms shows
                                            // 5.
                                            monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", monitor.Interval / 1000);
                                            monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                        }
                                    }
                                    else if (this.AdStatus == AdBreakStatus.PREPARED)
                                    {
                                        FacebookLiveStreamMonitor monitor = Parent.monitor as FacebookLiveStreamMonitor;
                                        if (monitor != null)
                                        {
                                            monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? Parent.GetLocalizedText("msgAdBreakPreparedNoHotkey") : String.Format(Parent.GetLocalizedText("msgAdBreakPrepared"), this.AdBreakHotkeyString));
                                            monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", monitor.Interval / 1000);
                                            monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                        }
                                    }
                                }
                            }
                            else if (config.is_eligible_to_onboard && !this.AdBreakOnboardRequiredFlag)
                            {
                                // An eligible but not onboarded broadcaster sees the onboarding
                                // notice once. Nothing in this class resets the flag.
                                this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailNotOnboard"), this.Channel.DisplayName, config.onboarding_url, config.guide_url), Parent.GetLocalizedText("msgAdBreakOnboardRequiredTitle"), "info");
                                this.AdBreakOnboardRequiredFlag = true;
                            }
                            else
                            {
                                // Any other ad-break state clears the status text and drops back
                                // to NOT_READY.
                                Parent.monitor.SetProperty<String>("PropAdsStatus", String.Empty);
                                this.AdStatus = AdBreakStatus.NOT_READY;
                            }
                        }
                    }

                    result = true;
                }
            }

            Utility.WriteToDebugView(String.Format("liveVideo.id={0}, seconds_left={1}", this.LiveVideoId, secondsLeft), "fb mon");

            return result;
        }

        /// <summary>
        /// After the stream stops, a video still reported as LIVE is ended through the API, unless
        /// the monitor flagged StopStream. Errors are only logged.
        /// </summary>
        public override void OnAfterStreamStop(StartStreamArgs streamArgs)
        {
            base.OnAfterStreamStop(streamArgs);

            String accessToken = this.LiveVideoToken ?? (this.AccessTokenJson == null ? null : this.AccessTokenJson.access_token);

            if (String.IsNullOrEmpty(accessToken))
            {
                return;
            }

            if (this.liveVideo == null && String.IsNullOrEmpty(this.LiveVideoId))
            {
                return;
            }

            // When the monitor's StopStream flag is set, the method returns without fetching or
            // ending the video.
            if (this.Parent.monitor != null && this. Parent.monitor.StopStream)
            {
                return;
            }

            try
            {
                this.liveVideo = this.GetLiveVideo(this.LiveVideoId, true, accessToken);
                if (this.liveVideo != null && this.liveVideo.status == "LIVE")
                {
                    // Only a video whose status is LIVE gets "end_live_video=true". Scheduled or
                    // already ended videos are left alone.
                    this.Api.UpdateFacebookObject(accessToken, this.LiveVideoId, "&end_live_video=true");
                }
            }
            catch (Exception ex)
            {
                Utils.WriteToDebugView(ex.ToString());
            }
        }

        /// <summary>
        /// Country search for targeting. Results are not cached, and any failure returns null.
        /// </summary>
        protected internal FacebookCountries CountryLookup(string q)
        {
            try
            {
                return this.Api.GetCountriesBySearch(AccessTokenJson.access_token, q);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Searches content tags as "adinterest" with the URL-encoded query and caches the results
        /// under the raw query. Every result is also stored by id for SearchById. A failure returns
        /// null and caches nothing.
        /// </summary>
        protected internal FacebookSearchResults ContentTagLookup(string q)
        {
            FacebookSearchResults results;

            if (!cachedSearchTags.TryGetValue(q, out results))
                results = null;

            if (results == null)
            {
                try
                {
                    this.cachedSearchTags[q] = results = this.Api.GetSearchResults(this.AccessTokenJson.access_token, "adinterest", HttpUtility.UrlEncode(q));

                    List<FacebookSearchResult> resultsData = results.data;
                    if(resultsData != null && resultsData.Count > 0)
                    {
                        foreach(FacebookSearchResult result in resultsData)
                        {
                            this.cachedSearchIds[result.id] = result;
                        }
                    }
                }
                catch (Exception e)
                {
                    results = null;
                    Utils.WriteToDebugView(e.ToString());
                }
            }
            return results;
        }

        protected internal FacebookSearchResults PlaceTagLookup(string q)
        {
            FacebookSearchResults results;

            if (!cachedSearchPlaces.TryGetValue(q, out results))
                results = null;

            if (results == null)
            {
                try
                {
                    // From versions above 2.11, place search returns place objects, and their
                    // pages are turned into search results. An empty result is not cached.
                    if (this.Api.FacebookVersionNumber > new Version(2, 11))
                    {
                        // The place results are mapped to their pages, and only a non-empty list
                        // is cached.
                        List<FacebookPlaceSearchResult> placeResults = this.Api.GetPlaceSearchResults(this.AccessTokenJson.access_token, HttpUtility.UrlEncode(q)).data;
                        results = new FacebookSearchResults();
                        results.data = new List<FacebookSearchResult>();

                        if (placeResults != null && placeResults.Count > 0)
                        {
                            IEnumerable<FacebookSearchResult> pages = from p in placeResults select p.page;

                            results.data.AddRange(pages);

                            this.cachedSearchPlaces[q] = results;
                        }

                    }
                    else
                    {
                        // Older versions use the generic "place" search, and its result is cached
                        // even when empty.
                        this.cachedSearchPlaces[q] = results = this.Api.GetSearchResults(this.AccessTokenJson.access_token, "place", HttpUtility.UrlEncode(q));
                    }

                    // Every returned place is also indexed by id so that SetPlaceOfVideo can find
                    // its name without another call.
                    List<FacebookSearchResult> resultsData = results.data;
                    if (resultsData != null && resultsData.Count > 0)
                    {
                        foreach (FacebookSearchResult result in resultsData)
                        {
                            this.cachedSearchIds[result.id] = result;
                        }
                    }
                }
                catch (Exception e)
                {
                    results = null;
                    Utils.WriteToDebugView(e.ToString());
                }
            }
            return results;
        }

        internal IDictionary<String, String> GetGameSearchResultFromCache(string q)
        {
            IDictionary<String, String> results;
            string key = q;

            if (!this.cachedSearchGames.TryGetValue(key, out results))
                results = null;

            return results;
        }

        /// <summary>
        /// Finds games by name and hands the id-to-name dictionary to the callback synchronously. A
        /// cached result skips the API call. On a failure, including duplicate ids that
        /// ToDictionary rejects, the error is logged, nothing is cached and the callback is not
        /// called.
        /// </summary>
        protected internal void GameTagLookup(string q, Action<IDictionary<String, String>> onGetResults)
        {
            string key = q;
            IDictionary<String, String> results = this.GetGameSearchResultFromCache(q);

            if (results == null)
            {
                // The wrapper caches the fresh dictionary before passing it on, so the next lookup
                // of the same query is a cache hit.
                Action<IDictionary<String, String>> onResults = dic =>
                {
                    this.cachedSearchGames[key] = dic;
                    onGetResults(dic);
                };
                try
                {
                    results = this.Api.GetSearchResults(this.AccessTokenJson.access_token, "game", HttpUtility.UrlEncode(q)).data
                        .ToDictionary(k => k.id, v => v.name);

                    onResults(results);
                }
                catch(Exception e)
                {
                    Utils.WriteToDebugView(e.ToString());
                }
            }
            else
            {
                onGetResults(results);
            }
        }

        /// <summary>
        /// Returns a cached result when the id is known, even a cached null. Otherwise it queries
        /// the API by id and type, with the given token or else the user token. The API's "does not
        /// exist" message caches null, so that id is not asked for again.
        /// </summary>
        protected internal FacebookSearchResult SearchById(String id, String type = null, String token = null)
        {
            FacebookSearchResult result;
            
            if (!this.cachedSearchIds.TryGetValue(id, out result))
            if (result == null)
            {
                try
                {
                    result = this.Api.GetSearchResultsById(token ?? this.AccessTokenJson.access_token, id, type);
                    this.cachedSearchIds.Add(id, result);
                }
                catch (ApiException e)
                {
                    if (!String.IsNullOrEmpty(e.Message))
                    {
                        if (e.Message.Contains(String.Format("Object with ID '{0}' does not exist", id)))
                        {
                            this.cachedSearchIds.Add(id, result);
                        }
                    }

                    result = null;
                    Utils.WriteToDebugView(e.ToString());
                }
                catch (Exception e)
                {
                    result = null;
                    Utils.WriteToDebugView(e.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches a live video unless the cached one has the same id and forceGet is false. A
        /// fetched object is returned but not stored; callers assign it to liveVideo themselves.
        /// </summary>
        protected internal LiveVideo GetLiveVideo(String id, bool forceGet = false, String token = null)
        {
            if ((this.liveVideo == null || this.liveVideo.id != id) || forceGet)
            {
                try
                {
                    return this.Api.GetLiveVideo(token ?? this.AccessTokenJson.access_token, id);
                }
                catch (Exception e)
                {
                    // On a failure, the first WebExceptionEx in the inner chain is logged with its
                    // status and URL. The stale cached video is then returned if its id matches,
                    // and null otherwise.
                    for (Exception ex = e.InnerException; ex != null; ex = ex.InnerException)
                    {
                        WebExceptionEx wex = ex as WebExceptionEx;

                        if(wex != null)
                        {
                            WebExceptionStatus status = wex.Status;
                            Utility.WriteToDebugView(String.Format("WebException encountered (Status={0}, Url={1})", status, wex.Url));
                            break;
                        }
                    }

                    if (this.liveVideo == null || this.liveVideo.id != id)
                        return null;
                }
            }
            Utility.WriteToDebugView("Reusing cached video object.");
            return this.liveVideo;
        }

        /// <summary>
        /// The user is loaded on first read once a token exists. A failed load is logged, leaves
        /// null and is tried again on the next read.
        /// </summary>
        protected internal FacebookUser CurrentUser
        {
            get
            {
                if(this.currentUser == null && this.HasSavedAuthorization)
                {
                    try
                    {
                        this.currentUser = this.Api.GetUser(UserId, this.AccessTokenJson.access_token, true);
                    }
                    catch(Exception ex)
                    {
                        Utils.LogException(ex, String.Format("Failed to get FB user {0}", UserId));
                    }
                }

                return this.currentUser;
            }
            set
            {
                this.currentUser = value;
            }
        }

        #region hard-coded table for auto-resize values

        /// <summary>
        /// Picks a row from the props' resolution table by scanning from the last row to the first.
        /// The first row whose a[1]*a[2] is at most width*height, or row 0, and whose fps threshold
        /// is at most closestFps is chosen. It returns the bitrate minus audio: a[3] when
        /// suggested, a[5] when minimum, and otherwise maxBitrate clamped to [a[5], a[4]].
        /// </summary>
        internal static decimal GetNewMaxBitrate(int width, int height, decimal maxBitrate, decimal kbitAudioRateRounded, bool getSuggested, bool getMinimum, decimal closestFps, out int[] ares)
        {
            decimal newMaxBitrate = maxBitrate;
            int[][] resArray = FacebookLiveProps.ResList.Select(a => a.ToArray()).ToArray();
            // When no row passes the fps gate, ares stays a zero array as long as a row and
            // maxBitrate is returned unchanged.
            ares = new int[FacebookLiveProps.ResList[0].Count];

            int res = width * height;

            for (int i = resArray.Length - 1; i >= 0; i--)
            {
                int[] a = resArray[i];

                int arr2 = resArray[i][2] * resArray[i][1];

                if (res >= arr2 || i == 0)
                {
                    if (closestFps >= FacebookLiveProps.ResListByFps[a[0]])
                    {
                        if (getSuggested)
                        {
                            newMaxBitrate = a[3] - kbitAudioRateRounded;
                        }
                        else
                        if (getMinimum)
                        {
                            newMaxBitrate = a[5] - kbitAudioRateRounded;
                        }
                        else
                        if (maxBitrate > (a[4] - kbitAudioRateRounded))
                        {
                            // For example, a[4] = 6000 with 128 audio and a request of 8000 gives
                            // 5872. A request of 3000 with a[5] = 2500 stays 3000.
                            newMaxBitrate = a[4] - kbitAudioRateRounded;
                        }
                        else
                        if (maxBitrate < a[5] - kbitAudioRateRounded)
                        {
                            newMaxBitrate = a[5] - kbitAudioRateRounded;
                        }

                        ares = a;

                        break;
                    }
                }
            }
            return newMaxBitrate;
        }
        #endregion
        #region Various Methods

        /// <summary>
        /// Deletes a live video with the user token. Any exception is swallowed and reported as
        /// false.
        /// </summary>
        internal bool DeleteLiveVideo(String id)
        {
            bool isSuccess = false;
            try
            {
                isSuccess = this.Api.DeleteFacebookObject(this.AccessTokenJson.access_token, id, "live video");
            }
            catch
            {
                //do nothing
            }
            return isSuccess;
        }

        /// <summary>
        /// Parses "userId|targetId[|postOn]" and returns "userId|targetId". A third segment of "1"
        /// or "5" means an event. Otherwise Enum.TryParse takes a name or number, and a failed
        /// parse leaves postOn at the enum's default. A missing or failed third segment with both
        /// ids present asks ReadPostOnFromTargetValue.
        /// </summary>
        internal String ReadPostAsValues(String postAs, out String userId, out PostOnEnum postOn, out String target)
        {
            String[] segments = postAs.Split('|');

            // Missing segments become empty strings. For example, "" gives userId "", target ""
            // and the return value "|".
            userId = (segments.Length > 0 ? segments[0] : "");
            target = (segments.Length > 1 ? segments[1] : "");

            String value = userId + "|" + target;
            postOn = PostOnEnum.USER_WALL;
            bool needStdCheck = !String.IsNullOrEmpty(userId) && !String.IsNullOrEmpty(target);

            if (segments.Length > 2)
            {
                // event was -oldly- worth 1 in postOn
                if (segments[2] == "1" || segments[2] == "5")
                {
                    postOn = PostOnEnum.EVENT;
                    needStdCheck = false;
                }
                else
                if (Enum.TryParse<PostOnEnum>(segments[2], out postOn))
                {
                    needStdCheck = false;
                }
            }

            if (needStdCheck)
            {
                postOn = this.ReadPostOnFromTargetValue(userId, target);
            }

            return value;
        }

        /// <summary>
        /// Works out the target kind from the loaded user. Own wall when both ids are the user.
        /// Otherwise a user event, then a group, then a page's event when the identity is the user.
        /// A page or a page event when it is not. It returns UNKNONWN when nothing matches or no
        /// user is loaded.
        /// </summary>
        internal PostOnEnum ReadPostOnFromTargetValue(String identity, String target)
        {
            PostOnEnum postOn = PostOnEnum.UNKNONWN;
            FacebookUser me = CurrentUser;

            if (me != null)
            {
                if (identity == UserId)
                {
                    if (target == UserId)
                    {
                        postOn = PostOnEnum.USER_WALL;
                    }
                    else
                    {
                        if (me.events != null)
                        {
                            FacebookEvent userHostedEvent = me.events.data.Find(e => e.id == target);

                            if (userHostedEvent != null)
                            {
                                // An event that is page-owned and has no parent group does not
                                // match here and goes on to the group and page checks.
                                if (!userHostedEvent.is_page_owned && userHostedEvent.parent_group == null)
                                {
                                    postOn = PostOnEnum.EVENT;
                                }
                                else
                                if (userHostedEvent.parent_group != null)
                                {
                                    postOn = PostOnEnum.EVENT;
                                }
                            }
                        }

                        if (postOn == PostOnEnum.UNKNONWN)
                        {
                            if (me.groups != null && me.groups.data.Find(g => g.id == target) != null)
                            {
                                postOn = PostOnEnum.GROUP_WALL;
                            }

                            // Events of the user's pages are searched only when the page list is
                            // loaded and groups did not match.
                            if (postOn == PostOnEnum.UNKNONWN && me.accounts != null && me.accounts.data != null && me.accounts.data.Find(a => a.events != null && a.events.data.Find(e => e.id == target) != null) != null)
                            {
                                postOn = PostOnEnum.EVENT;
                            }
                        }
                    }
                }
                else
                {
                    if (me.accounts != null && me.accounts.data != null && me.accounts.data.Count > 0)
                    {
                        // For another identity the target is matched against the user's pages, not
                        // the identity itself.
                        if (me.accounts.data.Find(account => account.id == target) != null)
                        {
                            postOn = PostOnEnum.PAGE_WALL;
                        }

                        if (postOn == PostOnEnum.UNKNONWN && me.accounts.data.Find(a => a.events != null && a.events.data.Find(e => e.id == target) != null) != null)
                        {
                            postOn = PostOnEnum.EVENT;
                        }
                    }
                }
            }

            return postOn;
        }

        #endregion

        #region Ad Breaks System
        /// <summary>
        /// Ad-break states advanced by ShowAds: NOT_READY, READY, PREPARING, PREPARED, WAITING,
        /// PLAYING, then NOT_READY again. A ShowAds call during PREPARING goes back to READY, and
        /// one during WAITING goes back to PREPARED.
        /// </summary>
        internal enum AdBreakStatus
        {
            NOT_READY,
            READY,
            PREPARING,
            PREPARED,
            WAITING,
            PLAYING
        }

        /// <summary>
        /// Uses the current live video's token and id. Any failure gives null.
        /// </summary>
        internal FacebookAdBreak GetAdBreak()
        {
            try
            {
                return this.GetAdBreak(this.LiveVideoToken, this.LiveVideoId);
            }
            catch(Exception)
            {
                return null;
            }
        }

        internal FacebookAdBreak GetAdBreak(String pageToken, String id)
        {
            try
            {
                return this.Api.GetAdBreak(pageToken, id);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal bool PostAdBreakIntent()
        {
            try
            {
                return this.PostAdBreakIntent(this.LiveVideoToken, this.LiveVideoId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Success requires the response id to equal the current LiveVideoId, not the id passed in.
        /// </summary>
        internal bool PostAdBreakIntent(String accessToken, String id)
        {
            String payload = "&ad_break_intent=true";

            FacebookUpdateAction action = this.Api.UpdateFacebookObject(accessToken, id, payload);

            return (action != null && action.id == this.LiveVideoId);
        }

        /// <summary>
        /// Sends the stream time as the ad offset together with the pause flag, which is formatted
        /// as "True" or "False".
        /// </summary>
        internal bool PostAdBreak(String accessToken, String id, bool isStreamPaused)
        {
            String payload = String.Format("&ad_break_time_offset={0}&ad_break_encoder_drops_live_stream={1}", this.StreamDuration, isStreamPaused);

            FacebookUpdateAction action = this.Api.UpdateFacebookObject(accessToken, id, payload);

            return (action != null && action.id == this.LiveVideoId);
        }

        internal void ShowGrowl(String message, String title, String icon)
        {
            this.Parent.Host.CallFunction2("showgrowlnotice", new Object[] { message, title, icon });
        }

        /// <summary>
        /// Shows a localized notice for the known failure reasons. Any other reason, including
        /// "NOT_ELIGIBLE" set by ShowAds, shows nothing.
        /// </summary>
        internal void ShowAdBreakGrowl(String title, String reason, FacebookAdBreakConfig config)
        {
            switch (reason)
            {
                case "BROADCASTER_VIOLATIONS":
                    this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailBroadcasterViolations"), this.Channel.DisplayName, config.guide_url), title, "stop");
                    break;
                case "HAS_NOT_REACHED_MIN_VIEWERS_FOR_AD_BREAK":
                    this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailMinimumViewers"), this.Channel.DisplayName, config.viewer_count_threshold), title, "stop");
                    break;
                case "NOT_ENOUGH_TIME_BETWEEN_LAST_AD_BREAK":
                    this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailTimeBetweenLastBreak"), this.Channel.DisplayName, config.time_between_ad_breaks_secs), title, "stop");
                    break;
                case "NOT_ENOUGH_TIME_PAST_SINCE_BROADCAST_START":
                    this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailTimeSinceStart"), this.Channel.DisplayName, config.first_break_eligible_secs), title, "stop");
                    break;
                case "NOT_ONBOARDED":
                    this.ShowGrowl(String.Format(Parent.GetLocalizedText("msgAdBreakFailNotOnboard"), this.Channel.DisplayName, config.onboarding_url, config.guide_url), title, "stop");
                    break;
            }
        }

        /// <summary>
        /// Reads the host's stream time for this channel. A numeric value is divided by 10000, so
        /// "600000" becomes "60". Any other value, including null or empty, is returned as it is.
        /// </summary>
        internal String StreamDuration
        {
            get
            {
                string stream_time = this.Parent.Host.GetProperty("broadcaster:streamtime:" + this.Channel.Name);
                UInt32 stream_seconds;
                if (!string.IsNullOrEmpty(stream_time) && uint.TryParse(stream_time, out stream_seconds))
                {
                    stream_time = (stream_seconds / 10000).ToString();
                }

                return stream_time;
            }
        }

        /// <summary>
        /// Moves the ad-break state machine one step per call and sets length to the countdown
        /// shown. streamStat is used as a StreamMonitor. The return value is always false.
        /// </summary>
        public override bool ShowAds(Channel channel, ref ushort length, IStreamStat streamStat)
        {
            bool autoStopPanel = false;

            StreamMonitor monitor = streamStat as StreamMonitor;

            // Nothing happens while the monitor says ads are running.
            if (!monitor.IsAdsRunning)
            {
                FacebookAdBreakConfig config = null;
                string reason = null;
                
                if (this.AdBreakExists(out config, out reason))
                {
                    // The state machine runs only when ads are enabled and the API gives reason
                    // "NONE". Otherwise a failure notice is shown.
                    if (config.is_enabled && reason == "NONE")
                    {
                        if (this.AdStatus == AdBreakStatus.NOT_READY)
                        {
                            this.AdStatus = AdBreakStatus.READY;
                        }

                        switch (this.AdStatus)
                        {
                            // READY announces the intent and starts a 1-second timer that begins
                            // at once. For example, a preparing_duration of 10000 gives 10
                            // seconds: each tick adds 10%, and the tenth tick reaches 100% and
                            // moves to PREPARED.
                            case AdBreakStatus.READY:
                                this.AdStatus = AdBreakStatus.PREPARING;

                                this.PostAdBreakIntent();

                                float prepTimeElapsedSec = 0;
                                int percentProgress = 0;

                                float prepTimeDurationSec = config.preparing_duration / 1000;

                                monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", length = (UInt16)prepTimeDurationSec);
                                monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);

                                monitor.IsAdsRunning = false;

                                // The abort flag is cleared before the timer starts, so an earlier
                                // abort does not stop this run.
                                this.abortAdProcess = false;

                                this.prepTimer = new System.Threading.Timer(delegate (Object a)
                                {
                                    prepTimeElapsedSec++;

                                    if (!this.abortAdProcess)
                                    {
                                        percentProgress = (int)((prepTimeElapsedSec / prepTimeDurationSec) * 100.0f);
                                        monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? String.Format(Parent.GetLocalizedText("msgAdBreakPreparingNoHotkey"), percentProgress) :
                                            String.Format(Parent.GetLocalizedText("msgAdBreakPreparing"), percentProgress, this.AdBreakHotkeyString));

                                        if (percentProgress >= 100)
                                        {
                                            this.AdStatus = AdBreakStatus.PREPARED;
                                            monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", monitor.Interval / 1000);
                                            monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);

                                            monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? Parent.GetLocalizedText("msgAdBreakPreparedNoHotkey") : String.Format(Parent.GetLocalizedText("msgAdBreakPrepared"), this.AdBreakHotkeyString));
                                        }
                                    }

                                    // The timer disposes itself on an abort or on completion and
                                    // clears the flag for the next phase.
                                    if (this.abortAdProcess || percentProgress >= 100)
                                    {
                                        monitor.IsAdsRunning = false;

                                        if (this.prepTimer != null)
                                        {
                                            this.prepTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                            this.prepTimer.Dispose();
                                        }

                                        this.prepTimer = null;
                                        this.abortAdProcess = false;
                                    }
                                }, null, 0, 1000);

                                break;
                            // Calling again while preparing sets the abort flag. The prep timer
                            // sees it on its next tick and stops, and the status returns to READY.
                            case AdBreakStatus.PREPARING:
                                this.abortAdProcess = true;
                                this.AdStatus = AdBreakStatus.READY;

                                monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", length = (UInt16)(monitor.Interval / 1000));
                                monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                monitor.SetProperty<String>("PropAdsStatus", String.Format(Parent.GetLocalizedText("msgAdBreakReady"), this.AdBreakHotkeyString));

                                monitor.IsAdsRunning = false;
                                break;
                            // PREPARED starts the waiting countdown from AdBreakCountdown (5000 ms
                            // by default, so 5 seconds) and a 1-second timer whose first tick
                            // comes after 1 second.
                            case AdBreakStatus.PREPARED:
                                this.AdStatus = AdBreakStatus.WAITING;

                                int waitTimeRemainingSec = this.AdBreakCountdown / 1000;
                                int adPlayTimeRemainingSec = config.default_ad_break_duration / 1000;

                                monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", length = (UInt16)waitTimeRemainingSec);
                                monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? String.Format(Parent.GetLocalizedText("msgAdBreakWaitingNoHotkey"), waitTimeRemainingSec) :
                                    String.Format(Parent.GetLocalizedText("msgAdBreakWaiting"), waitTimeRemainingSec, this.AdBreakHotkeyString));

                                monitor.IsAdsRunning = false;

                                // Captured by the timer callbacks. It records whether the host
                                // reported the stream as paused, so that the same toggle can undo
                                // it after the ad.
                                bool isStreamPaused = false;
                                this.abortAdProcess = false;

                                // Each tick lowers the wait. At zero it switches to PLAYING, posts
                                // the ad break, optionally pauses the stream and returns with the
                                // timer kept. Later ticks count down the ad time, and at zero they
                                // unpause, reset to NOT_READY and dispose the timer.
                                this.waitTimer = new System.Threading.Timer(fiveSecondTimer =>
                                {
                                    if (!this.abortAdProcess && waitTimeRemainingSec > 0)
                                    {
                                        --waitTimeRemainingSec;
                                        monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? String.Format(Parent.GetLocalizedText("msgAdBreakWaitingNoHotkey"), waitTimeRemainingSec) :
                                            String.Format(Parent.GetLocalizedText("msgAdBreakWaiting"), waitTimeRemainingSec, this.AdBreakHotkeyString));
                                    }

                                    // The WAITING check stops the ad from starting after an abort
                                    // has already moved the state back to PREPARED.
                                    if (!this.abortAdProcess && waitTimeRemainingSec <= 0 && this.AdStatus == AdBreakStatus.WAITING)
                                    {
                                        this.AdStatus = AdBreakStatus.PLAYING;
                                        this.PostAdBreak(this.LiveVideoToken, this.LiveVideoId, this.AdBreakPauseStream);

                                        if (this.AdBreakPauseStream)
                                        {
                                            Action pauseStreamAction = () =>
                                            {
                                                isStreamPaused = (bool)this.Parent.Host.CallFunction2("togglepausestream", channel.Name);
                                            };

                                            // With no delay the pause happens at once. A positive
                                            // delay uses a one-shot timer that disposes itself
                                            // after pausing.
                                            if (this.AdBreakPauseStreamDelayMs == 0)
                                            {
                                                pauseStreamAction();
                                            }

                                            if (this.AdBreakPauseStreamDelayMs > 0)
                                            {
                                                System.Threading.Timer delayTimer = null;
                                                delayTimer = new System.Threading.Timer(state =>
                                                {
                                                    pauseStreamAction();
                                                    delayTimer.Dispose();
                                                    delayTimer = null;
                                                }, null, this.AdBreakPauseStreamDelayMs, Timeout.Infinite);
                                            }
                                        }

                                        monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", adPlayTimeRemainingSec);
                                        monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                        monitor.SetProperty<String>("PropAdsStatus", String.Format(Parent.GetLocalizedText("msgAdBreakPlaying"), adPlayTimeRemainingSec));

                                        monitor.IsAdsRunning = true;
                                        return;
                                    }
                                    else if (adPlayTimeRemainingSec > 0 && this.AdStatus == AdBreakStatus.PLAYING)
                                    {
                                        monitor.SetProperty<String>("PropAdsStatus", String.Format(Parent.GetLocalizedText("msgAdBreakPlaying"), --adPlayTimeRemainingSec));

                                        if (adPlayTimeRemainingSec <= 0)
                                        {
                                            // The stream is toggled back only when the earlier
                                            // toggle reported a pause.
                                            if (isStreamPaused)
                                                this.Parent.Host.CallFunction2("togglepausestream", channel.Name);

                                            this.AdStatus = AdBreakStatus.NOT_READY;
                                            monitor.SetProperty<String>("PropAdsStatus", String.Empty);
                                        }
                                    }

                                    //Stop ads panel if ad window elapsed or if stop flag enabled
                                    if (this.abortAdProcess || adPlayTimeRemainingSec <= 0)
                                    {
                                        monitor.IsAdsRunning = false;

                                        if (this.waitTimer != null)
                                        {
                                            this.waitTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                            this.waitTimer.Dispose();
                                        }

                                        this.waitTimer = null;
                                        this.abortAdProcess = false;
                                    }
                                }, null, 1000, 1000);
                                break;
                            // Calling again while waiting aborts the countdown and goes back to
                            // PREPARED with the prepared status text.
                            case AdBreakStatus.WAITING:
                                this.abortAdProcess = true;
                                this.AdStatus = AdBreakStatus.PREPARED;

                                monitor.Properties.SetIntegerProperty("PropAdsStatusCountdown", length = (UInt16)(monitor.Interval / 1000));
                                monitor.Properties.SetDateTimeProperty("PropAdsStatusStartTime", DateTime.UtcNow);
                                monitor.SetProperty<String>("PropAdsStatus", String.IsNullOrEmpty(this.AdBreakHotkeyString) ? Parent.GetLocalizedText("msgAdBreakPreparedNoHotkey") : String.Format(Parent.GetLocalizedText("msgAdBreakPrepared"), this.AdBreakHotkeyString));

                                monitor.IsAdsRunning = false;
                                break;
                        }
                    }
                    else
                    {
                        // The API reason is replaced when eligibility or enablement explains the
                        // failure: not eligible gives "NOT_ELIGIBLE", and eligible but disabled
                        // gives "NOT_ONBOARDED".
                        if (!config.is_eligible_to_onboard)
                        {
                            reason = "NOT_ELIGIBLE";
                        }
                        else if (!config.is_enabled)
                        {
                            reason = "NOT_ONBOARDED";
                        }
                        this.ShowAdBreakGrowl(Parent.GetLocalizedText("msgAdBreakFailTitle"), reason, config);
                    }
                }
            }

            return autoStopPanel;
        }

        /// <summary>
        /// Display text of the channel's host hotkey, or null when none is set. The status texts
        /// choose their no-hotkey variants on null.
        /// </summary>
        internal String AdBreakHotkeyString
        {
            get
            {
                HotKey hotkey = this.Parent.Host.CallFunction2("getchannelhotkey", this.Parent.Channel.Name) as HotKey;

                if (hotkey != null)
                {
                    return hotkey.ToDisplayString();
                }

                return null;
            }
        }

        /// <summary>
        /// Wait before an ad break, in milliseconds, from configuration with a default of 5000.
        /// </summary>
        internal int AdBreakCountdown
        {
            get
            {
                return StaticClass.CheckConfig<int>("FBLIVEADBREAKCOUNTDOWN", "fbliveadbreakcountdown", 5000);
            }
        }

        /// <summary>
        /// Whether the stream is paused during an ad break. The default is true.
        /// </summary>
        internal bool AdBreakPauseStream
        {
            get
            {
                return StaticClass.CheckConfig<bool>("FBLIVEADBREAKPAUSESTREAM", "fbliveadbreakpausestream", true);
            }
        }

        /// <summary>
        /// Delay in milliseconds before pausing. 0, the default, pauses at once.
        /// </summary>
        internal int AdBreakPauseStreamDelayMs
        {
            get
            {
                return StaticClass.CheckConfig<int>("FBLIVEADBREAKPAUSESTREAMDELAY", "fbliveadbreakpausestreamdelay", 0);
            }
        }

        /// <summary>
        /// True when the API returned an ad-break object. config and reason are taken from it as
        /// they are, and a failure or null result gives false with both outputs null.
        /// </summary>
        internal bool AdBreakExists(out FacebookAdBreakConfig config, out String reason)
        {
            config = null;
            reason = null;

            try
            {
                FacebookAdBreak adBreak = this.GetAdBreak();
                if (adBreak != null)
                {
                    config = adBreak.ad_break_config;
                    reason = adBreak.ad_break_failure_reason;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Chooses the secure stream URL in PostLiveVideo. It is read once per process and defaults
        /// to false.
        /// </summary>
        public static bool UseRtmps
        {
            get
            {
                if (!FacebookLiveAuth.useRtmps.HasValue)
                {
                    FacebookLiveAuth.useRtmps = StaticClass.CheckConfig<bool>("FBUSERTMPS", "fbusertmps", false);
                }
                return FacebookLiveAuth.useRtmps.Value;
            }
        }

        private bool AdBreakOnboardRequiredFlag = false;
        private bool endPromptTriggered = false;

        /// <summary>
        /// Timers of the prepare and wait phases. Their callbacks run on thread-pool threads,
        /// dispose the timer themselves and set these fields to null.
        /// </summary>
        private System.Threading.Timer prepTimer = null;
        private System.Threading.Timer waitTimer = null;
        /// <summary>
        /// Set by ShowAds to stop a running phase and read by the timer callbacks, which clear it
        /// once they stop.
        /// </summary>
        private bool abortAdProcess = false;

        private FacebookUser currentUser;

        #region Completed Code 
        #region Groups

        /// <summary>
        /// These paging helpers hand the next URL to the loaded user. With no loaded user they
        /// throw NullReferenceException.
        /// </summary>
        internal FacebookGroups FetchNextGroups(String nextUrl)
        {
            return this.CurrentUser.FetchNextGroups(nextUrl);
        }

        #endregion
        #region Pages

        internal FacebookAccounts FetchNextAccounts(String nextUrl = null)
        {
            return this.CurrentUser.FetchNextAccounts(nextUrl);
        }
        #endregion
        #region Events

        internal FacebookEvents FetchNextUserEvents(String nextUrl)
        {
            return this.CurrentUser.FetchNextUserEvents(nextUrl);
        }

        internal FacebookEvents FetchNextPageEvents(String accountId, String nextUrl)
        {
            return this.CurrentUser.FetchNextPageEvents(accountId, nextUrl);
        }
        #endregion
        #endregion

        #region AddInFramework methods

        /// <summary>
        /// Reloads the credentials first, so the returned details reflect the stored token when a
        /// user id is known.
        /// </summary>
        public override SocialInfo GetTokenDetails()
        {
            this.LoadTokenCredentials();
            return siTokenDetails;
        }

        /// <summary>
        /// Any non-empty stream name counts as stream-key auth. This is why GetRtmp clears a live
        /// video key copied into the channel.
        /// </summary>
        public bool HasSavedStreamKeyAuth(Channel channel)
        {
            return (channel != null) && !String.IsNullOrEmpty(channel.StreamName);
        }

        /// <summary>
        /// Exchanges an OAuth code for a token, loads and saves the user, and returns JSON holding
        /// the token, the username and a storageId. The storageId is itself JSON with the user id
        /// and username, and GetTokenDetails3 accepts it back. Any failure returns null.
        /// </summary>
        public override string ExchangeOAuthCodeToToken(string code)
        {
            AuthToken authToken = null;
            if (!String.IsNullOrEmpty(code))
            {
                authToken = this.Api.ExchangeCodeToToken(code);
            }
            if (authToken != null)
            {
                // A temporary channel is created because doPostAuthProc writes the uid into the
                // channel config.
                if (this.Channel == null)
                {
                    this.Channel = new Channel();
                }
                if (this.GetAccessToken(authToken.access_token))
                {
                    XbcConfigTokenObject xbcConfigTokenObject = new XbcConfigTokenObject();
                    xbcConfigTokenObject.token = authToken.access_token;
                    xbcConfigTokenObject.username = this.Username;

                    StorageIdObj storageIdObj = new StorageIdObj();
                    storageIdObj.userId = this.UserId;
                    storageIdObj.username = this.Username;

                    xbcConfigTokenObject.storageId = Utils.ToJson(storageIdObj);
                    return Utils.ToJson<XbcConfigTokenObject>(xbcConfigTokenObject);
                }
            }
            return null;
        }

        /// <summary>
        /// Restores a login from a storageId made by ExchangeOAuthCodeToToken. Setting "fb-uid"
        /// makes LoadTokenCredentials read ProfileId2. The token is accepted only when the API
        /// reports the same user id. Otherwise the result is null.
        /// </summary>
        public override string GetTokenDetails3(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                StorageIdObj storageIdObj = null;
                try
                {
                    // Malformed input is swallowed and ends in null below.
                    storageIdObj = Utils.FromJson<StorageIdObj>(id);
                }
                catch { }

                if (storageIdObj != null && !String.IsNullOrEmpty(storageIdObj.username) && !String.IsNullOrEmpty(storageIdObj.userId))
                {
                    if (this.Channel == null)
                    {
                        this.Channel = new Channel();
                    }
                    this.Channel.SetRtmpConfig("fb-uid", storageIdObj.userId);
                    this.UserId = storageIdObj.userId;
                    this.Username = storageIdObj.username;
                    this.LoadTokenCredentials();
                    if (this.AccessTokenJson != null && !String.IsNullOrEmpty(this.AccessTokenJson.access_token))
                    {
                        FacebookUser facebookUser = null;

                        try
                        {
                            facebookUser = this.Api.GetUserFromAccessToken(this.AccessTokenJson.access_token);
                        }
                        catch { }

                        // The stored token must belong to the stored user. A token for another
                        // account, or a failed lookup, gives null.
                        if (facebookUser != null && storageIdObj.userId.Equals(facebookUser.id))
                        {
                            XbcConfigTokenObject configTokenObject = new XbcConfigTokenObject();
                            configTokenObject.token = this.AccessTokenJson.access_token;
                            configTokenObject.username = this.Username;
                            configTokenObject.storageId = id;
                            return Utils.ToJson<XbcConfigTokenObject>(configTokenObject);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Params extended with the resolved post-as target, so the JSON output carries both.
        /// </summary>
        [Serializable]
        class GetPrestreamParamsOutput : PreBroadcastParams
        {
            public PostOnEnum postOn;
            public String postAs;
            public String userId;
            public String targetId;
        }

        /// <summary>
        /// Reports the stream info getPrestreamParams gives, with the resolved post-as target, as
        /// JSON.
        /// </summary>
        public override string GetPrestreamParams()
        {
            // Credentials are loaded only when no token is in memory, then checked again. Without
            // one, an error object is returned instead of params.
            if (!this.HasSavedAuthorization)
            {
                this.LoadTokenCredentials();
            }

            if (!this.HasSavedAuthorization)
            {
                ErrorObj errOutput = new ErrorObj();
                errOutput.error = "Not authorized.";

                return Utils.ToJson<ErrorObj>(errOutput);
            }

            List<LiveVideo> liveVideoList = null;

            PostOnEnum postOn = PostOnEnum.UNKNONWN;
            String allTags;
            List<String> tagList;
            String postAs = null;
            String userId = UserId;
            String targetId = null;
            // postAs starts null and targetId null, so the target is parsed from the channel
            // config. The default suppressPrestreamDialog of true means the live video list is not
            // fetched.
            PreBroadcastParams pbparams = this.getPrestreamParams(ref postOn, out allTags, out tagList, ref postAs, ref userId, ref targetId, this.Channel, ref liveVideoList);
            // A JSON round trip copies the base params into the derived output type before the
            // target fields are added.
            GetPrestreamParamsOutput output = Utils.FromJson<GetPrestreamParamsOutput>(Utils.ToJson(pbparams));
            output.targetId = targetId;
            output.postAs = postAs;
            output.postOn = postOn;
            output.userId = userId;

            return Utils.ToJson<GetPrestreamParamsOutput>(output);
        }

        /// <summary>
        /// Shape of the JSON accepted by SetPrestreamParams. alwaysUseThisInfo is stored as
        /// useStreamInfo.
        /// </summary>
        [Serializable]
        class SetPrestreamParamsInput
        {
            public String title;
            public String description;
            public String tags;
            public String videogame;
            public String game_id;
            public String checkin;
            public String privacy;
            public String locations;
            public bool alwaysUseThisInfo;
        }

        /// <summary>
        /// Saves prestream params from JSON into the channel's StreamInfo after resolving the game
        /// id. Parsing, lookup and saving each log their error and return false.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            if (!this.HasSavedAuthorization)
            {
                this.LoadTokenCredentials();
            }

            if (!this.HasSavedAuthorization)
            {
                return false;
            }

            SetPrestreamParamsInput setPpInput = null;

            try
            {
                setPpInput = Utils.FromJson<SetPrestreamParamsInput>(pparams);
            }
            catch (Exception e)
            {
                Utils.LogException(e, "Error deserializing JSON string input.");
                return false;
            }

            try
            {
                // The game name is turned into an id before saving. An empty name clears the id.
                this.fixGameIdAsNeeded(setPpInput.videogame, ref setPpInput.game_id);
            }
            catch (Exception e)
            {
                Utils.LogException(e, "Error in game tag lookup.");
                return false;
            }

            try
            {
                this.setPrestreamParams(setPpInput.title, setPpInput.description, setPpInput.tags, setPpInput.checkin, setPpInput.videogame,setPpInput.game_id, setPpInput.privacy, setPpInput.locations, setPpInput.alwaysUseThisInfo);
            }
            catch (Exception e)
            {
                Utils.LogException(e, "Error in setting prestream params.");
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Accepts only a JSON OAuth result. A code is exchanged for a token and applied. With no
        /// code the error, or a generic API error text, is shown. Non-JSON input returns false.
        /// </summary>
        internal bool ProcessAuthResult(String param)
        {
            if (param.StartsWith("{"))
            {
                OAuthResultXbcBeta oauthResult = Utils.FromJson<OAuthResultXbcBeta>(param);

                AuthToken AccessTokenJson = null;
                if (!String.IsNullOrEmpty(oauthResult.code))
                {
                    AccessTokenJson = this.Api.ExchangeCodeToToken(oauthResult.code);
                }
                else
                {
                    this.ShowMessage(oauthResult != null && !String.IsNullOrEmpty(oauthResult.error) ? oauthResult.error : Parent.GetLocalizedText("msgAPIError"));
                }
                if (AccessTokenJson != null)
                {
                    return this.GetAccessToken(AccessTokenJson.access_token);
                }
            }
            return false;
        }

        /// <summary>
        /// Applies a token: the user is fetched, then stored and saved. On any exception a help
        /// message is shown and false is returned. The stored AuthToken carries only access_token,
        /// with no expiry.
        /// </summary>
        private bool GetAccessToken(String token)
        {
            bool success = false;
            try
            {
                this.doPostAuthProc(new AuthToken() { access_token = token }, this.Api.GetUserFromAccessToken(token));
                success = true;
            }
            catch (Exception e)
            {
                // The message is the error sentence, a line break, then a help line with the blog
                // URL for this exception.
                String msg = String.Format("{1}{0}{2}", Environment.NewLine,
                    "An error is preventing you from authenticating.",
                    String.Format("Please read this blog post to get help: [{0}]({0})", Utils.GetBlogUrlForException(e))
                );
                Utils.LogException(e, "An error is preventing you from authenticating.", "", "Please read this blog post to get help: [{0}]({0})");
                this.ShowMessage(msg, "Failure getting auth token.", MessageBoxIcon.Error);
            }
            return success;
        }

        /// <summary>
        /// Shows a message box on Parent's UI thread, with Parent's caption as the default title.
        /// Invoke waits for it, and the box appears only when CheckPort443Int(true) returns true.
        /// </summary>
        private void ShowMessage(String message, String title = null, MessageBoxIcon? icon = null)
        {
            if (String.IsNullOrEmpty(title) && this.Parent != null)
                title = this.Parent.Text;

            this.Parent.Invoke(new Action(() =>
            {
                if (this.Parent.CheckPort443Int(true))
                    frmMessageBox.Show(this.Parent, message, title, null, icon);
            }));
        }
    }
}
