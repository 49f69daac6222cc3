/*
 * Connects a streaming host to YouTube Live through OAuth and prepares each stream start. The
 * class keeps token strings and a YouTubeClient that it rebuilds whenever tokens are loaded or
 * cleared. Before a stream starts, OnBeforeGetBestLocationAsync reads saved prestream settings and
 * may show a dialog. It then reuses or inserts a broadcast and a live stream, binds them, adjusts
 * mixer resolution, frame rate and bitrate, and writes the ingest address and key into the channel
 * and the stream arguments. GetRtmp checks the channel and encoder settings.
 * OnAfterGetBestLocationAsync hands back the argument clone saved earlier, and OnAfterStreamStop
 * can complete the broadcast and delete the stream this instance inserted. These hooks share
 * fields such as VideoId, mStreamId, mIsDefaultBroadcast and _streamArgs, so for one stream they
 * must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using YouTubeLive.ApiBase;
using YouTubeLive.Properties;
using BriviRa.Quamelix.AddinFramework;
using Google.Apis.YouTube.v3.Data;
using GoogleServicesAPI.YouTube;
using Google.Apis.YouTube.v3;
using BriviRa.Quamelix.AddinFramework.Classes;
using Utility = YouTubeLive.ApiBase.Utility;

namespace YouTubeLive
{
    /// <summary>
    /// Stream-auth provider for one parent form. A single instance carries the state of the current
    /// stream between the before-start, after-start and after-stop hooks, so it should serve one
    /// stream at a time.
    /// </summary>
    public class oAuthYouTubeLive : BriviRa.StreamingSdk.StreamAuth
    {
        #region Fields

        /// <summary>
        /// These static read-only properties pass through StaticClass values. SetYouTubeClient uses
        /// the app name, client id, client secret and API key from them each time it builds a new
        /// client.
        /// </summary>
        internal static string mAppName
        {
            get
            {
                return StaticClass.YouTubeAppName;
            }
        }
        internal static string mDevKey
        {
            get
            {
                return StaticClass.YouTubeDevKey;
            }
        }
        internal static string mClientId
        {
            get
            {
                return StaticClass.YouTubeClientId;
            }
        }

        internal static string mClientSecret
        {
            get
            {
                return StaticClass.YouTubeClientSecret;
            }
        }

        internal static string mApiKey
        {
            get
            {
                return StaticClass.YouTubeApiKey;
            }
        }

        /// <summary>
        /// SetYouTubeClient replaces this field with a new object on every token load or reset. Any
        /// reference to the old client kept elsewhere stops reflecting the current tokens, channel
        /// details and LastException.
        /// </summary>
        public YouTubeClient YTClient;
        private frmYouTubeLive mParent;
        /// <summary>
        /// Set while a stream is being prepared, and also used to build the share link.
        /// OnAfterStreamStop reads it and, when it is true, does not transition the broadcast.
        /// </summary>
        private bool mIsDefaultBroadcast = false;
        /// <summary>
        /// Filled as an out argument by getPrestreamParams, so a call to GetPrestreamParams also
        /// overwrites the value that the next stream start uses.
        /// </summary>
        private bool isManualTransition;
        internal string _apiDomain;
        /// <summary>
        /// Result of the prestream dialog for the current start. It stays None when the dialog is
        /// skipped for a bandwidth test, and then the non-OK branch runs.
        /// </summary>
        private DialogResult _popupResult;
        private string popupUrl;
        /// <summary>
        /// Assigned at the start of OnBeforeGetBestLocationAsync and replaced by a clone once the
        /// broadcast is bound. OnAfterGetBestLocationAsync returns this value to the host in place
        /// of the args it was given.
        /// </summary>
        private StartStreamArgs _streamArgs;
        /// <summary>
        /// Created by showPrestreamDialog and read afterwards for the chosen broadcast id and end
        /// date. OnBeforeGetBestLocationAsync disposes it and sets it back to null in the dialog
        /// branch.
        /// </summary>
        private StreamPopup2 popup;
        /// <summary>
        /// Every fragment of the adjustment notice is prefixed with this separator. The leading one
        /// is removed just before the notice is shown.
        /// </summary>
        private const string GrowlSeparator = "\r\n";
        /// <summary>
        /// Written as an out or ref argument by the prestream helpers. It decides whether the
        /// backup ingestion address is used for the stream URL.
        /// </summary>
        private bool useBackupServer;

        /// <summary>
        /// "rtmps" is only a user choice. The CDN is always asked for "rtmp", and the RTMPS address
        /// is then taken from the returned ingestion info. "srt" is passed to the CDN unchanged.
        /// </summary>
        internal const string RtmpIngestionType = "rtmp";
        internal const string RtmpsIngestionType = "rtmps";
        internal const string SrtIngestionType = "srt";

        /// <summary>
        /// Keys for per-profile saved settings. The profile id is the parent's ServiceId joined to
        /// the channel id of the client.
        /// </summary>
        private const string PROFILE_DATA_PRIVACY = "privacy";
        private const string PROFILE_DATA_DESCRIPTION = "description";
        private const string PROFILE_DATA_CATEGORY = "category";
        private const string PROFILE_DATA_TAGS = "tags";
        private const string PROFILE_DATA_LATENCY_PREFERENCE = "latencyPreference";
        private const string PROFILE_DATA_TITLE = "title";
        private const string PROFILE_DATA_USE_BACKUP_SERVER = "useBackupserver";
        private const string PROFILE_DATA_ENABLE_360_VIDEO = "enable360video";
        private const string PROFILE_DATA_ENABLE_DVR = "enableDvr";
        private const string PROFILE_DATA_MANUAL_TRANSITION = "manualTransition";
        private const string PROFILE_DATA_INGESTION_TYPE = "ingestionType";
        private const string PROFILE_DATA_AUTO_END_LIVE = "autoEndLive";
        private const string PROFILE_DATA_USE_RTMPS = "useRtmps";
        private const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";
        private const string PROFILE_DATA_ENABLE_CLOSED_CAPTION = "enableClosedCaption";

        /// <summary>
        /// Channel rtmp-config keys read as fallbacks when profile data or stored stream info has
        /// no privacy, category or backup-server value.
        /// </summary>
        private const string RTMP_CONFIG_PRIVACY = "privacy";
        private const string RTMP_CONFIG_CHANNEL_CATEGORY = "channel_category";
        private const string RTMP_CONFIG_USE_BACKUP_SERVER = "useBackupServer";

        /// <summary>
        /// Set while the end-of-broadcast question box is open. A second stop handled during that
        /// time skips the prompt and does not transition.
        /// </summary>
        private bool endPromptTriggered;

        private Guid _serviceId = new Guid("6CAFFE7A-3C74-4eab-960E-48E944BF5CA8");

        /// <summary>
        /// Tokens and times are kept as strings. LoadToken parses the two time strings with the
        /// invariant culture, and CreateNewAccount writes all four back under the same keys.
        /// </summary>
        private string accessToken = "";
        private string refreshToken = "";
        private string expires_in = "";
        private string token_issued = "";

        private string mTitle = "";
        private string mChannelCategory = "";
        private string mPrivacy = "";
        /// <summary>
        /// Backs VideoId. GetRtmp sets it to "0" as a placeholder, and the broadcast id replaces it
        /// after binding.
        /// </summary>
        private string mBroadcastId = "";
        /// <summary>
        /// Id of the live stream that this instance inserted and bound for the current broadcast.
        /// It is empty when an existing stream is reused, and OnAfterStreamStop deletes the stream
        /// only when this is non-empty.
        /// </summary>
        private string mStreamId = "";

        public List<LiveBroadcast> validBroadcasts;

        #endregion

        /// <summary>
        /// Worked out on first use from the host part of the client's authorization URI and cached.
        /// It stays null while there is no client, and later reads retry until a value is cached.
        /// </summary>
        public override string ApiDomain
        {
            get
            {
                if (String.IsNullOrEmpty(_apiDomain) && YTClient != null)
                {
                    var authUri = new Uri(YTClient.GetAuthorizationUri());
                    _apiDomain = authUri.Host;
                }
                return _apiDomain;
            }
        }

        /// <summary>
        /// Holds the text returned for the embedded prestream dialog resource, which is passed to
        /// StreamPopup2. It is fetched on first use and cached, and an empty result is fetched
        /// again on the next read.
        /// </summary>
        protected string PopupUrl
        {
            get
            {
                if (String.IsNullOrEmpty(popupUrl))
                {
                    popupUrl = QuameLix.ControlLibrary.CefControl.GetResourceFileContent(Assembly.GetAssembly(GetType()), "prestream_dialog_outputs.html", true);
                }
                return popupUrl;
            }
        }

        #region Constructor/Destructor

        /// <summary>
        /// A client with no tokens is built first, so YTClient is never null after construction.
        /// The certificate handlers are attached through the type, so they hold this instance until
        /// Dispose removes them.
        /// </summary>
        public oAuthYouTubeLive(frmYouTubeLive parent)
        {
            ResetYouTubeClient();
            mParent = parent;

            OAuthBase.VerifyCertErrorHandler2 += VerifyCertError;
            OAuthBase.ShowCertErrorHandler2 += ShowCertError;
        }

        /// <summary>
        /// The finalizer only drops the parent reference. Removing the certificate handlers happens
        /// only in Dispose.
        /// </summary>
        ~oAuthYouTubeLive()
        {
            mParent = null;
        }

        /// <summary>
        /// Removes both certificate handlers and clears the parent. Any later call that goes
        /// through mParent then fails.
        /// </summary>
        public void Dispose()
        {
            OAuthBase.ShowCertErrorHandler2 -= ShowCertError;
            OAuthBase.VerifyCertErrorHandler2 -= VerifyCertError;

            mParent = null;
        }

        #endregion

        #region Instance Properties

        /// <summary>
        /// Certificate error messages routed here are not shown to the user.
        /// </summary>
        private void ShowCertError(string message, string title, string icon)
        {
            // no-op
        }

        /// <summary>
        /// The failover flag depends on an exact, case-sensitive string match with the token
        /// endpoint, scheme included, and the method returns false for every url.
        /// </summary>
        private bool VerifyCertError(string url, HttpWebRequest request, out bool usesFailoverAuth)
        {
            // Only the token endpoint is reported as using the failover path. A certificate that
            // failed validation is never accepted, for any host.
            bool is_backup_url = url.Equals("https://accounts.google.com/o/oauth2/token");
            usesFailoverAuth = is_backup_url;
            return false;
        }

        /// <summary>
        /// The token, time and id properties are plain accessors over the fields above. RevokeToken
        /// sets them to null, not empty, and the IsNullOrEmpty checks elsewhere treat both the same
        /// way.
        /// </summary>
        public string AccessToken
        {
            get { return accessToken; }
            set { accessToken = value; }
        }

        public string RefreshToken
        {
            get { return refreshToken; }
            set { refreshToken = value; }
        }

        public string TokenExpiry
        {
            get { return expires_in; }
            set { expires_in = value; }
        }

        public string TokenIssued
        {
            get { return token_issued; }
            set { token_issued = value; }
        }

        public string VideoId
        {
            get { return mBroadcastId; }
            set { mBroadcastId = value; }
        }

        public string Title
        {
            get { return mTitle; }
            set { mTitle = value; }
        }

        public string ChannelCategory
        {
            get { return mChannelCategory; }
            set { mChannelCategory = value; }
        }

        public string Privacy
        {
            get { return mPrivacy; }
            set { mPrivacy = value; }
        }

        /// <summary>
        /// Copied from the dialog result only when the dialog returns OK. OnAfterStreamStop reads
        /// it to complete the broadcast without asking.
        /// </summary>
        internal bool AutoEndLive { get; set; }

        #endregion

        #region Instance Methods
        /// <summary>
        /// The explicit DateTime? casts pick the private overload. Otherwise two overloads would
        /// accept the null arguments.
        /// </summary>
        public void ResetYouTubeClient()
        {
            SetYouTubeClient((string)null, (string)null, (DateTime?)null, (DateTime?)null);
        }

        /// <summary>
        /// Turns Unix timestamps into dates. The expiry is issued plus expiry in the same units, so
        /// issued 1,000,000 with expiry 3,600 gives the time for 1,003,600. Without an expiry the
        /// token expires at its issue time, and without an issue time both dates stay null.
        /// </summary>
        public void SetYouTubeClient(string accessToken, string refreshToken, long? tokenIssued, long? tokenExpiry)
        {
            DateTime? dtToken_issued = null;
            DateTime? dtExpires_in = null;

            if (tokenIssued.HasValue)
            {
                dtToken_issued = Utility.UnixTimeStampToDateTime(tokenIssued.Value);
                if (tokenExpiry.HasValue)
                {
                    dtExpires_in = Utility.UnixTimeStampToDateTime(tokenIssued.Value + tokenExpiry.Value);
                }
                else
                {
                    dtExpires_in = dtToken_issued;
                }
            }
            SetYouTubeClient(accessToken, refreshToken, dtToken_issued, dtExpires_in);
        }

        /// <summary>
        /// Each call builds a new client from the app credentials, the scope list, the given tokens
        /// and dates, a "google" service hash, the "youtube" auth URI and the callback URL. State
        /// held by the previous client, such as channel details, is dropped.
        /// </summary>
        private void SetYouTubeClient(string accessToken, string refreshToken, DateTime? dtToken_issued = null, DateTime? dtExpires_in = null)
        {
            string hash = OAuthBase.GenerateServiceAPIHash("google", null);
            YTClient = new YouTubeClient(mAppName, mClientId, mClientSecret, StaticClass.YouTubeOutputScopeList, accessToken, refreshToken, dtToken_issued, dtExpires_in, "google", hash, new Uri(OAuthBase.GetServiceAPIAuthUri2("youtube")), mApiKey, StaticClass.PluginAuthCallbackUrl);
        }

        /// <summary>
        /// Buffer size is this multiplier times the max video bitrate in kbps. For example, 1.5 ×
        /// 6000 gives "9000k", and the default of zero gives "0k".
        /// </summary>
        internal decimal MaxBitrateToBufferSizeMultiplier
        {
            get;
            set;
        }

        /// <summary>
        /// When set, an audio bitrate above 1000 is taken as bits per second and divided by 1000
        /// before the bitrate table is used.
        /// </summary>
        public bool UseKbitAudioRate
        {
            get;
            set;
        }

        #endregion

        // Video Privacy
        public YouTubeClient.YouTubeVideoPrivacy GetPrivacy(string privacy)
        {
            // Maps "0" or "public" to Public and "1" or "unlisted" to Unlisted. Anything else,
            // including "private", "2", an empty string or "Public" with a capital letter, gives
            // Private. The argument must not be null because Equals is called on it.
            if (privacy.Equals("0") || privacy.Equals("public"))
            {
                return YouTubeClient.YouTubeVideoPrivacy.Public;
            }
            else if (privacy.Equals("1") || privacy.Equals("unlisted"))
            {
                return YouTubeClient.YouTubeVideoPrivacy.Unlisted;
            }
            return YouTubeClient.YouTubeVideoPrivacy.Private;
        }

        /// <summary>
        /// Clears the username and all token fields to null and replaces the client with one that
        /// has no tokens. YTClientAuthorized then reads the new client.
        /// </summary>
        public void RevokeToken()
        {
            Username = null;
            AccessToken = null;
            RefreshToken = null;
            TokenIssued = null;
            TokenExpiry = null;
            ResetYouTubeClient();
        }

        /// <summary>
        /// Always reports RTMP as available.
        /// </summary>
        public override bool CheckRtmp()
        {
            return true;
        }

        /// <summary>
        /// Captures the current in-memory tokens, times and the given username under the same keys
        /// that LoadToken reads back.
        /// </summary>
        internal ServiceProperties CreateNewAccount(string username)
        {
            var accountData = new ServiceProperties();
            accountData.SetStringProperty("access_token", accessToken);
            accountData.SetStringProperty("refresh_token", refreshToken);
            accountData.SetStringProperty("expires_in", expires_in);
            accountData.SetStringProperty("token_issued", token_issued);
            accountData.SetStringProperty("username", username);
            return accountData;
        }

        /// <summary>
        /// The port-443 check runs first, and a failure returns false without touching the stored
        /// tokens. Date strings that fail to parse become DateTime.MinValue, not null, and go to
        /// the client as real dates. If channel details cannot be loaded, RevokeToken clears
        /// everything, so a failed load never leaves half-loaded tokens behind.
        /// </summary>
        internal bool LoadToken(ServiceProperties profile)
        {
            if (!mParent.CheckPort443Int(true))
            {
                return false;
            }
            accessToken = profile.GetStringProperty("access_token");
            refreshToken = profile.GetStringProperty("refresh_token");
            expires_in = profile.GetStringProperty("expires_in");
            token_issued = profile.GetStringProperty("token_issued");
            username = profile.GetStringProperty("username");

            DateTime dtExpires_in;
            DateTime.TryParse(expires_in, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out dtExpires_in);

            DateTime dtToken_issued;
            DateTime.TryParse(token_issued, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out dtToken_issued);

            // must reinitialize the YTClient instance
            SetYouTubeClient(accessToken, refreshToken, dtToken_issued, dtExpires_in);

            var result = YTClientLoadChannelDetails();
            if (!result)
            {
                RevokeToken();
            }
            return result;
        }

        /// <summary>
        /// channelNotFound is true only when the load failed while the client still reports itself
        /// authorized, that is, the tokens work but no channel details came back.
        /// </summary>
        internal bool YTClientLoadChannelDetails(out bool channelNotFound)
        {
            channelNotFound = false;
            bool result = YTClientLoadChannelDetails();
            if (!result)
            {
                channelNotFound = YTClientAuthorized;
            }
            return result;
        }

        /// <summary>
        /// An exception from the client is logged and reported as false, so callers see the same
        /// result for a thrown error and a plain failure.
        /// </summary>
        internal bool YTClientLoadChannelDetails()
        {
            bool loadResult = false;
            try
            {
                loadResult = YTClient.LoadChannelDetails();
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "", "LoadChannelDetails failed", "retry later");
            }
            return loadResult;
        }

        internal string getUsername()
        {
            return getUsername(false);
        }

        /// <summary>
        /// Tries the profile display name, then the first email address. If both are empty and
        /// failover is asked for, it uses the channel id with a leading "UC" removed, so "UCabc"
        /// becomes "abc". Profile lookup errors are logged and swallowed, but the channel id is
        /// read outside the try.
        /// </summary>
        internal string getUsername(bool failoverChannelId)
        {
            string name = null;
            try
            {
                var person = YTClient.GetDefaultGoogleProfile();
                if (person != null)
                {
                    name = person.DisplayName;
                    if (String.IsNullOrEmpty(name) && person.Emails != null && person.Emails.Count > 0)
                    {
                        name = person.Emails[0].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteToDebugView(string.Format("GetDefaultGoogleProfile failed:\r\n{0}", ex));
                Utils.LogException(ex, "GetDefaultGoogleProfile failed", "", "");
            }

            if (String.IsNullOrEmpty(name) && failoverChannelId && !String.IsNullOrEmpty(YTClient.ChannelId))
            {
                name = Regex.Replace(YTClient.ChannelId, @"^UC", "");
            }
            return name;
        }
        /// <summary>
        /// The service exposes a single fixed channel entry.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, string> GetChannels()
        {
            return new System.Collections.Generic.Dictionary<string, string>() { { "Default", "default" } };
        }

        /// <summary>
        /// Reads whatever the current Channel holds and reports success only when both the URL and
        /// the stream name are non-empty.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            streamName = Channel.StreamName;
            rtmpUrl = Channel.RtmpUrl;
            return !String.IsNullOrEmpty(rtmpUrl) && !String.IsNullOrEmpty(streamName);
        }

        /// <summary>
        /// Checks the channel before streaming. With a saved stream key it only needs a URL and a
        /// name. On the OAuth path it loads credentials if needed and puts "0" placeholders into
        /// the channel, and OnBeforeGetBestLocationAsync replaces them with real ingest values. On
        /// success it also aligns the encoder settings with the defaults.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            if (!mParent.CheckPort443Int(true))
            {
                return false;
            }

            // The base call runs first, and then Channel is taken from the args if it differs.
            base.GetRtmp(streamArgs);
            bool success = true;
            bool create = false;
            if (Channel != streamArgs.Channel)
            {
                Channel = streamArgs.Channel;
            }

            bool hasSavedStreamKeyAuth = HasSavedStreamKeyAuth();
            if (hasSavedStreamKeyAuth)
            {
                // A saved stream key bypasses OAuth completely, so only the presence of the URL
                // and the key matters here.
                success = !String.IsNullOrEmpty(Channel.RtmpUrl) && !String.IsNullOrEmpty(Channel.StreamName);
            }
            else if (String.IsNullOrEmpty(accessToken))
            {
                // OAuth path with no access token in memory. Title, username and video id are
                // copied from the channel, and authorization is checked again after
                // LoadTokenCredentials has had a chance to fill the client.
                Title = Channel.StreamChannel;
                Username = Channel.Username;
                VideoId = Channel.GetRtmpConfig("videoId");
                success = YTClientAuthorized;
                if (!success)
                {
                    mParent.LoadTokenCredentials();
                }
                success = YTClientAuthorized;
                // Any missing URL, stream name or video id means placeholders must be written
                // below. Success then stays true even when authorization failed, because the
                // create block sets it.
                if (String.IsNullOrEmpty(Channel.RtmpUrl) || String.IsNullOrEmpty(Channel.StreamName) || String.IsNullOrEmpty(VideoId))
                {
                    create = true;
                }
                if (success)
                {
                    // When authorized, any vertical stream key saved in the channel config is
                    // cleared.
                    Channel.SetRtmpConfig("verticalStreamKey", null);
                }
            }

            // Writes "0" as the broadcast id, stream name and share link. HasSavedStreamKeyAuth
            // treats "0" as no saved key, so the next start goes through OAuth again. The args'
            // RtmpUrl gets the channel's current URL, which may be empty.
            if (create)
            {
                success = false;
                create = false;
                mBroadcastId = "0";
                streamArgs.RtmpUrl = Channel.RtmpUrl;
                streamArgs.StreamName = Channel.StreamName = "0";
                streamArgs.ShareLink = "0";
                success = true;
            }

            // A saved-key failure reports an empty stream name. Any other failure reports expired
            // or invalid auth and clears the channel password.
            if (!success)
            {
                if (hasSavedStreamKeyAuth)
                {
                    streamArgs.Exception = new ShowMessageException(mParent.GetLocalizedText("StreamNameIsEmpty"));
                }
                else
                {
                    streamArgs.Exception = new ShowMessageException(mParent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                    streamArgs.Channel.Password = null;
                }
            }
            else
            {
                // Only the first two version parts are used, so a core version of "2.9.1234" gives
                // "ProductName/2.9". The version must have at least two parts.
                string[] _coreAssemblyFileVersion = Utils.CoreAssemblyFileVersion.Split('.');
                streamArgs.FlashUserAgent = Application.ProductName + '/' + _coreAssemblyFileVersion[0] + '.' + _coreAssemblyFileVersion[1];

                // CBR, keyframe interval and, outside bandwidth tests, the audio codec always come
                // from the parent's default channel settings.
                var defaultChannel = mParent.ChannelDefaultsInt;
                Channel.CBR = defaultChannel.CBR;
                Channel.KeyInt = defaultChannel.KeyInt;
                decimal v_bitrate;
                // "6000k" parses to 6000 and sets the buffer size from the multiplier. A value
                // that does not parse counts as 0, so the buffer size becomes "0k".
                var vBitrate = Channel.MaxBitrate.Replace("k", "");
                decimal.TryParse(vBitrate, out v_bitrate);
                Channel.BufferSize = (MaxBitrateToBufferSizeMultiplier * v_bitrate).ToString("0k");

                // x264 wants the named profile "main". The hardware encoders matched by h264nv,
                // h264qs or h264vce want the numeric profile form. Each branch rewrites the other
                // form, so switching encoders converts the setting back.
                if (Regex.IsMatch(Channel.VCodec, @"x264", RegexOptions.IgnoreCase))
                {
                    Channel.CodecCommands = Channel.CodecCommands.Replace("ex:profile:77", "ex:profile:main");
                }
                else if (Regex.IsMatch(Channel.VCodec, @"h264(nv|qs|vce)", RegexOptions.IgnoreCase))
                {
                    Channel.CodecCommands = Channel.CodecCommands.Replace("ex:profile:main", "ex:profile:77");
                }

                // For every codec except those whose name contains "aver", each "ex:name:"
                // parameter is removed along with its leading ampersand. For example,
                // "a&ex:name:foo&b" becomes "a&b".
                if (!Regex.IsMatch(Channel.VCodec, @"aver", RegexOptions.IgnoreCase))
                {
                    Channel.CodecCommands = Regex.Replace(Channel.CodecCommands, @"(&?ex:name:[^&]+)", "");
                }

                // Don't set audio codec for xsplit speedtest.
                if (!streamArgs.xsplitbwtest)
                {
                    Channel.ACodec = defaultChannel.ACodec;
                }
            }

            return success;
        }

        /// <summary>
        /// A saved stream key disables automatic location selection. Otherwise it is on, except
        /// during a bandwidth test.
        /// </summary>
        public override bool IsAutoSelectLocation(StartStreamArgs streamArgs)
        {
            return HasSavedStreamKeyAuth(streamArgs.Channel) ? false : !streamArgs.xsplitbwtest;
        }

        public override void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
        {
            // Stored before any early return, so OnAfterGetBestLocationAsync still has args to
            // hand back when this method exits without doing anything.
            _streamArgs = streamArgs;

            // Bandwidth tests, copy-to-clipboard starts and a failed port-443 check, whether
            // earlier or now, leave the channel untouched. In those cases no broadcast or stream
            // is created.
            if (streamArgs.xsplitbwtest || streamArgs.CopyToClipboard || (mParent.PreviousCheck443Result.HasValue && !mParent.PreviousCheck443Result.Value) || !mParent.CheckPort443Int(false))
            {
                return;
            }

            LiveBroadcast liveBroadcast = null;
            LiveStream liveStream = null;
            String streamTitle = "";
            var suppressPrestreamDialog = streamArgs.SuppressPrestreamDialog;
            // Whether the host is already streaming. Mixer resolution and frame rate are not
            // changed while this is true.
            bool broadcasting = Convert.ToBoolean(mParent.Host.GetProperty("isstreaming"));

            Channel = streamArgs.Channel;
            // Settings are saved per YouTube channel by appending the client's channel id to the
            // service id.
            string profileId = mParent.ServiceId + YTClient.ChannelId;
            string privacy, category, description, tags, latencyPreference, title;
            bool enable360video, enableDvr, autoEndLive, alwaysUseThisInfo, enableClosedCaption;
            string ingestionType, thumbnailFilePath;
            getPrestreamParams(profileId,
                out privacy,
                out description,
                out category,
                out tags,
                out latencyPreference,
                out title,
                out enable360video,
                out enableDvr,
                out isManualTransition,
                out ingestionType,
                out autoEndLive,
                out useBackupServer,
                out alwaysUseThisInfo,
                out thumbnailFilePath,
                out enableClosedCaption);
            Privacy = privacy;
            ChannelCategory = category;
            Title = title;
            var privacyFlag = GetPrivacy(Privacy);

            // "rtmps" becomes "rtmp" for the CDN request, and any other type such as "srt" passes
            // through unchanged.
            string cdnIngestionType = ingestionType == RtmpsIngestionType ? RtmpIngestionType : ingestionType;

            // Stays true unless an existing broadcast and its stream are reused as they are. When
            // it is false, binding is skipped and mStreamId stays empty, so the stream is not
            // deleted on stop.
            bool createNewBroadcastAndLiveStream = true;
            mStreamId = "";

            popup = null;
            string originalMixerResolution = mParent.Host.GetProperty("resolution");

            string newMixerResolution = originalMixerResolution;
            // The host reports resolution as "width,height", for example "1920,1080". A value
            // without a comma or with non-numbers throws here.
            var mixRes = originalMixerResolution.Split(',');
            int mixerResWidth = Convert.ToInt32(mixRes[0]);
            int mixerResHeight = Convert.ToInt32(mixRes[1]);

            var mixerFps = Convert.ToDecimal(mParent.Host.GetProperty("framerate"));
            // Picks the supported rate nearest the mixer rate, and a tie goes to the later entry.
            // If the list held 30 and 60, a mixer rate of 50 gives 60 and 45 also gives 60.
            var closestFPS = frmYouTubeLive.SupportedFps.Aggregate((n1, n2) => Math.Abs(n1 - mixerFps) < Math.Abs(n2 - mixerFps) ? n1 : n2);
            var bIs60FPS = closestFPS >= 60;

            // Parsed with the current culture after "k" is removed, so "160k" gives 160. A value
            // that does not parse leaves 0.
            Decimal.TryParse(Channel.ABitRate.Replace("k", ""), NumberStyles.Float, NumberFormatInfo.CurrentInfo, out var abitrate);

            // For example, 160000 becomes 160.
            if (abitrate > 1000 && UseKbitAudioRate)
            {
                abitrate /= 1000;
            }

            // Rounds the audio bitrate up to a multiple of ten, so 96 becomes 100 and 128 becomes
            // 130. The bitrate table subtracts this value from its video-plus-audio totals.
            decimal abitrateRounded = Math.Ceiling(abitrate / 10) * 10;
            Decimal.TryParse(Channel.MaxBitrate.Replace("k", ""), NumberStyles.Float, NumberFormatInfo.CurrentInfo, out var maxBitrate); // in kbps
            decimal newMaxBitrate = maxBitrate;

            int[] res;
            // This first pass gives the table resolution (res[1] width, res[2] height), which
            // the stream takes where the mixer's size is not in the table. The bitrate is worked
            // out again further down, once the final resolution is known.
            newMaxBitrate = GetNewMaxBitrate(mixerResWidth, mixerResHeight, maxBitrate, abitrateRounded, false, false, closestFPS, out res);

            // A channel with its own output size keeps that size. Otherwise the stream size is
            // snapped to the table row chosen above whenever the mixer size is not exactly a row
            // size.
            if (Channel.DontUseDefaultMixerResolution)
            {
                mixerResWidth = Channel.VideoWidth;
                mixerResHeight = Channel.VideoHeight;
                newMixerResolution = mixerResWidth + "," + mixerResHeight;
            }
            else if (mixerResWidth != res[1] || mixerResHeight != res[2])
            {
                mixerResWidth = res[1];
                mixerResHeight = res[2];
                newMixerResolution = mixerResWidth + "," + mixerResHeight;
            }

            // Optional vertical padding in pixels, taken from the channel config, is subtracted
            // from the height before it is matched to a CDN resolution. For example, 1140 with 60
            // of padding gives 1080.
            var padYNeededValue = Channel.GetRtmpConfig("padYNeeded");
            int padYNeeded = 0;
            if (!string.IsNullOrEmpty(padYNeededValue))
            {
                Int32.TryParse(padYNeededValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out padYNeeded);
            }
            int mixerResHeightAdjusted = mixerResHeight;
            if (padYNeeded > 0)
            {
                mixerResHeightAdjusted = (mixerResHeight - padYNeeded);
            }

            // Set values to be used when calling YouTube live API
            var cdnResolution = System.Enum.IsDefined(typeof(YouTubeClient.LiveStreamCdnResolution), mixerResHeightAdjusted) ? (YouTubeClient.LiveStreamCdnResolution)mixerResHeightAdjusted : default(YouTubeClient.LiveStreamCdnResolution);
            // The height is cast to the CDN resolution enum only when the enum defines that
            // number, so 1080 maps only if the enum has the value 1080. An undefined height such
            // as 1000 leaves both resolution and frame rate at their enum defaults. Otherwise the
            // frame rate is 60 or 30 depending on the closest supported rate.
            var cdnFramerate = cdnResolution == default(YouTubeClient.LiveStreamCdnResolution) ? default(YouTubeClient.LiveStreamCdnFrameRate) : bIs60FPS ? YouTubeClient.LiveStreamCdnFrameRate._60fps : YouTubeClient.LiveStreamCdnFrameRate._30fps;

            StringBuilder msg = new StringBuilder();

            // Encoders whose name contains "aver" are matched case-sensitively here, and
            // resolution changes are skipped for them.
            var aVerEncoding = Channel.VCodec.Contains("aver");

            if (!YTClientAuthorized)
            {
                // Loads stored credentials into the client if it is not authorized yet. The API
                // calls below are attempted either way and are caught or report failure through
                // null results.
                mParent.LoadTokenCredentials();
            }

            mIsDefaultBroadcast = false;
            bool networkError = false;
            System.Diagnostics.Stopwatch stopWatch = null;
            // The stopwatch exists only when API timing is enabled, and watchApiCall accepts a
            // null stopwatch.
            if (LogApiTimes)
            {
                stopWatch = new Stopwatch();
            }

            if (suppressPrestreamDialog)
            {
                // With the prestream dialog suppressed, the channel's default broadcast is looked
                // up only when the parent's list-default flag is set. Its privacy then overrides
                // the saved privacy.
                if (frmYouTubeLive.YoutubeListDefaultStream)
                {
                    try
                    {
                        watchApiCall(stopWatch, "GetDefaultLiveBroadcast", () =>
                        {
                            liveBroadcast = YTClient.GetDefaultLiveBroadcast();
                            privacyFlag = GetPrivacy(liveBroadcast.Status.PrivacyStatus);
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failure of the default-broadcast lookup counts as a network error and
                        // is logged as retry-later.
                        networkError = true;
                        Utils.LogException(ex, "", "", "retry later");
                    }
                }

                bool noDefaultBroadcast = false;
                if (liveBroadcast == null)
                {
                    noDefaultBroadcast = true;
                }
                else
                {
                    // A broadcast counts as the default only when its snippet says so. A missing
                    // snippet counts as not default.
                    mIsDefaultBroadcast = liveBroadcast.Snippet?.IsDefaultBroadcast ?? false;
                    try
                    {
                        watchApiCall(stopWatch, "GetLiveStreams", () =>
                        {
                            // Looks up the stream bound to the found broadcast. An rtmp-family CDN
                            // type keeps the user's rtmp or rtmps choice, while a type such as
                            // "srt" also replaces ingestionType, so the URL is built from the
                            // stream as it exists.
                            var liveStreamIds = new[] { liveBroadcast.ContentDetails.BoundStreamId };
                            var streams = YTClient.GetLiveStreams(liveStreamIds);
                            if (streams != null)
                            {
                                liveStream = streams.ElementAtOrDefault<LiveStream>(0);

                                if (liveStream != null && (liveStream.Cdn.IngestionType != cdnIngestionType))
                                {
                                    cdnIngestionType = liveStream.Cdn.IngestionType;
                                    if (!cdnIngestionType.StartsWith(RtmpIngestionType))
                                    {
                                        ingestionType = cdnIngestionType;
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Utils.WriteToDebugView(string.Format("GetLiveStreams failed:\r\n{0}", ex));
                        Utils.LogException(ex, "GetLiveStreams failed", "", "");
                    }
                }

                // The condition is false only when the default lookup raised a network error but
                // still left a broadcast in place. In every other case a new broadcast is inserted
                // and replaces any default found above, and a stream already found stays in
                // liveStream to be bound to the new broadcast.
                if (!networkError || noDefaultBroadcast)
                {
                    // Start streaming
                    var time = DateTime.UtcNow;

                    try
                    {
                        watchApiCall(stopWatch, "InsertLiveBroadcast", () =>
                        {
                            // Starts now in UTC and is scheduled to end three hours later, with
                            // automatic transition and closed captions disabled.
                            liveBroadcast = YTClient.InsertLiveBroadcast(Title, description, time, time.AddHours(3), privacyFlag, ChannelCategory, tags, false, thumbnailFilePath: thumbnailFilePath, closedCaptionsType: "closedCaptionsDisabled");
                        });

                        if (liveBroadcast != null)
                        {
                            // The stream title is built from the mixer height and the new
                            // broadcast id. Owned streams are matched against it exactly when the
                            // optional listing is enabled.
                            streamTitle = "XSplitBroadcaster " + mixerResHeight + "p " + liveBroadcast.Id;
                            if (ListLivestreamsAfterInsertingBroadcast)
                            {
                                watchApiCall(stopWatch, "GetOwnedLiveStreams loop 1", () =>
                                {
                                    foreach (var ls in YTClient.GetOwnedLiveStreams())
                                    {
                                        if (ls.Snippet.Title.Equals(streamTitle))
                                        {
                                            liveStream = ls;
                                            break;
                                        }
                                    }
                                });
                            }

                            if (liveStream == null)
                            {
                                // Inserts a stream, with an offer to fall back from SRT to RTMPS.
                                // If the user cancels that offer, the method returns at once, and
                                // the argument's Cancel flag stops the start.
                                liveStream = insertLivestreamAndHandleInsufficientLivePermissions(ref cdnIngestionType, ref ingestionType, stopWatch, streamTitle, cdnResolution, cdnFramerate, streamArgs);
                                if (streamArgs.Cancel)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        networkError = true;
                        Utils.LogException(ex, "", "", "retry later");
                    }
                }
            }
            else
            {
                // Dialog path. The dialog is skipped for a bandwidth test, which leaves None and
                // so takes the non-OK branch below.
                _popupResult = DialogResult.None;
                bool saveChannelChanges = false;
                if (!streamArgs.xsplitbwtest && !streamArgs.SuppressPrestreamDialog)
                {
                    _popupResult = showPrestreamDialog(streamArgs, ref autoEndLive, ref category, ref description, ref enable360video, ref enableDvr, ref ingestionType, ref isManualTransition, ref latencyPreference, ref privacy, ref tags, ref title, ref useBackupServer, ref alwaysUseThisInfo, out saveChannelChanges, ref thumbnailFilePath, ref enableClosedCaption);
                }

                if (_popupResult == DialogResult.OK)
                {
                    // Values the user accepted replace the saved ones for this start, and the
                    // ingestion type is mapped again to its CDN form.
                    streamArgs.SaveChannelChanges = saveChannelChanges;
                    ChannelCategory = category;
                    Title = title;
                    Privacy = privacy;
                    privacyFlag = GetPrivacy(Privacy);
                    cdnIngestionType = ingestionType == RtmpsIngestionType ? RtmpIngestionType : ingestionType;
                    AutoEndLive = autoEndLive;

                    // The dialog reports the broadcast the user picked. An empty id or "0" means a
                    // new broadcast should be created.
                    var bcid = popup?.Id;
                    if (!String.IsNullOrEmpty(bcid) && bcid != "0")
                    {
                        var ids = new[] { bcid };
                        // Reuse existing Broadcast
                        var broadcasts = YTClient.GetLiveBroadcasts(ids);
                        if (broadcasts != null)
                        {
                            liveBroadcast = broadcasts.ElementAtOrDefault<LiveBroadcast>(0);
                        }
                    }

                    // The chosen broadcast could not be fetched and the client recorded an
                    // exception. No broadcast is created, so the method later takes the API-error
                    // path. This block only decides whether the log entry is marked as
                    // retry-later.
                    if (liveBroadcast == null && LastYtException != null)
                    {
                        var reason = GetGoogleApiExceptionReason(LastYtException as Google.GoogleApiException);
                        bool retryLater = false;
                        if (String.IsNullOrEmpty(reason))
                        {
                            var lyex = LastYtException as InvalidOperationException;
                            if (lyex != null)
                            {
                                // Among InvalidOperationExceptions, only this exact expired-token
                                // message counts as retry-later. Cancelled tasks and HTTP request
                                // failures also count.
                                retryLater = lyex.Message.Equals("The access token has expired but we can't refresh it");
                            }
                            else if (LastYtException is TaskCanceledException || LastYtException is System.Net.Http.HttpRequestException)
                            {
                                retryLater = true;
                            }
                        }
                        else
                        {
                            // Google API reasons that count as retry-later: live streaming not
                            // enabled, daily limit, backend error, insufficient live permissions
                            // and auth errors.
                            retryLater = Regex.IsMatch(reason, @"liveStreamingNotEnabled|dailyLimitExceeded|backendError|insufficientLivePermissions|authError");
                        }

                        Utils.LogException(
                                new Exception($"GetLiveBroadcasts: {bcid}", LastYtException),
                                "", "", "",
                                !retryLater);
                    }
                    else
                    {
                        // New Broadcast or Live Stream
                        if (liveBroadcast == null)
                        {
                            // Setting this local flag makes the later steps behave as on the
                            // suppressed path. They keep the original mixer resolution, use the
                            // notice keys without the "1" suffix and leave the max bitrate
                            // unchanged.
                            suppressPrestreamDialog = true;
                            newMixerResolution = originalMixerResolution;
                            Channel.StreamChannel = Title;
                            var date = DateTime.UtcNow;
                            try
                            {
                                watchApiCall(stopWatch, "InsertLiveBroadcast", () =>
                                {
                                    // The end time is the dialog's end date converted to UTC, or
                                    // the start time when the dialog gave none. Tags arrive
                                    // URL-encoded and are decoded before they are sent.
                                    liveBroadcast = YTClient.InsertLiveBroadcast(Title, description,
                                        date,
                                        popup == null || string.IsNullOrEmpty(popup.DateEnd) ?
                                        date : popup.DateEnd2.ToUniversalTime(),
                                        privacyFlag, ChannelCategory, HttpUtility.UrlDecode(tags), isManualTransition,
                                        enableDvr: enableDvr, latencyPreference: latencyPreference,
                                        projection: enable360video ? "360" : "rectangular", thumbnailFilePath: thumbnailFilePath,
                                        closedCaptionsType: enableClosedCaption ? "closedCaptionsEmbedded" : "closedCaptionsDisabled");
                                });

                                if (liveBroadcast != null)
                                {
                                    streamTitle = "XSplitBroadcaster " + mixerResHeight + "p " + liveBroadcast.Id;
                                    if (ListLivestreamsAfterInsertingBroadcast)
                                    {
                                        watchApiCall(stopWatch, "GetOwnedLiveStreams loop 2", () =>
                                        {
                                            foreach (var ls in YTClient.GetOwnedLiveStreams())
                                            {
                                                if (ls.Snippet.Title.Equals(streamTitle))
                                                {
                                                    liveStream = ls;
                                                    break;
                                                }
                                            }
                                        });
                                    }

                                    if (liveStream == null)
                                    {
                                        liveStream = insertLivestreamAndHandleInsufficientLivePermissions(ref cdnIngestionType, ref ingestionType, stopWatch, streamTitle, cdnResolution, cdnFramerate, streamArgs);
                                        if (streamArgs.Cancel)
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                networkError = true;
                                Utils.LogException(ex, "", "", "retry later");
                            }
                        }
                        else
                        {
                            // An existing broadcast was picked. A default broadcast keeps the
                            // original mixer resolution.
                            mIsDefaultBroadcast = liveBroadcast.Snippet?.IsDefaultBroadcast ?? false;
                            if (mIsDefaultBroadcast) newMixerResolution = originalMixerResolution;
                            Channel.StreamChannel = Title;
                            try
                            {
                                // Without content details there is no bound stream to fetch, so a
                                // new stream is inserted below for a non-default broadcast.
                                if (liveBroadcast.ContentDetails != null)
                                {
                                    watchApiCall(stopWatch, "GetLiveStreams", () =>
                                    {
                                        var liveStreamIds = new[] { liveBroadcast.ContentDetails.BoundStreamId };
                                        var streams = YTClient.GetLiveStreams(liveStreamIds);
                                        if (streams != null)
                                        {
                                            liveStream = streams.ElementAtOrDefault<LiveStream>(0);

                                            if (liveStream != null && (liveStream.Cdn.IngestionType != cdnIngestionType))
                                            {
                                                cdnIngestionType = liveStream.Cdn.IngestionType;
                                                if (!cdnIngestionType.StartsWith(RtmpIngestionType))
                                                {
                                                    ingestionType = cdnIngestionType;
                                                }
                                            }
                                        }
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.WriteToDebugView(string.Format("GetLiveStreams failed:\r\n{0}", ex));
                                Utils.LogException(ex, "GetLiveStreams failed", "", "");
                            }
                            mIsDefaultBroadcast = liveBroadcast.Snippet?.IsDefaultBroadcast ?? false;
                            // A non-default broadcast without a usable stream gets a new one. It
                            // is then bound and, because createNewBroadcastAndLiveStream stays
                            // true, deleted after the broadcast completes.
                            if (!mIsDefaultBroadcast && liveStream == null)
                            {
                                try
                                {
                                    streamTitle = "XSplitBroadcaster " + mixerResHeight + "p " + liveBroadcast.Id;
                                    liveStream = insertLivestreamAndHandleInsufficientLivePermissions(ref cdnIngestionType, ref ingestionType, stopWatch, streamTitle, cdnResolution, cdnFramerate, streamArgs);
                                    if (streamArgs.Cancel)
                                    {
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Utils.WriteToDebugView(string.Format("InsertLiveStream failed:\r\n{0}", ex));
                                    Utils.LogException(ex, "InsertLiveStream failed", "", "");
                                }
                            }
                            else
                            {
                                try
                                {
                                    // In case selected boadcast livestream's existing resolution is different than the default broadcast's resolution
                                    if (!mIsDefaultBroadcast)
                                    {
                                        // Matches the stream size to the resolution the existing
                                        // stream was created with, using 16:9 sizes, so "720p"
                                        // gives 1280×720. An unknown value leaves the size
                                        // unchanged, but the resolution string is still rebuilt
                                        // from it.
                                        switch (liveStream.Cdn.Resolution)
                                        {
                                            case "240p":
                                                mixerResWidth = 426;
                                                mixerResHeight = mixerResHeightAdjusted = 240;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution240p;
                                                break;
                                            case "360p":
                                                mixerResWidth = 640;
                                                mixerResHeight = mixerResHeightAdjusted = 360;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution360p;
                                                break;
                                            case "480p":
                                                mixerResWidth = 854;
                                                mixerResHeight = mixerResHeightAdjusted = 480;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution480p;
                                                break;
                                            case "720p":
                                                mixerResWidth = 1280;
                                                mixerResHeight = mixerResHeightAdjusted = 720;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution720p;
                                                break;
                                            case "1080p":
                                                mixerResWidth = 1920;
                                                mixerResHeight = mixerResHeightAdjusted = 1080;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution1080p;
                                                break;
                                            case "1440p":
                                                mixerResWidth = 2560;
                                                mixerResHeight = mixerResHeightAdjusted = 1440;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution1440p;
                                                break;
                                            case "2160p":
                                                mixerResWidth = 3840;
                                                mixerResHeight = mixerResHeightAdjusted = 2160;
                                                cdnResolution = YouTubeClient.LiveStreamCdnResolution.LiveStreamCdnResolution2160p;
                                                break;
                                            default:
                                                break;
                                        }

                                        newMixerResolution = mixerResWidth + "," + mixerResHeight;
                                    }
                                    // The existing broadcast and stream are used as they are, so
                                    // binding is skipped.
                                    createNewBroadcastAndLiveStream = false;
                                }
                                catch (Exception ex)
                                {
                                    Utils.WriteToDebugView(string.Format("liveStream.Cdn.Resolution failed:\r\n{0}", ex.ToString()));
                                    Utils.LogException(ex, @"liveStream.Cdn.Resolution failed", "", "");
                                }

                                try
                                {
                                    // Pushes the dialog values onto the reused broadcast. Tags are
                                    // split on commas with empty entries dropped, so "a,,b" gives
                                    // two tags and null tags give none. A failure here is logged
                                    // and does not stop the start.
                                    watchApiCall(stopWatch, "UpdateLiveBroadcast", () =>
                                    {
                                        var broadcastProps = new LiveBroadcastProperties()
                                        {
                                            Title = Title,
                                            Description = description,
                                            EnableDvr = enableDvr,
                                            LatencyPreference = latencyPreference,
                                            Projection = enable360video ? "360" : "rectangular",
                                            Tags = (HttpUtility.UrlDecode(tags) ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                            Category = ChannelCategory,
                                            PrivacyStatus = privacyFlag,
                                            ClosedCaptionsType = enableClosedCaption ? "closedCaptionsEmbedded" : "closedCaptionsDisabled"
                                        };
                                        YTClient.UpdateLiveBroadcast(liveBroadcast, broadcastProps, thumbnailFilePath);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    Utils.WriteToDebugView(string.Format("UpdateLiveBroadcast failed:\r\n{0}", ex));
                                    Utils.LogException(ex, "UpdateLiveBroadcast failed", "", "");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Dialog cancelled or closed without OK. If the host's resolution changed
                    // while the dialog was open, the resolution read at the start is put back,
                    // unless streaming is already running or the encoder is an "aver" one.
                    if (!mParent.Host.GetProperty("resolution").Equals(originalMixerResolution) && !broadcasting && !aVerEncoding)
                    {
                        mParent.Host.CallFunction2("setresolution", newMixerResolution = originalMixerResolution);
                        msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStageResolutionAdjusted"), mixerResHeight));
                    }
                }

                // The dialog is disposed once per start, and the field is reset so the later error
                // branch does not treat it as open.
                if (popup != null && !popup.IsDisposed)
                {
                    popup.Dispose();
                }
                popup = null;

                if (_popupResult == DialogResult.Cancel)
                {
                    // Cancelling the dialog stops the start without showing an API error.
                    streamArgs.Cancel = true;
                    return;
                }
            }

            bool apiError = false;

            // Adjustments and binding happen only when both a broadcast and a stream were
            // obtained. Otherwise the API-error branch below runs.
            if (liveBroadcast != null && liveStream != null)
            {
                // Ultra-low latency allows at most 1920×1080. A larger size such as 2560×1440 is
                // reduced and applied to the host at once, even while streaming.
                if (!String.IsNullOrEmpty(latencyPreference) && latencyPreference.Equals("ultraLow"))
                {
                    const int ultraLowLatencyWidth = 1920;
                    const int ultraLowLatencyHeight = 1080;
                    if (mixerResWidth > ultraLowLatencyWidth || mixerResHeight > ultraLowLatencyHeight)
                    {
                        mixerResWidth = ultraLowLatencyWidth;
                        mixerResHeight = ultraLowLatencyHeight;
                        newMixerResolution = "1920,1080";
                        mParent.Host.CallFunction2("setresolution", newMixerResolution);
                        mParent.Host.CallFunction2("showgrowlnotice", mParent.GetLocalizedText("msgUltraLowLatencyResolutionDownscale"), mParent.GetLocalizedText("msgAdjustmentTitle"), "info");
                    }
                }

                // Runs when the chosen stream size differs from the mixer's, or when a channel
                // with its own size gets a different size.
                if (!originalMixerResolution.Equals(newMixerResolution) || (Channel.DontUseDefaultMixerResolution && (Channel.VideoWidth != mixerResWidth || Channel.VideoHeight != mixerResHeight)))
                {
                    if (!aVerEncoding)
                    {
                        var changeStreamResolution = false;

                        int originalMixerResWidth = Convert.ToInt32(mixRes[0]);
                        int originalMixerResHeight = Convert.ToInt32(mixRes[1]);
                        // A stream larger in area than the mixer, for example 1920×1080 on a
                        // 1280×720 mixer, changes only the stream output and not the mixer.
                        if ((mixerResWidth * mixerResHeight) > originalMixerResWidth * originalMixerResHeight)
                        {
                            changeStreamResolution = true;
                        }

                        var arstTar = false;
                        if (!changeStreamResolution)
                        {
                            // Aspect ratios are compared after rounding to two places, so 1280×720
                            // gives 1.78 and 1024×768 gives 1.33. A mismatch also keeps the mixer
                            // unchanged.
                            decimal ar = Math.Round((decimal)mixerResWidth / (decimal)mixerResHeight, 2);
                            decimal ar2 = Math.Round((decimal)originalMixerResWidth / (decimal)originalMixerResHeight, 2);
                            if (ar != ar2)
                            {
                                arstTar = true;
                            }
                        }

                        // From here the channel always carries an explicit output size. The
                        // earlier flag is saved first so a size the user already set is not pushed
                        // onto the mixer.
                        bool savedDontUseDefaultMixerResolution = Channel.DontUseDefaultMixerResolution;
                        Channel.DontUseDefaultMixerResolution = true;
                        Channel.VideoWidth = mixerResWidth;
                        Channel.VideoHeight = mixerResHeight;

                        // The mixer itself is resized only when it is idle, the target is not
                        // larger, the aspect ratio matches, the size really differs and the
                        // channel did not already have its own size. Otherwise only the stream
                        // size changes and the notice says so.
                        if (!broadcasting && !changeStreamResolution && !arstTar && !originalMixerResolution.Equals(newMixerResolution) && !savedDontUseDefaultMixerResolution)
                        {
                            mParent.Host.CallFunction2("setresolution", newMixerResolution);

                            if (suppressPrestreamDialog)
                            {
                                msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStageResolutionAdjusted"), mixerResHeight));
                            }
                            else
                            {
                                msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStageResolutionAdjusted1"), mixerResHeight));
                            }
                        }
                        else
                        {
                            // A StaticClass flag selects an alternate set of message keys by
                            // adding a suffix.
                            var cmPrefix = StaticClass.RestructureMainMenuForXbc5003 ? "Xbc5003" : "";
                            if (suppressPrestreamDialog || mIsDefaultBroadcast)
                            {
                                msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStreamResolutionAdjusted" + cmPrefix), mixerResHeight));
                            }
                            else
                            {
                                msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStreamResolutionAdjusted1" + cmPrefix), mixerResHeight));
                            }
                        }
                    }
                }

                // A mixer rate not in the supported list, for example 29.97 against 30, is moved
                // to the closest supported rate unless streaming is already running.
                if (!closestFPS.Equals(mixerFps))
                {
                    // Don't change broadcasting
                    if (broadcasting)
                    {
                        msg.Append(GrowlSeparator + mParent.GetLocalizedText("msgStageFramerateNotAdjusted"));
                    }
                    else
                    {
                        mParent.Host.CallFunction2("setframerate", closestFPS);
                        Channel.Framerate = closestFPS.ToString();
                        // The frame time is in 100-nanosecond units. 10,000,000 / 30 gives 333,333
                        // and 60 gives 166,667 after rounding.
                        Channel.Frametime = ((int)Math.Round(10000000m / closestFPS)).ToString();
                        msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgStageFramerateAdjusted"), closestFPS));
                    }
                }

                // Recalculate newMaxBitrate
                newMaxBitrate = GetNewMaxBitrate(mixerResWidth, mixerResHeight, maxBitrate, abitrateRounded, false, false, closestFPS, out res);

                // The bitrate is clamped into the table band only on the dialog path for a
                // non-default broadcast. The buffer size follows the new bitrate, so 5870 with a
                // multiplier of 1.5 gives "8805k".
                if (maxBitrate != newMaxBitrate && !suppressPrestreamDialog && !mIsDefaultBroadcast)
                {
                    Channel.MaxBitrate = newMaxBitrate.ToString("0k");
                    Channel.BufferSize = (newMaxBitrate * MaxBitrateToBufferSizeMultiplier).ToString("0k");
                    msg.Append(GrowlSeparator + string.Format(mParent.GetLocalizedText("msgVideoBitrateAdjusted"), newMaxBitrate.ToString("0 kbps")));
                }

                if (msg.Length > 0)
                {
                    // The fragments were joined with a leading separator, and this removes the
                    // first one before the notice is shown.
                    msg.Remove(0, GrowlSeparator.Length);
                    mParent.Host.CallFunction2("showgrowlnotice", msg.ToString(), mParent.GetLocalizedText("msgAdjustmentTitle"), "info");
                }

                // Shows as "YouTube Live - user - title", and the title part is left out when
                // there is no title.
                Channel.DisplayName = string.Format("{0} - {1}{2}", "YouTube Live", Channel.Username, string.IsNullOrEmpty(Title) ? "" : " - " + Title);

                LiveBroadcast bindLiveBroadcast = null;
                // Only a new or newly inserted pairing is bound. A failed bind counts as an API
                // error, which cancels the start.
                if (createNewBroadcastAndLiveStream)
                {
                    try
                    {
                        watchApiCall(stopWatch, "BindLiveBroadcast", () =>
                        {
                            bindLiveBroadcast = YTClient.BindLiveBroadcast(liveBroadcast.Id, liveStream.Id);
                        });
                    }
                    catch (Exception ex)
                    {
                        networkError = true;
                        apiError = true;
                        Utils.LogException(ex, "", "", "retry later");
                    }
                }

                if (bindLiveBroadcast != null || !createNewBroadcastAndLiveStream)
                {
                    // The broadcast id is saved in the channel config, so the next GetRtmp finds a
                    // video id and does not write placeholders again.
                    Channel.SetRtmpConfig("videoId", VideoId = liveBroadcast.Id);

                    // Maintain a record of the liveStream used, and if it differed from the bound one, delete it on Stream Stop
                    mStreamId = createNewBroadcastAndLiveStream ? liveStream.Id : "";

                    var ingest = liveStream.Cdn.IngestionInfo;
                    if (cdnIngestionType == SrtIngestionType)
                    {
                        Channel.ServiceType = SrtIngestionType;
                        // For SRT the address, backup or primary, carries the passphrase and
                        // stream name in its query. The stream name is therefore left null and the
                        // delay is forced to 0.
                        streamArgs.RtmpUrl = Channel.RtmpUrl = Channel.PreferredRtmpUrl = $"{(useBackupServer ? ingest.BackupIngestionAddress : ingest.IngestionAddress)}?passphrase={ingest.Passphrase}&streamid=#!::u={ingest.StreamName}";
                        streamArgs.StreamName = Channel.StreamName = null;
                        Channel.Delay = 0;
                        Channel.SetRtmpConfig("rtmp_delay", "0");
                    }
                    else
                    {
                        // RTMPS addresses are used only when the user's choice is "rtmps".
                        // Otherwise the plain primary or backup address is used, and the stream
                        // key is stored separately.
                        streamArgs.RtmpUrl = Channel.RtmpUrl = Channel.PreferredRtmpUrl = ingestionType == RtmpsIngestionType ?
                            (useBackupServer ? ingest.RtmpsBackupIngestionAddress : ingest.RtmpsIngestionAddress) : (useBackupServer ? ingest.BackupIngestionAddress : ingest.IngestionAddress);
                        streamArgs.StreamName = Channel.StreamName = ingest.StreamName;
                    }
                    // The channel live page is shared only for a public default broadcast with a
                    // known channel id. Every other case links to the broadcast's watch page.
                    streamArgs.ShareLink = Channel.Link = mIsDefaultBroadcast && !String.IsNullOrEmpty(YTClient.ChannelId) && privacyFlag == YouTubeClient.YouTubeVideoPrivacy.Public ?
                        string.Format("https://www.youtube.com/channel/{0}/live", YTClient.ChannelId) :
                        string.Format("https://www.youtube.com/watch?v={0}", VideoId);

                    // The ingest list is replaced by a single entry named after the stream title.
                    // It uses the primary ingestion address, whatever the backup or RTMPS choice.
                    streamArgs.IngestsClear();
                    streamArgs.IngestsAdd(liveStream.Snippet.Title, ingest.IngestionAddress);

                    // The parent's monitor gets the client, broadcast id, monitor-stream flag,
                    // default flag and manual-transition flag. A missing monitor flag counts as
                    // false.
                    mParent.YTMonitor.Init(YTClient, liveBroadcast.Id, liveBroadcast.ContentDetails.MonitorStream.EnableMonitorStream ?? false, mIsDefaultBroadcast, isManualTransition);
                    // The settings used for this start are written to the channel's StreamInfo, so
                    // the next start and GetPrestreamParams read them from there.
                    setPrestreamParams(autoEndLive, Privacy, description, ChannelCategory, tags, latencyPreference, Title, ingestionType, enable360video, enableDvr, isManualTransition, useBackupServer, alwaysUseThisInfo, thumbnailFilePath, enableClosedCaption);

                    // The clone taken after all fields are filled is what
                    // OnAfterGetBestLocationAsync returns to the host.
                    _streamArgs = streamArgs.Clone();

                    if (mParent != null)
                    {
                        var mixerHost = mParent.Host;
                        // The main menu stays disabled until OnAfterGetBestLocationAsync enables
                        // it again.
                        mixerHost.CallFunction2("disable-mainmenu");

                        if (enableClosedCaption)
                        {
                            mixerHost.CallFunction2("showwarningifcaptionmanagerisinactive");
                        }
                    }
                }
            }
            else
            {
                apiError = true;
            }

            if (apiError)
            {
                if (popup == null)
                {
                    // The API error names the CDN ingestion type only when it is not plain "rtmp".
                    // The error is shown over the parent or the main form, whichever is visible.
                    mParent.ShowApiError(mParent.Visible ? (IWin32Window)mParent : (IWin32Window)mParent.Host.CallFunction2("getmainform"), LastYtException, mParent.GetLocalizedText("msgAPIError1", Resources.msgAPIError1), mParent.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, cdnIngestionType == RtmpIngestionType ? null : cdnIngestionType);
                }
                streamArgs.Cancel = true;
            }
        }

        /// <summary>
        /// With mode "prestream" and always-use set, OK is returned without a dialog, the ref
        /// values stay unchanged and no popup is created, so the caller inserts a new broadcast.
        /// Otherwise the dialog is filled from the ref values and, on OK, writes its values back.
        /// saveChannelChanges is set when any of them changed.
        /// </summary>
        internal DialogResult showPrestreamDialog(StartStreamArgs streamArgs, ref bool autoEndLive, ref string category, ref string description, ref bool enable360video, ref bool enableDvr, ref string ingestionType, ref bool isManualTransition, ref string latencyPreference, ref string privacy,
            ref string tags, ref string title, ref bool useBackupServer, ref bool alwaysUseThisInfo, out bool saveChannelChanges, ref string thumbnailFilePath, ref bool enableClosedCaption, string mode = "prestream")
        {
            saveChannelChanges = false;
            DialogResult popupResult = DialogResult.None;

            if (mode == "prestream" && alwaysUseThisInfo)
            {
                popupResult = DialogResult.OK;
            }
            else
            {
                Form topmostForm = null;
                using (new WaitCursorBackground())
                {
                    topmostForm = (Form)mParent.Host.CallFunction2("getmainform");
                    // A minimized main form is restored so the modal dialog has a visible owner.
                    if (topmostForm.WindowState == FormWindowState.Minimized)
                    {
                        topmostForm.WindowState = FormWindowState.Normal;
                    }

                    popup = new StreamPopup2(PopupUrl, mParent);
                    popup.Category = category;
                    popup.Description = description;
                    popup.Enable360Video = enable360video;
                    popup.EnableDvr = enableDvr;
                    popup.LatencyPreference = latencyPreference;
                    popup.ManualTransition = isManualTransition;
                    popup.Privacy = privacy;
                    popup.Tags = tags;
                    popup.Title = title;
                    popup.UseBackupServer = useBackupServer;
                    popup.IngestionType = ingestionType;
                    popup.AutoEndLive = autoEndLive;
                    popup.AlwaysUseThisInfo = alwaysUseThisInfo;
                    popup.Mode = mode;
                    popup.ThumbnailFile = thumbnailFilePath;
                    popup.EnableClosedCaption = enableClosedCaption;

                    int rtmpDelay;
                    var ch = streamArgs.Channel;
                    // The dialog shows a delay only when the channel delay is non-zero and the
                    // rtmp_delay config parses to a positive integer.
                    popup.HasDelay = ch.Delay != 0 && int.TryParse(ch.GetRtmpConfig("rtmp_delay"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out rtmpDelay) && rtmpDelay > 0;

                    if (QuameLix.ControlLibrary.Win32.IsWindowTopMost(topmostForm.Handle))
                    {
                        // XBC5044: need to force the pop-up window to be top-most; otherwise
                        // it'll open behind the XSplit main window and the modal dialog
                        // will seem to hang.
                        popup.TopMost = true;
                    }

                    // After Init, messages are pumped while the page's first load is still
                    // pending. The loop stops early if DoEvents returns true or the parent form
                    // becomes visible.
                    popup.Init(streamArgs);
                    while (popup.firstLoadEnd)
                    {
                        if (QuameLix.ControlLibrary.Utils.DoEvents())
                            break;
                        if (mParent.Visible) break;
                    }
                }

                // The parent form owns the dialog when it is visible. Otherwise the main form owns
                // it and is re-enabled first, because a disabled owner could not take input back
                // after the modal closes.
                if (mParent.Visible)
                {
                    popupResult = popup.ShowDialog(mParent);
                }
                else
                {
                    if (!topmostForm.Enabled)
                    {
                        topmostForm.Enabled = true;
                    }

                    popupResult = popup.ShowDialog(topmostForm);

                    if (topmostForm != null)
                    {
                        WinApi.SendMessage(topmostForm.Handle, 6u, (IntPtr)QuameLix.ControlLibrary.Utils.MakeDWord(1, 0), topmostForm.Handle); //activate main form
                    }
                }

                // Each value is compared with what the dialog returned and then replaced. Strings
                // compare by value, so null against an empty string counts as a change.
                if (popupResult == DialogResult.OK)
                {
                    if (autoEndLive != popup.AutoEndLive)
                    {
                        saveChannelChanges = true;
                    }
                    autoEndLive = popup.AutoEndLive;

                    if (category != popup.Category)
                    {
                        saveChannelChanges = true;
                    }
                    category = popup.Category;

                    if (description != popup.Description)
                    {
                        saveChannelChanges = true;
                    }
                    description = popup.Description;

                    if (enable360video != popup.Enable360Video)
                    {
                        saveChannelChanges = true;
                    }
                    enable360video = popup.Enable360Video;

                    if (enableDvr != popup.EnableDvr)
                    {
                        saveChannelChanges = true;
                    }
                    enableDvr = popup.EnableDvr;

                    // An empty ingestion type from the dialog keeps the previous choice.
                    var useRtmps = string.IsNullOrEmpty(popup.IngestionType) ? ingestionType : popup.IngestionType;
                    if (ingestionType != useRtmps)
                    {
                        saveChannelChanges = true;
                    }
                    ingestionType = useRtmps;

                    if (isManualTransition != popup.ManualTransition)
                    {
                        saveChannelChanges = true;
                    }
                    isManualTransition = popup.ManualTransition;

                    if (latencyPreference != popup.LatencyPreference)
                    {
                        saveChannelChanges = true;
                    }
                    latencyPreference = popup.LatencyPreference;

                    if (privacy != popup.Privacy)
                    {
                        saveChannelChanges = true;
                    }
                    privacy = popup.Privacy;

                    if (tags != popup.Tags)
                    {
                        saveChannelChanges = true;
                    }
                    tags = popup.Tags;

                    if (title != popup.Title)
                    {
                        saveChannelChanges = true;
                    }
                    title = popup.Title;

                    if (useBackupServer != popup.UseBackupServer)
                    {
                        saveChannelChanges = true;
                    }
                    useBackupServer = popup.UseBackupServer;

                    if (alwaysUseThisInfo != popup.AlwaysUseThisInfo)
                    {
                        saveChannelChanges = true;
                    }
                    alwaysUseThisInfo = popup.AlwaysUseThisInfo;

                    if (thumbnailFilePath != popup.ThumbnailFile)
                    {
                        saveChannelChanges = true;
                    }
                    thumbnailFilePath = popup.ThumbnailFile;

                    if (enableClosedCaption != popup.EnableClosedCaption)
                    {
                        saveChannelChanges = true;
                    }
                    enableClosedCaption = popup.EnableClosedCaption;
                }
            }
            return popupResult;
        }

        /// <summary>
        /// Stored StreamInfo JSON is returned as it is. Without it, a saved stream key or a missing
        /// authorization returns an error JSON, and otherwise the saved profile settings are
        /// serialized. The call also overwrites the isManualTransition and useBackupServer fields.
        /// </summary>
        public override string GetPrestreamParams()
        {
            if (String.IsNullOrEmpty(Channel.StreamInfo))
            {
                if (HasSavedStreamKeyAuth())
                {
                    return Utils.ToJson(new ErrorObj() { error = "Not OAuth authorized." });
                }

                if (YTClient == null || String.IsNullOrEmpty(AccessToken))
                {
                    mParent.LoadTokenCredentials();
                }

                if (!YTClientAuthorized)
                {
                    return Utils.ToJson(new ErrorObj() { error = "Not authorized." });
                }

                var profileId = mParent.ServiceId + YTClient.ChannelId;
                string privacy, category, description, tags, latencyPreference, title, ingestionType;
                string thumbnailFilePath;
                bool enable360video, enableDvr, autoEndLive, alwaysUseThisInfo, enableClosedCaption;
                try
                {
                    getPrestreamParams(profileId, out privacy, out description, out category, out tags, out latencyPreference, out title, out enable360video,
                        out enableDvr, out isManualTransition, out ingestionType, out autoEndLive, out useBackupServer, out alwaysUseThisInfo, out thumbnailFilePath, out enableClosedCaption);
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, "Error in getting YouTube Live prestream params.", null, null);
                    return Utils.ToJson(new ErrorObj() { error = ex.Message });
                }
                var param = new PrestreamParams()
                {
                    privacy = privacy,
                    description = description,
                    category = category,
                    tags = tags,
                    latencyPreference = latencyPreference,
                    title = title,
                    enable360video = enable360video,
                    enableDvr = enableDvr,
                    manualTransition = isManualTransition,
                    ingestionType = ingestionType,
                    autoEndLive = autoEndLive,
                    useBackupServer = useBackupServer,
                    alwaysUseThisInfo = alwaysUseThisInfo,
                    thumbnailFilePath = thumbnailFilePath,
                    enableClosedCaption = enableClosedCaption
                };
                return Utils.ToJson(param);
            }

            return Channel.StreamInfo;
        }

        /// <summary>
        /// A configured ingestion type overrides both sources. Without StreamInfo the settings come
        /// from profile data, and otherwise from the StreamInfo JSON. The default ingestion type
        /// differs: on the profile path the saved use-RTMPS flag picks "rtmps" or "rtmp", while on
        /// the JSON path it is "rtmps". Privacy and category then fall back to channel config.
        /// </summary>
        internal void getPrestreamParams(string profileId, out string privacy, out string description, out string category, out string tags, out string latencyPreference, out string title, out bool enable360video, out bool enableDvr, out bool manualTransition, out string ingestionType, out bool autoEndLive, out bool useBackupServer, out bool alwaysUseThisInfo, out string thumbnailFilePath, out bool enableClosedCaption)
        {
            ingestionType = StaticClass.CheckConfig("YTINGESTTYPE", "ytingesttype", (string)null);
            thumbnailFilePath = null;

            if (String.IsNullOrEmpty(Channel.StreamInfo))
            {
                // no existing stream info, revert to previously saved settings.
                privacy = mParent.GetProfileData<string>(profileId, PROFILE_DATA_PRIVACY);
                description = mParent.GetProfileData<string>(profileId, PROFILE_DATA_DESCRIPTION);
                category = mParent.GetProfileData<string>(profileId, PROFILE_DATA_CATEGORY);
                tags = mParent.GetProfileData<string>(profileId, PROFILE_DATA_TAGS);
                latencyPreference = mParent.GetProfileData<string>(profileId, PROFILE_DATA_LATENCY_PREFERENCE);
                title = mParent.GetProfileData<string>(profileId, PROFILE_DATA_TITLE);
                var backupServer = mParent.GetProfileData<string>(profileId, PROFILE_DATA_USE_BACKUP_SERVER);

                // An empty saved backup-server value falls back to the channel config. A config
                // value that is not a valid boolean counts as false.
                if (String.IsNullOrEmpty(backupServer))
                {
                    if (!bool.TryParse(Channel.GetRtmpConfig(RTMP_CONFIG_USE_BACKUP_SERVER), out useBackupServer))
                    {
                        useBackupServer = false;
                    }
                }

                else
                {
                    // Only "1" or "true" in any letter case counts as enabled.
                    useBackupServer = backupServer == "1" || backupServer.Equals("True", StringComparison.InvariantCultureIgnoreCase);
                }

                enable360video = mParent.GetProfileData<bool>(profileId, PROFILE_DATA_ENABLE_360_VIDEO);
                enableDvr = mParent.GetProfileData<bool>(profileId, PROFILE_DATA_ENABLE_DVR);
                manualTransition = mParent.GetProfileData<bool>(profileId, PROFILE_DATA_MANUAL_TRANSITION);

                if (String.IsNullOrEmpty(ingestionType))
                {
                    ingestionType = mParent.GetProfileData<string>(profileId, PROFILE_DATA_INGESTION_TYPE);
                    if (String.IsNullOrEmpty(ingestionType))
                    {
                        ingestionType = mParent.GetProfileData<bool>(profileId, PROFILE_DATA_USE_RTMPS) ? RtmpsIngestionType : RtmpIngestionType;
                    }
                }

                var autoEnd = mParent.GetProfileData<string>(profileId, PROFILE_DATA_AUTO_END_LIVE);
                // Auto-end defaults to the configured value, or true when nothing is configured,
                // whereas always-use and closed captions default to false.
                autoEndLive = string.IsNullOrEmpty(autoEnd) ? StaticClass.CheckConfig("YTAUTOENDLIVE", "ytautoendlive", true) : autoEnd == "1" || autoEnd.Equals("True", StringComparison.InvariantCultureIgnoreCase);

                var alwaysUse = mParent.GetProfileData<string>(profileId, PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO);
                alwaysUseThisInfo = !String.IsNullOrEmpty(alwaysUse) && (alwaysUse == "1" || alwaysUse.Equals("True", StringComparison.InvariantCultureIgnoreCase));

                var enableClose = mParent.GetProfileData<string>(profileId, PROFILE_DATA_ENABLE_CLOSED_CAPTION);
                enableClosedCaption = !String.IsNullOrEmpty(enableClose) && (enableClose == "1" || enableClose.Equals("True", StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // Only this path restores a thumbnail file. A malformed StreamInfo throws here and
                // is not caught in this method.
                var p = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);
                privacy = p.privacy;
                description = p.description;
                category = p.category;
                tags = p.tags;
                latencyPreference = p.latencyPreference;
                title = p.title;
                useBackupServer = p.useBackupServer;
                enable360video = p.enable360video;
                enableDvr = p.enableDvr;
                manualTransition = p.manualTransition;
                if (String.IsNullOrEmpty(ingestionType))
                {
                    ingestionType = p.ingestionType;
                    if (String.IsNullOrEmpty(ingestionType))
                    {
                        ingestionType = RtmpsIngestionType;
                    }
                }
                autoEndLive = p.autoEndLive;
                alwaysUseThisInfo = p.alwaysUseThisInfo;
                thumbnailFilePath = p.thumbnailFilePath;
                enableClosedCaption = p.enableClosedCaption;
            }

            if (string.IsNullOrEmpty(privacy))
            {
                // Channel-config privacy is stored as a code: "0" becomes public and "1" becomes
                // unlisted. Any other non-empty value becomes private, and an empty value becomes
                // public.
                privacy = Channel.GetRtmpConfig(RTMP_CONFIG_PRIVACY);
                if (string.IsNullOrEmpty(privacy))
                {
                    privacy = "public";
                }
                else
                {
                    privacy = privacy == "0" ? "public" : privacy == "1" ? "unlisted" : "private";
                }
            }

            if (string.IsNullOrEmpty(category))
            {
                category = Channel.GetRtmpConfig(RTMP_CONFIG_CHANNEL_CATEGORY);
            }
        }

        /// <summary>
        /// Shape of the StreamInfo JSON that the get and set methods share. The lowercase property
        /// names are the JSON keys, and requiredFields is set to "title".
        /// </summary>
        [Serializable]
        private class PrestreamParams
        {
            public string privacy { get; set; }

            public string description { get; set; }

            public string category { get; set; }

            public string tags { get; set; }

            public string latencyPreference { get; set; }

            public string title { get; set; }

            public bool enable360video { get; set; }

            public bool enableDvr { get; set; }

            public bool manualTransition { get; set; }

            public string ingestionType { get; set; }

            public bool autoEndLive { get; set; }

            public bool useBackupServer { get; set; }

            public bool alwaysUseThisInfo { get; set; }

            public string thumbnailFilePath { get; set; }

            public bool enableClosedCaption { get; set; }

            public string requiredFields = "title";

        }

        /// <summary>
        /// The string is stored without checks, and a malformed value only surfaces when
        /// getPrestreamParams parses it.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            Channel.StreamInfo = pparams;
            return true;
        }

        internal void setPrestreamParams(bool autoEndLive, string privacy, string description, string category, string tags, string latencyPreference, string title, string ingestionType, bool enable360video, bool enableDvr, bool manualTransition, bool useBackupServer, bool alwaysUseThisInfo, string thumbnailFilePath,
            bool enableClosedCaption)
        {
            // Overwrites any earlier StreamInfo with the values used for the current stream.
            Channel.StreamInfo = Utils.ToJson(new PrestreamParams()
            {
                privacy = privacy,
                description = description,
                category = category,
                tags = tags,
                latencyPreference = latencyPreference,
                title = title,
                useBackupServer = useBackupServer,
                enable360video = enable360video,
                enableDvr = enableDvr,
                manualTransition = manualTransition,
                ingestionType = ingestionType,
                alwaysUseThisInfo = alwaysUseThisInfo,
                autoEndLive = autoEndLive,
                thumbnailFilePath = thumbnailFilePath,
                enableClosedCaption = enableClosedCaption
            });
        }

        /// <summary>
        /// Tries the insert once, or twice for SRT. If an SRT insert fails with
        /// insufficientLivePermissions, the user may switch to RTMPS, which updates both ref types
        /// for the caller, or cancel, which sets Cancel. Any other SRT failure simply tries SRT
        /// once more.
        /// </summary>
        private LiveStream insertLivestreamAndHandleInsufficientLivePermissions(ref string cdnIngestionType, ref string ingestionType, Stopwatch stopWatch, string streamTitle, YouTubeClient.LiveStreamCdnResolution cdnResolution, YouTubeClient.LiveStreamCdnFrameRate cdnFramerate, StartStreamArgs streamArgs)
        {
            LiveStream liveStream = null;
            var isSrt = cdnIngestionType == SrtIngestionType;
            int iter = isSrt ? 2 : 1;
            // A lambda cannot capture ref parameters, so the type passed into the API call goes
            // through this local copy.
            var cdnIngestionType2 = cdnIngestionType;
            for (int i = 0; i < iter; ++i)
            {
                watchApiCall(stopWatch, "InsertLiveStream", () =>
                {
                    // A parent flag decides whether the CDN resolution is sent along with the
                    // frame rate and ingestion type.
                    liveStream = frmYouTubeLive.SetFpsInApiCall ? YTClient.InsertLiveStream(streamTitle, "Autogenerated by XSplit Broadcaster", cdnResolution, cdnFramerate, cdnIngestionType2) : YTClient.InsertLiveStream(streamTitle, "Autogenerated by XSplit Broadcaster", cdnFramerate, cdnIngestionType2);
                });
                if (liveStream != null)
                {
                    break;
                }
                var e = LastYtException;
                if (e != null && isSrt)
                {
                    var ge = e as Google.GoogleApiException;
                    if (ge != null && GetGoogleApiExceptionReason(ge) == "insufficientLivePermissions")
                    {
                        var owner = mParent.Visible ? (IWin32Window)mParent : (IWin32Window)mParent.Host.CallFunction2("getmainform");
                        if (DialogResult.OK == mParent.ShowApiError(owner, null, mParent.GetLocalizedText("msgInsufficientLivePermissionsSrtTryRtmps"), mParent.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, cdnIngestionType.ToUpper()))
                        {
                            // pressed OK - try again with RTMP/S
                            ingestionType = RtmpsIngestionType;
                            cdnIngestionType = cdnIngestionType2 = RtmpIngestionType;
                            isSrt = false;
                        }
                        else
                        {
                            streamArgs.Cancel = true;
                            break;
                        }
                    }
                }
            }
            return liveStream;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the chosen table row or the minimum
        /// value.
        /// </summary>
        internal static decimal
            GetNewMaxBitrate(int width, int height, decimal maxBitrate, decimal kbitAudioRateRounded, bool getSuggested, decimal closestFps) {
            return GetNewMaxBitrate(width, height, maxBitrate, kbitAudioRateRounded, getSuggested, false, closestFps, out var _);
        }

        /// <summary>
        /// Row columns: [0] indexes the fps table, [1] width, [2] height, [3] suggested, [4]
        /// maximum and [5] minimum total kbps. Rows are scanned from last to first, and the first
        /// row whose area fits the given size, or row 0, and whose fps requirement is met is
        /// chosen. The audio bitrate is subtracted from each value. If no row passes the fps check,
        /// the bitrate is returned unchanged with an all-zero row.
        /// </summary>
        internal static decimal
            GetNewMaxBitrate(int width, int height, decimal maxBitrate, decimal kbitAudioRateRounded, bool getSuggested, bool getMinimum, decimal closestFps, out int[] ares)
        {
            decimal newMaxBitrate = maxBitrate;

            // Both levels are copied with ToArray, so the 60 fps scaling below never changes the
            // parent's shared list.
            int[][] resTable = frmYouTubeLive.ResList.Select<List<int>, int[]>(a => a.ToArray()).ToArray();

            if (frmYouTubeLive.Allow60FpsForYouTubeLive)
            {
                for (int i = 0; i < resTable.Length; i++)
                {
                    if (frmYouTubeLive.ResListByFps[resTable[i][0]] > 30)
                    {
                        // x / 30 × 30 × FpsFactor + x equals x × (1 + FpsFactor). With a factor of
                        // 0.5, 6000 becomes 9000. This applies to rows whose fps entry is above
                        // 30.
                        resTable[i][3] = (int)(((decimal)resTable[i][3] / (decimal)30 * 30 * frmYouTubeLive.FpsFactor) + resTable[i][3]);
                        resTable[i][4] = (int)(((decimal)resTable[i][4] / (decimal)30 * 30 * frmYouTubeLive.FpsFactor) + resTable[i][4]);
                        resTable[i][5] = (int)(((decimal)resTable[i][5] / (decimal)30 * 30 * frmYouTubeLive.FpsFactor) + resTable[i][5]);
                    }
                }
            }

            ares = new int[frmYouTubeLive.ResList[0].Count];

            decimal _mixer_res = width * height;
            for (int i = resTable.Length - 1; i >= 0; i--)
            {
                int[] arrData = resTable[i];
                decimal _res = arrData[2] * arrData[1];
                // With rows in ascending size, this picks the largest row not larger in area than
                // the given size. Row 0 is accepted on area alone.
                if (_mixer_res >= _res || i == 0)
                {
                    if (closestFps >= frmYouTubeLive.ResListByFps[arrData[0]])
                    {
                        if (getSuggested)
                        {
                            newMaxBitrate = (decimal)arrData[3] - kbitAudioRateRounded;
                        }
                        else if (getMinimum)
                        {
                            newMaxBitrate = (decimal)arrData[5] - kbitAudioRateRounded;
                        }
                        else if (maxBitrate > (decimal)arrData[4] - kbitAudioRateRounded)
                        {
                            newMaxBitrate = (decimal)arrData[4] - kbitAudioRateRounded;
                        }
                        else if (maxBitrate < (decimal)arrData[5] - kbitAudioRateRounded)
                        {
                            newMaxBitrate = (decimal)arrData[5] - kbitAudioRateRounded;
                        }

                        ares = arrData;
                        break;
                    }
                }
            }

            return newMaxBitrate;
        }

        /// <summary>
        /// Shows the initiating status with the channel name before the base location search
        /// starts.
        /// </summary>
        public override void GetBestLocationAsync(Action<StartStreamArgs> asyncCallback, StartStreamArgs args)
        {
            var str = string.Format(mParent.GetLocalizedText("BroadcastStatus_InitiatingStream"), " - " + args.Channel.DisplayName);
            mParent.SetBroadcastStatusText("BroadcastStatus_GettingBestServer", str);
            base.GetBestLocationAsync(asyncCallback, args);
        }

        public override void OnGetBestLocation(BriviRa.Quamelix.AddinFramework.PingThread.GetBestLocationArgs gbla)
        {
            // The callback runs at once, so no server is measured for this service.
            gbla.Callback(gbla);
        }

        /// <summary>
        /// A bandwidth test keeps the host's own args. Otherwise the clone saved in
        /// OnBeforeGetBestLocationAsync replaces them and the main menu is enabled again.
        /// </summary>
        public override void OnAfterGetBestLocationAsync(ref StartStreamArgs streamArgs)
        {
            if (streamArgs.xsplitbwtest)
            {
                return;
            }

            streamArgs = _streamArgs;

            if (mParent != null)
            {
	            mParent.Host.CallFunction2("enable-mainmenu");
            }
        }

        /// <summary>
        /// Runs only for a non-default broadcast with a known video id and an authorized client. It
        /// fetches the broadcast, checks its lifecycle state, decides whether to complete it, and
        /// deletes the stream this instance created once the transition succeeds.
        /// </summary>
        public override void OnAfterStreamStop(StartStreamArgs streamArgs)
        {
            if (mIsDefaultBroadcast)
            {
                return; // the default broadcast cannot be updated.
            }

            if (String.IsNullOrEmpty(VideoId))
            {
                return; // no video loaded to update.
            }

            if (!YTClientAuthorized)
            {
                return; // client instance not available.
            }

            LiveBroadcastListResponse response = null;
            try
            {
                response = YTClient.ListLiveBroadcasts(VideoId);
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, string.Format("Error listing live broadcasts w/ id '{0}'", VideoId), "", "retry later");
            }

            // An error, an empty response or a null first item all end the method quietly, with
            // only debug or log output.
            if (response == null || response.Items == null || response.Items.Count == 0)
            {
                Utils.WriteToDebugView(string.Format("No live broadcasts associated w/ id '{0}'", VideoId), "devdebug");
                return;
            }

            var broadcast = response.Items[0];
            if (broadcast == null)
            {
                Utils.WriteToDebugView(string.Format("Live broadcast id '{0}' item 1 is null", VideoId), "devdebug");
                return;
            }

            var status = broadcast.Status.LifeCycleStatus;
            Utils.WriteToDebugView(string.Format("Live broadcast id '{0}' status is '{1}'", VideoId, status), "devdebug");
            // Transitions only from states matched case-insensitively by ready, live,
            // liveStarting, created, testing or testStarting. Any other state, such as complete,
            // is left alone.
            if (!Regex.IsMatch(status, @"ready|live(Starting)?|created|test(Start)?ing", RegexOptions.IgnoreCase))
            {
                Utils.WriteToDebugView(string.Format("Skipping transitioning live broadcasts '{0}'", VideoId), "devdebug");
                return;
            }

            bool transitionBroadcast = false;
            // A suppressed prestream dialog or auto-end completes at once. Otherwise the user is
            // asked, with No as the default button.
            if (streamArgs.SuppressPrestreamDialog || AutoEndLive)
            {
                transitionBroadcast = true;
            }
            else
            {
                Utils.WriteToDebugView("YouTubeLive - Prompt for YouTubeLive complete broadcast", "devdebug");

                if (!endPromptTriggered)
                {
	                endPromptTriggered = true;
	                var form = (Form)mParent.Host.CallFunction2("getmainform");
	                transitionBroadcast = (DialogResult.Yes == QuameLix.ControlLibrary.frmMessageBox.Show(form, mParent.GetLocalizedText("msgEndContinuousLiveVideo"), streamArgs.Channel.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2));
	                endPromptTriggered = false;
                }
            }

            if (transitionBroadcast)
            {
                // The broadcast is always moved to Complete, not to any other state.
                LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum transitionStatus;
                transitionStatus = LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum.Complete;
                var transitioned = false;
                try
                {
                    Utils.WriteToDebugView(string.Format("Transitioning live broadcasts id '{0}' to '{1}'...", VideoId, transitionStatus), "devdebug");
                    YTClient.TransitionLiveBroadcast(VideoId, transitionStatus);
                    transitioned = true;
                    Utils.WriteToDebugView(string.Format("Transitioning live broadcasts id '{0}' to '{1}'... Done.", VideoId, transitionStatus), "devdebug");
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, string.Format("Error transitioning live broadcast '{0}' to '{1}'", VideoId, transitionStatus), "", "retry later");
                }

                // Delete stream only if transitioned
                if (transitioned && (mStreamId.Length > 0))
                {
                    try
                    {
                        Utils.WriteToDebugView(string.Format("Deleting live stream '{0}' of live broadcasts id '{1}'...", mStreamId, VideoId), "devdebug");
                        YTClient.DeleteLiveStream(mStreamId);
                        Utils.WriteToDebugView(string.Format("Deleting live stream '{0}' of live broadcasts id '{1}'... Done.", mStreamId, VideoId), "devdebug");
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex, string.Format("Error deleting live stream '{0}' of live broadcast '{1}'", mStreamId, VideoId), "", "retry later");
                    }
                }
            }
        }

        internal static string GenerateServiceAPIHash(string code)
        {
            return OAuthBase.GenerateServiceAPIHash("google", code);
        }

        /// <summary>
        /// The last exception the current client recorded, or null when there is no client. It may
        /// come from any earlier call on that client.
        /// </summary>
        internal System.Exception LastYtException
        {
            get
            {
                if (YTClient != null)
                {
                    return YTClient.LastException;
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps the last value read, so if the client's Authorized getter throws, the previous
        /// result is returned after logging.
        /// </summary>
        private bool ytClientAuthorized;

        public bool YTClientAuthorized
        {
            get
            {
                try
                {
                    ytClientAuthorized = (YTClient != null) ? YTClient.Authorized : false;
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, "", "", "retry later");
                }
                return ytClientAuthorized;
            }
        }

        private System.Collections.Generic.IDictionary<string, string> categories;

        /// <summary>
        /// Errors are logged and the previously fetched categories are kept. With no client or no
        /// earlier data an empty dictionary is returned, never null.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, string> YTCategories
        {
            get
            {
                try
                {
                    categories = YTClient.Categories;
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, "", "", "retry later");
                }
                return categories ?? (categories = new System.Collections.Generic.Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Read from config on first use and cached for the life of the process, so later config
        /// changes are not seen.
        /// </summary>
        private static bool? logApiTimes;

        internal static bool LogApiTimes
        {
            get
            {
                if (!logApiTimes.HasValue)
                {
                    logApiTimes = StaticClass.CheckConfig("YTLLOGAPICALLTIMES", "ytllogapicalltimes", false);
                }
                return logApiTimes.Value;
            }
        }

        private static bool? listLivestreamsAfterInsertingBroadcast;

        /// <summary>
        /// Same caching as LogApiTimes. When enabled, the owned streams are searched for the stream
        /// title before a new stream is inserted.
        /// </summary>
        internal static bool ListLivestreamsAfterInsertingBroadcast
        {
            get
            {
                if (!listLivestreamsAfterInsertingBroadcast.HasValue)
                {
                    listLivestreamsAfterInsertingBroadcast = StaticClass.CheckConfig("YTLLISTLIVESTREAMSAFTERINSERTINGBROADCAST", "ytllistlivestreamsafterinsertingbroadcast", false);
                }
                return listLivestreamsAfterInsertingBroadcast.Value;
            }
        }

        /// <summary>
        /// Replaces the scope parameter with the output scope list, turning commas into spaces, so
        /// "a,b" is sent URL-encoded as "a b". Other query parameters from the client are kept.
        /// </summary>
        internal string GetAuthorizationUri()
        {
            var baseUri = new Uri(YTClient.GetAuthorizationUri());
            var uriBuilder = new UriBuilder(baseUri);
            var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
            queryString["scope"] = StaticClass.YouTubeOutputScope.Replace(',', ' ');
            uriBuilder.Query = queryString.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Delegates to the parent, and returns null once Dispose has cleared it.
        /// </summary>
        public override SocialInfo GetTokenDetails()
        {
            if (this.mParent != null)
            {
                return this.mParent.GetTokenDetails();
            }
            return null;
        }

        /// <summary>
        /// Returns the reason of the first error in a Google API exception. It returns null for a
        /// null exception or an empty error list.
        /// </summary>
        internal static string GetGoogleApiExceptionReason(Google.GoogleApiException gx)
        {
            if (gx == null)
            {
                return null;
            }
            string reason = null;
            if (gx.Error != null)
            {
                var errList = gx.Error.Errors;
                if (errList != null && errList.Count > 0)
                {
                    var error = errList[0];
                    if (error != null)
                    {
                        reason = error.Reason;
                    }
                    else
                    {
                        reason = error.Message;
                    }
                }
            }
            return reason;
        }

        /// <summary>
        /// id is the storageId JSON produced by ExchangeOAuthCodeToToken, holding a channel id and
        /// a username. Parse errors are swallowed. With both fields present it sets them on the
        /// parent's channel, loads the stored credentials and returns the access token when
        /// authorized. Every other case returns null.
        /// </summary>
        public override string GetTokenDetails3(string id)
        {
            if (HasSavedStreamKeyAuth())
            {
                return null;
            }

            if (!String.IsNullOrEmpty(id))
            {
                StorageIdObj spo = null;
                try
                {
                    spo = Utils.FromJson<StorageIdObj>(id);
                }
                catch { }

                if (mParent != null && spo != null && !String.IsNullOrEmpty(spo.username) && !String.IsNullOrEmpty(spo.channelId))
                {
                    if (mParent.Channel == null)
                    {
                        mParent.Channel = new Channel();
                    }
                    mParent.Channel.SetRtmpConfig("channel_id", spo.channelId);
                    mParent.Channel.Username = Username = spo.username;

                    mParent.LoadTokenCredentials();
                    if (YTClient.Authorized)
                    {
                        return Utils.ToJson(new XbcConfigTokenObject() { token = YTClient.AccessToken, username = spo.username, storageId = id });
                    }
                }
            }

            return null;
        }

        public override string ExchangeOAuthCodeToToken(string code)
        {
            // Trades the code for tokens, copies them into this instance and runs the parent's
            // post-auth step. A token JSON is returned only when both a username and a channel id
            // are known afterwards.
            if (!String.IsNullOrEmpty(code) && mParent != null && YTClient.Authorize(code))
            {
                AccessToken = YTClient.AccessToken;
                RefreshToken = YTClient.RefreshToken;

                if (mParent.Channel == null)
                {
                    mParent.Channel = new Channel();
                }
                mParent.postAuthProc(true);

                if (!String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(YTClient.ChannelId))
                {
                    // storageId is itself JSON with the channel id and username, the same shape
                    // GetTokenDetails3 parses back.
                    return Utils.ToJson(new XbcConfigTokenObject() { token = YTClient.AccessToken, username = Username, storageId = Utils.ToJson(new StorageIdObj() { channelId = YTClient.ChannelId, username = Username }) });
                }
            }

            return null;
        }

        [Serializable]
        private class StorageIdObj
        {
            public string channelId;
            public string username;
        }

        /// <summary>
        /// Defaults to the current Channel. A stream key counts as saved only when it is non-empty
        /// and not the "0" placeholder written by the OAuth path.
        /// </summary>
        internal bool HasSavedStreamKeyAuth(Channel channel = null)
        {
            if (channel == null) { channel = Channel; }
            if (channel == null)
            {
                return false;
            }
            if (String.IsNullOrEmpty(channel.StreamName))
            {
                return false;
            }
            return channel.StreamName != "0";
        }

        /// <summary>
        /// Times one API call when a stopwatch is given and writes the elapsed milliseconds under
        /// the label. If the action throws, the exception reaches the caller and no time is
        /// written.
        /// </summary>
        internal static Action<Stopwatch, string, Action> watchApiCall = (stopWatch, label, action) =>
        {
            if (stopWatch != null)
            {
                stopWatch.Restart();
            }
            action();
            if (stopWatch != null)
            {
                stopWatch.Stop();
                Utils.WriteToDebugView(string.Format("elapsed = {0}", stopWatch.ElapsedMilliseconds), "YTL API: " + label);
            }
        };
        public class VideoIdJson
        {
            public string id;
        }

        public class RtmpJson
        {
            public string live_publish_url;
            public string url;
        }

        public class UserInfo
        {
            public string username;
        }

        public class CategoryChannel
        {
            public int page;
            public int limit;
            public int total;
            public bool has_more;
            public System.Collections.ArrayList list;
        }

        /// <summary>
        /// Wraps a broadcast and fills Tags and Category from its video. GetVideo may record a
        /// failure in LastException without throwing, so a change in that reference is also logged
        /// as an error. Tags are joined with commas and stay null when the video has none.
        /// </summary>
        public class BroadcastObject
        {
            public LiveBroadcast Broadcast;
            public string Tags;
            public string Category;

            public BroadcastObject(LiveBroadcast broadcast, YouTubeClient client)
            {
                Broadcast = broadcast;

                Video vid = null;
                Exception ex = null;

                try
                {
                    var exBefore = client.LastException;
                    watchApiCall(LogApiTimes ? new Stopwatch() : null, "GetVideo", () =>
                    {
                        vid = client.GetVideo(Broadcast.Id);
                    });

                    if (exBefore != client.LastException)
                    {
                        ex = client.LastException;
                    }
                }
                catch (Exception aex)
                {
                    ex = aex;
                }
                if (ex != null)
                {
                    Utils.LogException(ex, "YouTubeClient.GetVideo failed", "", "");
                }

                VideoSnippet videoSnippet = null;
                if (vid != null)
                {
                    if ((videoSnippet = vid.Snippet) != null)
                    {
                        var tags = videoSnippet.Tags;
                        Tags = tags == null ? null : String.Join(",", tags.ToArray());
                        Category = videoSnippet.CategoryId;
                    }
                }
            }
        }
    }
}
