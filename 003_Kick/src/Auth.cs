/*
 * Connects the streaming host to a Kick channel. It keeps an OAuth token, stores it in profile
 * data, and gets the RTMP URL and stream key ready before a stream starts. GetRtmp runs the start
 * path: it loads the saved token, reads the ingest URL and key from the first channel, and pushes
 * the title, category and tags to the channel, either quietly from stored stream info or through
 * the pre-stream popup. It then caps resolution and bitrate and hands off to the base class. The
 * token lives in static members of the API class; SaveTokenInfo and LoadTokenInfoAsNeeded copy it
 * to and from the profile, and getUser ties it to the channel's username.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Web;
using System.Web.Script.Serialization;

using BriviRa.Quamelix.AddinFramework;
using BriviRa.StreamingSdk;
using QuameLix.ControlLibrary.Extensions;
using Api = Kick.ApiBase.Kick;

namespace Kick
{
    public class Auth : StreamAuth, IDisposable
    {
        /// <summary>
        /// Set from the constructor argument with an `as` cast, so it is null when that argument is
        /// not a Props. Dispose and the finalizer also set it back to null.
        /// </summary>
        internal Props _parent = null;

        #region StreamPropConstants
        /// <summary>
        /// Keys under which the pre-stream title, category and "always use" flag are read from the
        /// active profile's data.
        /// </summary>
        const string PROFILE_DATA_STREAM_TITLE = "stream_title";
        const string PROFILE_DATA_CATEGORY_ID = "category_id";
        const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";
        #endregion

        /// <summary>
        /// Holds the constructor argument as given, even when the cast into _parent fails.
        /// </summary>
        private ChannelProps channelProps;

        private bool _isBwTesting;

        /// <summary>
        /// Path beside the executing assembly with its extension replaced; for example, "Kick.dll"
        /// becomes "Kick.config.xml".
        /// </summary>
        private readonly string _configXmlFile = Path.ChangeExtension(System.Reflection.Assembly.GetExecutingAssembly().Location, ".config.xml");

        public Auth(ChannelProps parent) {
            _parent = parent as Props;
            channelProps = parent;
            // Sets the inherited request timeout to 10000 before any API call is made through this
            // instance.
            RequestTimeout = 10000;
        }

        ~Auth()
        {
            // Only drops the reference to the parent; no unmanaged resource is released here.
            _parent = null;
        }

        public void Dispose()
        {
            _parent = null;
        }

        /// <summary>
        /// Checks only that the URL and stream name already held on Channel are non-empty. As a
        /// side effect, the call also refreshes the share link.
        /// </summary>
        public override bool CheckRtmp()
        {
            string rtmpUrl;
            string streamName;

            return GetRtmp(out rtmpUrl, out streamName);
        }

        /// <summary>
        /// The bandwidth-test flag skips token loading, the channel patch and the resolution and
        /// bitrate caps, and goes straight to base.GetRtmp. Every return of false before the base
        /// call either sets Cancel or sets an Exception on streamArgs, so the host knows why the
        /// start stopped.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // Falls back to the channel carried by the start arguments, because every step below
            // reads and writes Channel.
            if (Channel == null)
            {
                Channel = streamArgs.Channel;
            }

            if (!streamArgs.xsplitbwtest)
            {
                LoadTokenInfoAsNeeded();

                // When no token is loaded, even after trying the profile, the user gets the
                // localized "expired or invalid" message instead of a cancel.
                if (!HasAuthToken)
                {
                    streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                    return false;
                }

                // Passing false logs API errors rather than showing them. A null result leaves the
                // URL and key already held on Channel unchanged.
                IEnumerable<Api.Channel> userChannels = getChannels(false);

                string title;
                string catId;
                bool alwaysUseThisInfo;
                IEnumerable<string> tags;

                if (userChannels != null)
                {
                    // Only the first channel returned by the API supplies the ingest URL and
                    // stream key.
                    Api.Stream stream = userChannels.FirstOrDefault().stream;
                    Channel.RtmpUrl = stream.url;
                    Channel.StreamName = stream.key;
                }

                tags = null;

                // Without a dialog, title and category come from Channel.StreamInfo, or from
                // profile data when that is empty. Tags are only available from StreamInfo; in the
                // profile case they stay null.
                if (streamArgs.SuppressPrestreamDialog)
                {
                    if (string.IsNullOrEmpty(Channel.StreamInfo))
                    {
                        getPrestreamParams(out title, out catId, out alwaysUseThisInfo);
                    }
                    else
                    {
                        PrestreamParams prestreamParams = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);

                        title = prestreamParams.title;

                        catId = prestreamParams.categoryId;

                        alwaysUseThisInfo = prestreamParams.alwaysUseThisInfo;

                        tags = prestreamParams.tags;
                    }

                    bool patched;
                    try
                    {
                        patched = Api.PatchChannel(title, catId, tags);
                    }
                    catch (Kick.ApiBase.ApiException ex)
                    {
                        patched = false;
                        ex.LogException("Error in patching channel.");
                    }

                    // A failed or thrown patch sets Cancel and returns false; a successful one
                    // continues to the RTMP setup below.
                    if (!patched)
                    {
                        streamArgs.Cancel = true;
                        return false;
                    }
                }
                else
                {
                    bool saveChannelChanges;
                    // Any result other than OK (for example, the user closing the popup) cancels
                    // the stream start.
                    if (showPrestreamDialog(out title, out catId, out alwaysUseThisInfo, out tags, out saveChannelChanges) != DialogResult.OK)
                    {
                        streamArgs.Cancel = true;
                        return false;
                    }

                    // patchChannel returns OK when the user chooses OK on its error prompt. So a
                    // failed patch cancels the start only when the user picks Cancel.
                    if (patchChannel(title, catId, tags) != DialogResult.OK)
                    {
                        streamArgs.Cancel = true;
                        return false;
                    }

                    // Tells the host whether the popup reported edits, so it can decide whether to
                    // store the channel.
                    streamArgs.SaveChannelChanges = saveChannelChanges;
                }

                // With a custom output size, only the channel's own width and height are clamped,
                // and the notice shows the size that was asked for.
                if (Channel.DontUseDefaultMixerResolution)
                {
                    int width = Channel.VideoWidth;
                    int height = Channel.VideoHeight;

                    // The check compares the pixel area, not each side. For example, 1920 x 1080
                    // gives 2073600, which is tested against Props.MaxStreamableResolution.
                    if (height * width > Props.MaxStreamableResolution)
                    {
                        Channel.VideoWidth = Props.MaxStreamableResolutionWidth;
                        Channel.VideoHeight = Props.MaxStreamableResolutionHeight;
                        _parent.Host.CallFunction2("showgrowlnotice", string.Format(_parent.GetLocalizedText("msgOutputResolutionAdjustedToMaxSupported"), string.Format("{0} x {1}", width, height)), Channel.DisplayName, "info");
                    }
                }
                else
                {
                    // The host reports the stage size as "width,height", for example "1920,1080",
                    // split into two integers.
                    string[] resolution = _parent.Host.GetProperty("resolution").Split(',');
                    int stageWidth = Convert.ToInt32(resolution[0]);
                    int stageHeight = Convert.ToInt32(resolution[1]);

                    if (stageWidth * stageHeight > Props.MaxStreamableResolution)
                    {
                        IAddinHost host = _parent.Host;

                        // While a stream is already running, the stage is left alone and only the
                        // channel's output size is clamped. Otherwise the host is asked to resize
                        // the stage itself.
                        if (Convert.ToBoolean(host.GetProperty("isstreaming")))
                        {
                            Channel.VideoWidth = Props.MaxStreamableResolutionWidth;
                            Channel.VideoHeight = Props.MaxStreamableResolutionHeight;
                            host.CallFunction2("showgrowlnotice", string.Format(_parent.GetLocalizedText("msgOutputResolutionAdjustedToMaxSupported1"), string.Format("{0} x {1}", Channel.VideoWidth, Channel.VideoHeight)), Channel.DisplayName, "info");
                        }
                        else
                        {
                            host.CallFunction2("setresolution", string.Format("{0},{1}", Props.MaxStreamableResolutionWidth, Props.MaxStreamableResolutionHeight));
                            host.CallFunction2("showgrowlnotice", string.Format(_parent.GetLocalizedText("msgStageResolutionAdjustedToMaxSupported"), string.Format("{0} x {1}", stageWidth, stageHeight)), Channel.DisplayName, "info");
                        }
                    }
                }

                // A limit of zero or less turns off the bitrate cap.
                if (Props.MaxBitrateUpperLimit > 0)
                {
                    string maxBitrate = Channel.MaxBitrate;

                    if (!string.IsNullOrEmpty(maxBitrate))
                    {
                        // A value such as "6000k" splits on 'k' into "6000". A bitrate that does
                        // not parse is left untouched; a larger one is rewritten with the "k"
                        // suffix, for example "4000k" if the limit were 4000.
                        string[] parts = maxBitrate.Split(new char[] { 'k' }, StringSplitOptions.RemoveEmptyEntries);
                        int bitrate;

                        if (parts.Length != 0 && int.TryParse(parts[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out bitrate) && bitrate > Props.MaxBitrateUpperLimit)
                        {
                            Channel.MaxBitrate = string.Format("{0}k", Props.MaxBitrateUpperLimit);
                            _parent.Host.CallFunction2("showgrowlnotice", string.Format(_parent.GetLocalizedText("msgMaxBitrateAdjustedToMaxSupported"), maxBitrate), Channel.DisplayName, "info");
                        }
                    }
                }
            }

            // The base class runs after all adjustments, so it sees the patched, clamped channel
            // settings.
            base.GetRtmp(streamArgs);

            if (!string.IsNullOrEmpty(Channel.Username) && !string.IsNullOrEmpty(Channel.Username))
            {
                Username = Channel.Username;
            }

            // The start arguments get whatever URL and key Channel holds now, whether they came
            // from the API above or were already stored.
            streamArgs.RtmpUrl = Channel.RtmpUrl;

            streamArgs.StreamName = Channel.StreamName;

            return !string.IsNullOrEmpty(Channel.RtmpUrl) && !string.IsNullOrEmpty(Channel.StreamName);
        }

        #region Pre-stream Dialog Data
        /// <summary>
        /// A null or empty profile id means the currently selected profile (_parent.ProfileId2).
        /// </summary>
        private T getProfileData<T>(string name, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = _parent.ProfileId2;
            }

            return _parent.GetProfileData<T>(profileId, name);
        }

        private void setProfileData(string name, object value, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = _parent.ProfileId2;
            }

            _parent.SetProfileData(profileId, name, value);
        }

        private void getPrestreamParams(out string title, out string catId, out bool   alwaysUseThisStreamInfo)
        {
            title = getProfileData<string>(PROFILE_DATA_STREAM_TITLE);

            catId = getProfileData<string>(PROFILE_DATA_CATEGORY_ID);

            // Read as an object so that a missing entry gives null, which counts as false instead
            // of failing the bool cast.
            object alwaysUseThisStreamInfoObj = getProfileData<object>(PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO);
            alwaysUseThisStreamInfo = alwaysUseThisStreamInfoObj != null && (bool)alwaysUseThisStreamInfoObj;
        }
        #endregion

        /// <summary>
        /// Returns the stored JSON when present. Otherwise it builds one from profile data, and
        /// that JSON never includes tags.
        /// </summary>
        public override string GetPrestreamParams()
        {
            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                string title;
                string catId;
                bool alwaysUseThisStreamInfo;
                getPrestreamParams(out title, out catId, out alwaysUseThisStreamInfo);

                return Utils.ToJson(new PrestreamParams() { title = title, categoryId = catId, alwaysUseThisInfo = alwaysUseThisStreamInfo });
            }
            else
            {
                return Channel.StreamInfo;
            }
        }

        /// <summary>
        /// Writes all four values back as JSON into Channel.StreamInfo. Later starts then read them
        /// from there, not from profile data.
        /// </summary>
        private void setPrestreamParams(string title, string catId, bool alwaysUseThisStreamInfo, IEnumerable<string> tags)
        {
            Channel.StreamInfo = Utils.ToJson(new PrestreamParams() { title = title, categoryId = catId, alwaysUseThisInfo = alwaysUseThisStreamInfo, tags = tags });
        }

        /// <summary>
        /// Stores the string as given with no parsing, so malformed JSON only shows up when it is
        /// later read with FromJson.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            Channel.StreamInfo = pparams;

            return true;
        }

        /// <summary>
        /// Shape of the JSON kept in Channel.StreamInfo; the property names are the JSON field
        /// names.
        /// </summary>
        private class PrestreamParams
        {
            public string title { get; set; }
            public string categoryId { get; set; }
            public bool alwaysUseThisInfo { get; set; }
            public IEnumerable<string> tags { get; set; }
        }

        /// <summary>
        /// In "prestream" mode with the "always use" flag set, the method returns OK at once with
        /// the stored values and shows no UI. Any other mode always opens the popup. On OK, the
        /// edited values are saved into Channel.StreamInfo before being returned through the out
        /// parameters.
        /// </summary>
        internal DialogResult showPrestreamDialog(out string streamTitle, out string categoryId, out bool alwaysUseThisStreamInfo, out IEnumerable<string> tags, out bool saveChannelChanges, string mode = "prestream")
        {
            string title;
            string catId;
            bool alwaysUseThisInfo;
            saveChannelChanges = false;
            IEnumerable<string> customTags = new string[0];

            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                getPrestreamParams(out title, out catId, out alwaysUseThisInfo);
            }
            else
            {
                PrestreamParams prestreamParams = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);

                title = prestreamParams.title;

                catId = prestreamParams.categoryId;

                alwaysUseThisInfo = prestreamParams.alwaysUseThisInfo;

                // Each stored tag is cut at the first separator character, and empty results are
                // dropped. For example, "speed run" becomes "speed", while "#live" yields "" and
                // is removed.
                customTags = (prestreamParams.tags ?? new string[0]).Select(t => t.Split(new char[] { '%', '$', '#', '@', '!', '~', '^', '&', '*', '`', '(', ')', '-', '_', '=', '+', '[', '{', ']', '}', '\'', ' ' })[0]).Where(t => !string.IsNullOrEmpty(t));
            }

            var dialogResult = DialogResult.None;
            // The non-short-circuit & still gives the plain AND of the mode check and the flag.
            if (mode == "prestream" & alwaysUseThisInfo)
            {
                dialogResult = DialogResult.OK;
            }
            else
            {
                using (new WaitCursorBackground())
                {
                    Form iw = ((Form)_parent.Host.CallFunction2("getmainform"));

                    // Restores a minimized main window before the popup is built against it.
                    if (iw.WindowState == FormWindowState.Minimized)
                    {
                        iw.WindowState = FormWindowState.Normal;
                    }

                    StreamPopup popup = null;

                    bool isCreatedInUIThread = iw.InvokeRequired;

                    // The popup is created and filled on the main form's thread. Init runs after
                    // every field is set, so it sees the initial title, category, flag and tags.
                    iw.InvokeIfRequired((Action)(() =>
                    {
                        popup = new StreamPopup(_parent);
                        popup.Title = title;
                        popup.CategoryId = catId;
                        popup.Mode = mode;
                        popup.AlwaysUseThisStreamInfo = alwaysUseThisInfo;
                        popup.Tags = customTags;
                        if (QuameLix.ControlLibrary.Win32.IsWindowTopMost(iw.Handle))
                        {
                            popup.TopMost = true;
                        }
                        popup.Init();
                    }));

                    // While the popup's first-load flag is set, pending events are pumped. The
                    // loop ends once DoEvents returns true or the parent control becomes visible.
                    while (popup.firstLoadEnd)
                    {
                        if (!QuameLix.ControlLibrary.Utils.DoEvents() && !((Control)_parent).Visible)
                            continue;
                        break;
                    }

                    // A visible parent control owns the modal popup. Otherwise the main form owns
                    // it, and it is shown on that form's thread.
                    if (((Control)_parent).Visible)
                    {
                        dialogResult = popup.ShowDialog(_parent);
                    }
                    else
                    {
                        iw.InvokeIfRequired((Action)(() =>
                        {
                            if (!iw.Enabled)
                            {
                                // The main form is re-enabled before it is used as owner, since it
                                // may be disabled at this point.
                                iw.Enabled = true;
                            }
                            dialogResult = popup.ShowDialog(iw);
                            if (!(iw != null)) return;
                            // After the dialog closes, a window message is sent to the main form's
                            // own handle.
                            WinApi.SendMessage(iw.Handle, 6U, (IntPtr)QuameLix.ControlLibrary.Utils.MakeDWord(1, 0), iw.Handle);
                        }));
                    }

                    if (dialogResult == DialogResult.OK)
                    {
                        // The popup's values replace the loaded ones only on OK. On any other
                        // result the caller gets the values loaded before the dialog.
                        title = popup.Title;
                        catId = popup.CategoryId;
                        alwaysUseThisInfo = popup.AlwaysUseThisStreamInfo;
                        customTags = popup.Tags;
                        
                        setPrestreamParams(title, catId, alwaysUseThisInfo, customTags);
                        
                        saveChannelChanges = popup.HasChanges;
                    }
                }
            }

            streamTitle = title;
            categoryId = catId;
            alwaysUseThisStreamInfo = alwaysUseThisInfo;
            tags = customTags;

            return dialogResult;
        }

        /// <summary>
        /// Reads the URL and key already on Channel without calling the API.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            streamName = Channel.StreamName;

            rtmpUrl = Channel.RtmpUrl;

            // Sets both Channel.Link and ShareLink to the home URL, then a slash, then
            // StreamChannel.
            Channel.Link = ShareLink = string.Format("{0}/{1}", homeUrl, Channel.StreamChannel);

            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }


        public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
        {
            base.OnBeforeStreamStop(streamArgs);

            // The null check covers a stop that arrives after Dispose has cleared the parent.
            if (_parent != null)
            {
                _parent.Host.CallFunction2("enable-mainmenu");
            }
        }

        const string homeUrl = "https://kick.com";

        #region Channels / Feeds
        /// <summary>
        /// Keys are channel slugs and values are "url|key". A repeated slug keeps the last entry.
        /// With no token or an API error, the dictionary is empty.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            Dictionary<string, string> channels = new Dictionary<string, string>();

            IEnumerable<Api.Channel> userChannels = getChannels();

            if (userChannels != null)
            {
                foreach (Api.Channel c in userChannels)
                {
                    Api.Stream stream = c.stream;
                    channels[c.slug] = string.Format("{0}|{1}", stream.url, stream.key);
                }
            }

            return channels;
        }

        private IEnumerable<Api.Channel> getChannels()
        {
            return getChannels(true);
        }

        /// <summary>
        /// Returns null when there is no token or the API throws. The showError flag picks between
        /// a visible error box and a log entry.
        /// </summary>
        private IEnumerable<Api.Channel> getChannels(bool showError)
        {
            IEnumerable<Api.Channel> channels = null;

            if (HasAuthToken)
            {
                try
                {
                    channels = Api.GetChannels();
                }
                catch (Kick.ApiBase.ApiException ex)
                {
                    if (showError)
                    {
                        // The format string puts the API message between two blank lines, so it
                        // stands apart from the localized text.
                        _parent.ShowError(string.Format(_parent.GetLocalizedText("msgGetChannels_APIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
                    }
                    else
                    {
                        ex.LogException("Get-channels had an error");
                    }
                }
            }

            return channels;
        }
        #endregion Channels / Feeds
        #region Authentication
        /// <summary>
        /// Clears the in-memory token first and then saves. Because of that order, SaveTokenInfo
        /// writes nulls over all five stored token fields. With revokeOnApi set to false, only the
        /// local copy is dropped.
        /// </summary>
        internal void DeauthorizeAndSave(bool revokeOnApi = true)
        {
            Api.ClearAccessToken();

            if (revokeOnApi)
            {
                Api.RemoveAccessToken();
            }

            SaveTokenInfo();
        }

        internal bool HasAuthToken
        {
            get
            {
                return Api.HasAccessToken;
            }
        }

        /// <summary>
        /// The account counts as signed in only when a token exists and a username is known. A
        /// token without a username starts a new authorization instead of a sign-out.
        /// </summary>
        internal void ToggleAuthorization(IWin32Window caller)
        {
            if (HasAuthToken && !string.IsNullOrEmpty(Username))
            {
                DeauthorizeAndSave();
            }
            else
            {
                authorizeAndSave(caller);
            }
        }

        /// <summary>
        /// Each attempt generates a new code verifier for the auth URL. The needsRefresh result
        /// from ExternalAuth is passed back, but ToggleAuthorization ignores it.
        /// </summary>
        private bool authorizeAndSave(IWin32Window caller)
        {
            bool needsRefresh;
            using (ExternalAuth auth = new ExternalAuth())
            {
                auth.DoAuthProc(this, _parent, _parent.Host, Api.GetAuthUrl(ApiBase.Utility.GenerateCodeVerifier()), out needsRefresh);
            }

            return needsRefresh;
        }

        internal bool CheckAuthorizationState()
        {
            return CheckAuthorizationState(_parent, _parent.Text);
        }

        /// <summary>
        /// Shows the "authorize required" error over the given owner and returns false when no
        /// token is loaded.
        /// </summary>
        internal bool CheckAuthorizationState(IWin32Window owner, string text)
        {
            if (!HasAuthToken)
            {
                _parent.ShowError(owner, _parent.GetLocalizedText("msgAuthorizeRequired"), text);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null argument leaves the expiry decision to the API. The profile is rewritten only
        /// when the refresh succeeded and the API reports that the token changed.
        /// </summary>
        internal bool RefreshAuthTokenAsNeeded(bool? isTokenDataExpired = null)
        {
            bool saveTokenInfo = false;
            bool refreshResult = Api.RefreshAccessTokenAsNeeded(out saveTokenInfo, isTokenDataExpired);
            if (refreshResult && saveTokenInfo)
            {
                SaveTokenInfo();
            }

            return refreshResult;
        }

        /// <summary>
        /// Only a parameter starting with "{" is parsed as JSON with a code or error field;
        /// anything else returns false. A non-empty code is exchanged for a token and returns true,
        /// whatever the exchange's result.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            ApiBase.Utility.WriteToDebugView("ProcessAuthResult triggered", "pvdebug");

            #region ResultFormatting
            if (param.StartsWith("{"))
            {
                OAuthResultXbcBeta authResult = param.FromJson<OAuthResultXbcBeta>();

                if (!string.IsNullOrEmpty(authResult.code))
                {
                    ExchangeOAuthCodeToToken(authResult.code);

                    return true;
                }
                else
                {
                    _parent.ShowError(authResult !=null && !string.IsNullOrEmpty(authResult.error) ? authResult.error : _parent.GetLocalizedText("msgAPIError"));
                }
            }
            #endregion

            return false;
        }

        public override string ExchangeOAuthCodeToToken(string code)
        {
            ApiBase.Utility.WriteToDebugView("ExchangeOAuthCodeToToken triggered", "pvdebug");

            // A missing code or a failed exchange returns null before any user lookup.
            if (string.IsNullOrEmpty(code) || !Api.GetAccessTokenFromCode(code))
            {
                return null;
            }

            doPostAuthProc();

            // The result is JSON with the access token, the username and a storageId. The
            // storageId is itself a JSON string holding the user id as text together with the
            // username. It is returned only when the user lookup produced a name and a non-zero
            // id.
            if (User != null && !string.IsNullOrEmpty(User.name) && User.user_id != 0)
            {
                return (new BriviRa.Quamelix.AddinFramework.Classes.XbcConfigTokenObject() { token = Api.AccessTokenInstance.access_token, username = Username, storageId = (new StorageIdObj() { userId = User.user_id.ToString(), username = Username }).ToJson() }).ToJson();
            }
            else
            {
                return null;
            }
        }

        [Serializable]
        private class StorageIdObj
        {
            public string userId;

            public string username;
        }

        /// <summary>
        /// Clears both usernames before loading the user. getUser then adopts the API's name,
        /// instead of seeing a mismatch with a previous account and deauthorizing. The token is
        /// saved afterwards, under whichever profile is current.
        /// </summary>
        private void doPostAuthProc()
        {
            Channel.Username = Username = null;

            getUser(true);

            SaveTokenInfo();
        }
        #endregion Authentication
        #region User
        public Api.User User
        {
            get; private set;
        }

        /// <summary>
        /// Returns false without calling the API when no token is loaded.
        /// </summary>
        internal bool GetUserAsNeeded(bool showErrorOnApiException = true)
        {
            return HasAuthToken && getUser(showErrorOnApiException);
        }

        private bool getUser(bool showErrorOnApiException = true)
        {
            try
            {
                // A thrown API error returns false after showing or logging it, and User keeps its
                // previous value.
                User = Api.GetUser(false);
            }
            catch (Kick.ApiBase.ApiException ex)
            {
                if (showErrorOnApiException)
                {
                    _parent.ShowError(string.Format(_parent.GetLocalizedText("msgGetUsers_APIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
                }
                else
                {
                    ex.LogException("Get-user had an error");
                }

                return false;
            }

            if (User == null)
            {
                return false;
            }

            if (Channel == null)
            {
                // Uses the parent's channel, or creates one by cloning the channel defaults and
                // storing it on the parent, so that later calls share the same object.
                Channel = _parent.Channel ?? (_parent.Channel = _parent.ChannelDefaultsInt.Clone());
            }

            if (string.IsNullOrEmpty(Channel.Username))
            {
                Channel.Username = User.name;
            }
            else if (Channel.Username != User.name)
            {
                DeauthorizeAndSave(false);

                return false;
            }

            // Username is only filled when it was empty. An existing value is kept.
            if (string.IsNullOrEmpty(Username))
            {
                Username = Channel.Username;
            }

            return true;
        }
        #endregion User
        #region Token Management
        /// <summary>
        /// With no token loaded, all five profile entries are written as null, which erases any
        /// stored token for the current profile.
        /// </summary>
        internal void SaveTokenInfo()
        {
            string access_token = null;
            string expires_in = null;
            string refresh_token = null;
            string scope = null;
            string token_type = null;

            Api.AccessToken token = Api.AccessTokenInstance;

            if (token != null)
            {
                access_token = token.access_token;
                expires_in = token.expires_in;
                refresh_token = token.refresh_token;
                scope = token.scope;
                token_type = token.token_type;
            }

            ApiBase.Utility.WriteToDebugView(string.Format("Saving {0} token for user: {1}", Props.ServiceName, Channel?.Username));

            setProfileData("access_token", access_token);
            setProfileData("expires_in", expires_in);
            setProfileData("refresh_token", refresh_token);
            setProfileData("scope", scope);
            setProfileData("token_type", token_type);
        }
        internal void LoadTokenInfoAsNeeded(bool isAdding = false)
        {
            bool tokenCheckedAndSucceeded;
            bool tokenExpired;
            LoadTokenInfoAsNeeded(out tokenCheckedAndSucceeded, out tokenExpired, isAdding);
        }

        /// <summary>
        /// When adding a new account, only the in-memory token is cleared and nothing is loaded, so
        /// the new sign-in starts clean. Both out values stay false in that case.
        /// </summary>
        internal void LoadTokenInfoAsNeeded(out bool tokenCheckedAndSucceeded, out bool tokenExpired, bool isAdding = false)
        {
            tokenCheckedAndSucceeded = tokenExpired = false;

            if (isAdding)
            {
                if (HasAuthToken)
                {
                    Api.ClearAccessToken();
                }

                return;
            }

            // Takes the parent's channel when none is set yet. Channel may still be null
            // afterwards, so username is read with a null check.
            Channel channel = Channel ?? (Channel = _parent.Channel);

            string username = channel?.Username;

            // Skips the reload when a token exists and the channel's username matches the loaded
            // user. Two nulls also count as a match.
            if (HasAuthToken && username == (User?.name))
            {
                return;
            }

            ApiBase.Utility.WriteToDebugView(string.Format("Loading {0} token for user: {1}", Props.ServiceName, username));

            string access_token = getProfileData<string>("access_token");
            string refresh_token = getProfileData<string>("refresh_token");

            // A stored token is used only when both the access and the refresh token are present;
            // otherwise nothing is set and both out values stay false.
            if (!string.IsNullOrEmpty(access_token) && !string.IsNullOrEmpty(refresh_token))
            {
                string expires_in = getProfileData<string>("expires_in");
                string scope = getProfileData<string>("scope");
                string token_type = getProfileData<string>("token_type");

                Api.SetAccessToken(access_token, refresh_token, expires_in, scope, token_type);

                tokenCheckedAndSucceeded = CheckToken(out tokenExpired);
            }
        }

        /// <summary>
        /// A null token response or an API exception clears the in-memory token and returns false.
        /// An "Unauthorized" response tries a refresh and returns its result, leaving expired
        /// false. Any other response reports its expiry flag and success.
        /// </summary>
        internal bool CheckToken(out bool expired)
        {
            expired = false;

            Api.TokenInfo tokenInfo = null;

            try
            {
                tokenInfo = Api.GetTokenInfo(false);

                if (tokenInfo == null)
                {
                    Api.ClearAccessToken();

                    return false;
                }

                if ("Unauthorized".Equals(tokenInfo.ErrorMessage, StringComparison.InvariantCultureIgnoreCase))
                {
                    return RefreshAuthTokenAsNeeded((bool?)tokenInfo.data.IsExpired);
                }
                else
                {
                    expired = tokenInfo.data.IsExpired;
                    return tokenInfo.IsSuccessful;
                }
            }
            catch(Kick.ApiBase.ApiException ex)
            {
                ex.WriteException();
                Api.ClearAccessToken();
                return false;
            }
        }
        #endregion Token Management

        /// <summary>
        /// Returns -1 when no user can be obtained or no live stream is listed. When the user is
        /// not yet loaded, the token must check as valid and not expired before the lookup is
        /// retried.
        /// </summary>
        internal int GetViewerCount()
        {
            bool result = (User != null || GetUserAsNeeded(false));

            if (!result)
            {
                bool expired;
                result = HasAuthToken && CheckToken(out expired) && !expired && (User != null || GetUserAsNeeded(false));
            }

            if (result)
            {
                Api.Livestreams streams = Api.GetLivestreams(User.user_id);

                bool expired;
                // An "Unauthorized" reply is retried once, and only when CheckToken succeeds and
                // reports the token as not expired.
                if ("Unauthorized".Equals(streams.ErrorMessage, StringComparison.InvariantCultureIgnoreCase) && CheckToken(out expired) && !expired)
                {
                    streams = Api.GetLivestreams(User.user_id);
                }

                if (streams.IsSuccessful)
                {
                    var streamList = streams.data;
                    if (streamList != null && streamList.Count > 0)
                    {
                        // Takes the viewer count of the first listed livestream.
                        return  streamList.First().viewer_count;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns null when the API throws; the error is logged, not shown.
        /// </summary>
        internal string GetCategory(string id)
        {
            Api.Category cat;

            try
            {
                cat = Api.GetCategory(id);
            }
            catch(Kick.ApiBase.ApiException ex)
            {
                ex.LogException();
                return null;
            }

            return cat.name;
        }

        /// <summary>
        /// A null page is passed through to the API. An API exception is logged and gives null, not
        /// an empty list.
        /// </summary>
        internal IEnumerable<Api.Category> GetCategories(string searchString, int? page = null)
        {
            IEnumerable<Api.Category> cats;
            try
            {
                cats = Api.GetCategories(searchString, page);
            }
            catch(Kick.ApiBase.ApiException ex)
            {
                ex.LogException();
                return null;
            }

            return cats;
        }

        /// <summary>
        /// Only an exception counts as failure here. The error box offers OK and Cancel, and the
        /// user's choice is returned, so OK lets the stream start anyway.
        /// </summary>
        private DialogResult patchChannel(string streamTitle, string categoryId, IEnumerable<string> tags)
        {
            try
            {
                Api.PatchChannel(streamTitle, categoryId, tags);
            }
            catch (Kick.ApiBase.ApiException ex)
            {
                Form iw = ((Form)_parent.Host.CallFunction2("getmainform"));
                return _parent.ShowError(iw, string.Format(_parent.GetLocalizedText("msgPatchChannels_APIError"), ex.Message), Channel.DisplayName, MessageBoxButtons.OKCancel, null, null, null, "convert=1");
            }

            return DialogResult.OK;
        }
    }
}
