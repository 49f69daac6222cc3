/*
 * Authenticates a channel against a live-streaming API and turns the chosen live event into ingest
 * settings before a stream starts. The access token is kept both in profile data and in
 * Api.AccessToken; loadToken and LoadTokenAsync verify it and cache the user, which
 * GetUserCapabilities, LoadOwnerId and GetTeamMembership then rely on. GetRtmp runs the whole
 * chain: token and capability checks, then prestream choices from the dialog or from saved JSON,
 * then creating, updating or fetching the event under the resolved owner id, and finally filling
 * Channel with an SRT or RTMP(S) address and stream key. The owner id and team membership are
 * cached per instance, so later calls reuse them. Events created for bandwidth tests are queued
 * for DeleteBwTestEvent, and a live event can be ended on stop depending on a config flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.Quamelix.AddinFramework.Classes;
using System.Windows.Forms;
using System.Globalization;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Extensions;
using Vimeo.ApiBase;
using BriviRa.StreamingSdk;
using Utils = BriviRa.Quamelix.AddinFramework.Utils;
using Utility = BriviRa.Quamelix.AddinFramework.Utility;

namespace Vimeo
{
    public class Auth : StreamAuth
    {
        /// <summary>
        /// Host-side object that supplies localized text, profile storage, the default channel,
        /// visibility and the host's main form.
        /// </summary>
        private Props parent;
        /// <summary>
        /// Ids of events created for bandwidth tests, kept in first-in first-out order; each
        /// DeleteBwTestEvent call removes and deletes one.
        /// </summary>
        private Queue<string> bwTestEventIds = new Queue<string>();
        /// <summary>
        /// Id of the last non-test event prepared by GetRtmp; OnBeforeStreamStop ends that event
        /// and clears this field.
        /// </summary>
        private string liveEventId;
        /// <summary>
        /// Team membership keyed by API user id; an entry is fetched once and then reused for the
        /// life of this instance.
        /// </summary>
        private Dictionary<string, List<Api.Team>> teamsDictionary = new Dictionary<string, List<Api.Team>>();

        /// <summary>
        /// Profile-data keys for the saved prestream choices and the access token, read and written
        /// through getProfileData and setProfileData.
        /// </summary>
        private const string PROFILE_DATA_STREAM_TITLE = "stream_title";
        private const string PROFILE_DATA_EVENT_TITLE = "event_title";
        private const string PROFILE_DATA_EVENT_ID = "event_id";
        private const string PROFILE_DATA_ACCESS_TOKEN = "access_token";
        private const string PROFILE_DATA_INGESTION_TYPE = "ingestion_type";
        private const string PROFILE_DATA_SRT_ENCRYPTED = "srt_encrypted";
        private const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";

        /// <summary>
        /// Authenticated user, set when a token is loaded or a code is exchanged; getApiUsername,
        /// getApiUserId and LoadOwnerId read it and handle null.
        /// </summary>
        private Api.User user;

        /// <summary>
        /// JSON shape stored in Channel.StreamInfo, read back by getPrestreamParams and returned by
        /// GetPrestreamParams; requiredFields is a plain field whose initial value lists eventTitle
        /// and ingestType.
        /// </summary>
        [Serializable]
        class PrestreamParams
        {
            public string streamTitle { get; set; }
            public string eventTitle { get; set; }
            public string eventId { get; set; }
            public string ingestType { get; set; }
            public bool srtEncrypted { get; set; }
            public bool AlwaysUseThisInfo { get; set; }
            public string requiredFields = "eventTitle,ingestType";
        }

        /// <summary>
        /// Ingestion type values. GetRtmp takes its SRT branch only for SRT; RTMPS selects the
        /// rtmps link, and any other value, null included, falls back to the plain RTMP link.
        /// </summary>
        internal class IngestionTypes
        {
            internal const string SRT = "srt";
            internal const string RTMPS = "rtmps";
            internal const string RTMP = "rtmp";
        }

        /// <summary>
        /// Serialized to JSON and placed in the storageId of the object that
        /// ExchangeOAuthCodeToToken returns.
        /// </summary>
        [Serializable]
        class StorageIdObj
        {
            public string userId;

            public string username;
        }

        /// <summary>
        /// Config value read once per process because the cache is static; it defaults to true and
        /// is passed to CreateEvent and UpdateEvent.
        /// </summary>
        private static bool? _autoStopLiveEvent;
        private static bool autoStopLiveEvent
        {
            get
            {
                if (!_autoStopLiveEvent.HasValue)
                    _autoStopLiveEvent = StaticClass.CheckConfig<bool>("VIMEOAUTOSTOPLIVEEVENT", "vimeoautostopliveevent", true);
                return _autoStopLiveEvent.Value;
            }
        }

        /// <summary>
        /// Config value read once per process, default false; when true, OnBeforeStreamStop ends
        /// the current live event.
        /// </summary>
        private static bool? _autoEndLiveEventOnStop;
        private static bool autoEndLiveEventOnStop
        {
            get
            {
                if (!_autoEndLiveEventOnStop.HasValue)
                    _autoEndLiveEventOnStop = StaticClass.CheckConfig<bool>("VIMEOAUTOENDLIVEEVENTONSTOP", "vimeoautoendliveeventonstop", false);
                return _autoEndLiveEventOnStop.Value;
            }
        }

        public Auth(Props parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Only reports whether a token is held in memory; it does not verify the token against the
        /// API.
        /// </summary>
        public override bool CheckRtmp()
        {
            return HasAccessToken;
        }

        /// <summary>
        /// Prepares ingest settings for a stream start. Failures are reported through
        /// streamArgs.Exception or streamArgs.Cancel, and the method returns false; base.GetRtmp
        /// runs only on success.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // The channel from the arguments is used only when no channel was set earlier.
            if (Channel == null)
                Channel = streamArgs.Channel;

            string streamTitle = null, eventTitle = null, eventId = null, ingestionType = null;
            bool srtEncrypted = false, alwaysUseThisStreamInfo = false;

            ShowMessageException smex;
            // Runs the asynchronous token loader synchronously, then checks live capabilities; the
            // localized failure message is handed to the caller.
            if (!loadTokenAndGetUserCapabilities(out smex, true))
            {
                streamArgs.Exception = smex;
                return false;
            }

            // A bandwidth test uses only a generated title stamped with the UTC time in universal
            // sortable format; the other values stay null, so a new event is created and the RTMP
            // branch is taken.
            if (streamArgs.xsplitbwtest)
            {
                eventTitle = string.Format("XSplit bandwidth test - {0:u}", DateTime.UtcNow);
            }
            else
            {
                if (streamArgs.SuppressPrestreamDialog)
                {
                    // With the dialog suppressed, the saved choices from Channel.StreamInfo or
                    // profile data are used as they are.
                    getPrestreamParams(out streamTitle, out eventTitle, out eventId, out ingestionType, out srtEncrypted, out alwaysUseThisStreamInfo);
                }
                else
                {
                    var res = showPrestreamDialog(Channel, out streamTitle, out eventTitle, out eventId, out ingestionType, out srtEncrypted, out alwaysUseThisStreamInfo, out var saveChannelChanges, "prestream");
                    if (res != DialogResult.OK)
                    {
                        streamArgs.Cancel = true;
                        return false;
                    }

                    // Tells the caller whether any value in the dialog differed from the saved
                    // one.
                    streamArgs.SaveChannelChanges = saveChannelChanges;
                }
            }

            Api.Event evt = null;
            try
            {
                // step 1: check owner id
                LoadOwnerId(null, true);

                // An empty id or the literal "new" means a new event is created; its id is then
                // saved so the next start can reuse it.
                if (string.IsNullOrEmpty(eventId) || eventId.Equals("new"))
                // step 2a: create live event
                {
                    // The fifth argument is false only for bandwidth tests.
                    evt = Api.CreateEvent(ownerId, streamTitle, eventTitle, autoStopLiveEvent, !streamArgs.xsplitbwtest, ingestionType, srtEncrypted);

                    // save the event id (not a bandwidth test's: that event is deleted after the test)
                    if (!streamArgs.xsplitbwtest) setProfileData(PROFILE_DATA_EVENT_ID, evt.Id);
                }
                else
                {
                    // step 2b: update live event - only when title is specified
                    if (!string.IsNullOrEmpty(eventTitle))
                    {
                        evt = Api.UpdateEvent(ownerId, eventId, streamTitle, eventTitle, autoStopLiveEvent, ingestionType, srtEncrypted);
                    }
                    else
                    {
                        evt = Api.GetEvent(ownerId, eventId, ingestionType);
                    }
                }
            }
            catch (ApiException e)
            {
                // The API message is framed by two line breaks on each side before being placed
                // into the localized text.
                streamArgs.Exception = new ShowMessageException(string.Format(parent.GetLocalizedText("msgCreateEvent_APIError"), string.Format("{1}{1}{0}{1}{1}", e.Message, Environment.NewLine)));
                return false;
            }

            // step 4: return the result
            if (ingestionType == IngestionTypes.SRT)
            {
                Channel.ServiceType = "srt";

                Channel.RtmpUrl = Channel.PreferredRtmpUrl = string.Format("{0}?streamid={1}{2}", evt.srt_link, evt.stream_key, evt.srt_encryption_enabled ? string.Format("&passphrase={0}", evt.srt_passphrase) : null);
                Channel.StreamName = null;
                Channel.Delay = 0;
                Channel.SetRtmpConfig("rtmp_delay", "0");

            }
            else
            {
                Channel.ServiceType = "rtmp";
                // The RTMPS link is used only for the RTMPS type; every other non-SRT value uses
                // the plain RTMP link.
                Channel.PreferredRtmpUrl = Channel.RtmpUrl = ingestionType == IngestionTypes.RTMPS ? evt.rtmps_link : evt.rtmp_link;

                Channel.StreamName = evt.stream_key;
            }

            streamArgs.RtmpUrl = Channel.RtmpUrl;
            streamArgs.StreamName = Channel.StreamName;

            // Test events are queued for later deletion. A real event's id is kept for
            // OnBeforeStreamStop, and its clip link becomes the share link on the arguments, the
            // channel and this instance.
            if (streamArgs.xsplitbwtest)
            {
                string id = evt.Id;

                if (!string.IsNullOrEmpty(id))
                {
                    // will delete after the test
                    bwTestEventIds.Enqueue(id);
                }
            }
            else
            {
                liveEventId = evt.Id;

                streamArgs.ShareLink = Channel.Link = ShareLink = evt.streamable_clip.link;
            }

            base.GetRtmp(streamArgs);
            return true;
        }

        /// <summary>
        /// Loads the token and checks live rights, returning true only when both pass; otherwise
        /// smex holds a localized message. With async true it blocks on LoadTokenAsync; with false
        /// it uses loadToken.
        /// </summary>
        private bool loadTokenAndGetUserCapabilities(out ShowMessageException smex, bool async = true)
        {
            bool res = false;
            smex = null;

            // step 1: load token
            try
            {
                // ConfigureAwait(false) keeps the awaited continuation off the caller's
                // synchronization context while this thread blocks on GetResult.
                res = async ? LoadTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult() : loadToken();
            }
            catch (Exception ex)
            {
                string msg = Utility.GetExceptionMessages(ex);
                smex = new ShowMessageException(string.Format(parent.GetLocalizedText("msgLoadToken_APIError"), string.Format("{1}{1}{0}{1}{1}", msg, Environment.NewLine)));
                return false;
            }

            // False here means either no stored token or a token that failed verification.
            if (!res)
            {
                smex = new ShowMessageException(parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                return false;
            }

            // step 2: get capabilities
            res = GetUserCapabilities(out string errorMessage, out var hasLiveSubscription, out var canCreateLive);
            if (!res)
            {
                smex = new ShowMessageException(string.Format(parent.GetLocalizedText("msgAPIError"), string.Format("{1}{1}{0}{1}{1}", errorMessage, Environment.NewLine)));
                return false;
            }

            // A capability the API did not report is treated as false.
            var _hasLiveSubscription = hasLiveSubscription.GetValueOrDefault();
            var _canCreateLive = canCreateLive.GetValueOrDefault();

            // get error message from case 1 or 2
            if (!_hasLiveSubscription && !_canCreateLive)
            {
                smex = new ShowMessageException(parent.GetLocalizedText("UserHasNoLiveSubscriptionAndRoleCantCreateLive"));
                return false;
            }

            // The assignment inside the condition also sets res, which becomes the return value
            // once every check passes.
            if ((res = _hasLiveSubscription) == false)
            {
                // case 1: if user has no live subscription
                smex = new ShowMessageException(parent.GetLocalizedText("UserHasNoLiveSubscription"));
                return false;
            }

            // get error message from case 3
            if ((res = _canCreateLive) == false)
            {
                smex = new ShowMessageException(parent.GetLocalizedText("UserRoleCantCreateLive"));
                return false;
            }

            return res;
        }

        /// <summary>
        /// Returns the values already stored on the channel; true only when both are non-empty, so
        /// an SRT setup, whose stream name is null, yields false.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = Channel.RtmpUrl;
            streamName = Channel.StreamName;

            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }

        /// <summary>
        /// Ends the live event only when the config flag is on and GetRtmp recorded an event id;
        /// the id is cleared afterwards so the event is ended once.
        /// </summary>
        public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
        {
            if (!autoEndLiveEventOnStop || string.IsNullOrEmpty(liveEventId))
            {
                return;
            }

            LoadOwnerId(null, true);

            Api.EndEvent(ownerId, liveEventId);

            liveEventId = null;
        }

        /// <summary>
        /// Returns the prestream choices as JSON. For a saved event id it first verifies the token
        /// and refreshes the titles from the API; if verification fails, an error object is
        /// returned instead.
        /// </summary>
        public override string GetPrestreamParams()
        {
            getPrestreamParams(out var streamTitle, out var eventTitle, out var eventId, out var ingestType, out var srtEncrypted, out var alwaysUseThisInfo);
            if (string.IsNullOrEmpty(eventId))
            {
                eventId = "new";
            }

            if (!eventId.Equals("new"))
            {
                // need to verify access code first
                if (loadTokenAndGetUserCapabilities(out var smex, false))
                {
                    try
                    {
                        Api.Event evt = Api.GetEvent(ownerId, eventId, ingestType);
                        // The saved values are replaced only when the API returns the same id;
                        // encryption is refreshed only for SRT.
                        if (evt.Id == eventId)
                        {
                            streamTitle = evt.stream_title;
                            eventTitle = evt.title;

                            if (ingestType == "srt")
                                srtEncrypted = evt.srt_encryption_enabled;
                        }
                    }
                    catch (Exception e)
                    {
                        // API errors are logged and the saved values are returned unchanged.
                        Utils.LogException(e, "Error in getting event.");
                    }
                }
                else
                {
                    // Falls back to a fixed message when no exception message was produced.
                    return Utils.ToJson(new ErrorObj() { error = smex?.Message ?? "Unexpected result: Exception is null and result is 'false'." });
                }
            }

            return Utils.ToJson(new PrestreamParams() { streamTitle = streamTitle, eventTitle = eventTitle, eventId = eventId, ingestType = ingestType, srtEncrypted = srtEncrypted, AlwaysUseThisInfo = alwaysUseThisInfo });
        }

        /// <summary>
        /// Channel.StreamInfo JSON takes priority; profile data is used only when it is empty. The
        /// always-use flag is read as an object so that a missing value gives false.
        /// </summary>
        private void getPrestreamParams(out string streamTitle, out string eventTitle, out string eventId, out string ingestType, out bool srtEncrypted, out bool alwaysUseThisInfo)
        {
            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                streamTitle = getProfileData<string>(PROFILE_DATA_STREAM_TITLE);
                eventTitle = getProfileData<string>(PROFILE_DATA_EVENT_TITLE);
                eventId = getProfileData<string>(PROFILE_DATA_EVENT_ID);
                ingestType = getProfileData<string>(PROFILE_DATA_INGESTION_TYPE);
                srtEncrypted = getProfileData<bool>(PROFILE_DATA_SRT_ENCRYPTED);
                var oAlwaysUseThisInfo = getProfileData<object>(PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO);
                alwaysUseThisInfo = oAlwaysUseThisInfo != null && (bool)oAlwaysUseThisInfo;
            }
            else
            {
                var pParams = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);

                streamTitle = pParams.streamTitle;
                eventTitle = pParams.eventTitle;
                eventId = pParams.eventId;
                ingestType = pParams.ingestType;
                srtEncrypted = pParams.srtEncrypted;
                alwaysUseThisInfo = pParams.AlwaysUseThisInfo;
            }
        }

        /// <summary>
        /// Stores the caller's JSON as it is; getPrestreamParams parses it on the next read.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            Channel.StreamInfo = pparams;

            return true;
        }

        private void setPrestreamParams(string etitle, string stitle, string eingesttype, bool esrtencrypted, string eid, bool alwaysUseThisInfo)
        {
            Channel.StreamInfo = Utils.ToJson(new PrestreamParams()
            {
                eventTitle = etitle,
                streamTitle = stitle,
                ingestType = eingesttype,
                srtEncrypted = esrtencrypted,
                eventId = eid,
                AlwaysUseThisInfo = alwaysUseThisInfo
            });
        }

        /// <summary>
        /// Shows the prestream dialog, or skips it when the saved always-use flag is set in
        /// prestream mode, and returns the chosen values with the dialog result. Accepted values
        /// are saved to Channel.StreamInfo, and saveChannelChanges reports whether any of them
        /// changed.
        /// </summary>
        internal DialogResult showPrestreamDialog(Channel channel, out string streamTitle, out string eventTitle, out string eventId, out string ingestionType, out bool srtEncrypted, out bool alwaysUseThisStreamInfo, out bool saveChannelChanges, string mode = "prestream")
        {
            // get existing values
            string stitle, etitle, eid, eingesttype;
            bool esrtencrypted, alwaysUseThisInfo;

            saveChannelChanges = false;

            getPrestreamParams(out stitle, out etitle, out eid, out eingesttype, out esrtencrypted, out alwaysUseThisInfo);

            // init the dialog window
            DialogResult dr = DialogResult.None;

            // When skipped, the result is OK with the saved values and the event title is not
            // cleared, so GetRtmp updates the event whenever a title is saved.
            if (mode == "prestream" && alwaysUseThisInfo)
            {
                dr = DialogResult.OK;
            }
            else
            {
                using (new WaitCursorBackground())
                {
                    // The host's main form owns the dialog when the parent is hidden; it is
                    // restored from the minimized state before use.
                    var iw = (Form)parent.Host.CallFunction2("getmainform");

                    if (iw.WindowState == FormWindowState.Minimized)
                    {
                        iw.WindowState = FormWindowState.Normal;
                    }

                    StreamPopup popup = null;
                    try
                    {
                        // The popup is built and filled on the main form's UI thread.
                        iw.InvokeIfRequired(() =>
                        {
                            popup = new StreamPopup(parent);

                            popup.StreamTitle = stitle;
                            popup.EventTitle = etitle;
                            popup.EventId = eid;
                            popup.IngestionType = eingesttype;
                            // A delay counts only when the channel delay is non-zero and the
                            // rtmp_delay config parses as a positive integer in invariant format.
                            popup.HasDelay = channel.Delay != 0 && int.TryParse(channel.GetRtmpConfig("rtmp_delay"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var rtmpDelay) && rtmpDelay > 0;
                            popup.Mode = mode;
                            popup.AlwaysUseThisInfo = alwaysUseThisInfo;

                            if (Win32.IsWindowTopMost(iw.Handle))
                            {
                                popup.TopMost = true;
                            }

                            popup.Init();
                        });

                        // Wait until first load is complete when dialog is hidden and after the Stream button is clicked that will initiate the Stream dialog to show
                        while (popup.firstLoadEnd)
                        {
                            if (QuameLix.ControlLibrary.Utils.DoEvents())
                            {
                                break;
                            }
                            else if (parent.Visible)
                            {
                                break;
                            }
                        }

                        // The dialog's owner is the parent when visible; otherwise it is the main
                        // form, which is enabled first and afterwards sent WM_ACTIVATE built from
                        // MakeDWord(1, 0).
                        if (parent.Visible)
                        {
                            dr = popup.ShowDialog(parent);
                        }
                        else
                        {
                            iw.InvokeIfRequired(() =>
                            {
                                if (!iw.Enabled) iw.Enabled = true;

                                dr = popup.ShowDialog(iw);

                                if (iw != null)
                                {
                                    WinApi.SendMessage(iw.Handle, (uint)Win32.Message.WM_ACTIVATE, (IntPtr)QuameLix.ControlLibrary.Utils.MakeDWord(1, 0), iw.Handle);
                                }
                            });
                        }

                        // Each field that differs from the saved value marks the channel as
                        // changed before the new value is taken.
                        if (dr == DialogResult.OK)
                        {
                            if (stitle != popup.StreamTitle) saveChannelChanges = true;
                            stitle = popup.StreamTitle;

                            if (etitle != popup.EventTitle) saveChannelChanges = true;
                            etitle = popup.EventTitle;

                            if (eid != popup.EventId) saveChannelChanges = true;
                            eid = popup.EventId;

                            if (eingesttype != popup.IngestionType) saveChannelChanges = true;
                            eingesttype = popup.IngestionType;

                            if (!esrtencrypted.Equals(popup.SrtEncrypted)) saveChannelChanges = true;
                            esrtencrypted = popup.SrtEncrypted;

                            if (!alwaysUseThisInfo.Equals(popup.AlwaysUseThisInfo)) saveChannelChanges = true;
                            alwaysUseThisInfo = popup.AlwaysUseThisInfo;

                            // step 3: set prestream params
                            setPrestreamParams(etitle, stitle, eingesttype, esrtencrypted, eid, alwaysUseThisInfo);

                            // step 3.1: clear title, if event id is ok and original title hasn't changed
                            if (!eid.Equals("new") && !(eingesttype == IngestionTypes.SRT && string.IsNullOrEmpty(popup.SrtLink)) && esrtencrypted == !string.IsNullOrEmpty(popup.SrtPassphrase) && etitle.Equals(popup.OriginalEventTitle) && stitle.Equals(popup.OriginalStreamTitle))
                            {
                                etitle = null;
                            }
                        }
                    }
                    finally
                    {
                        // Disposed in every path, including a failure while the dialog is shown.
                        popup?.Dispose();
                    }
                }
            }

            // step 4: return the results
            streamTitle = stitle;
            eventTitle = etitle;
            eventId = eid;
            ingestionType = eingesttype;
            srtEncrypted = esrtencrypted;
            alwaysUseThisStreamInfo = alwaysUseThisInfo;

            return dr;
        }

        /// <summary>
        /// Both profile helpers use parent.ProfileId2 when no profile id is given.
        /// </summary>
        private T getProfileData<T>(string name, string profileId = null) => parent.GetProfileData<T>(string.IsNullOrEmpty(profileId) ? parent.ProfileId2 : profileId, name);

        private void setProfileData(string name, object value, string profileId = null) => parent.SetProfileData(string.IsNullOrEmpty(profileId) ? parent.ProfileId2 : profileId, name, value);

        /// <summary>
        /// Backed by Api.AccessToken, so every Api call made after setting it uses the same token.
        /// </summary>
        private string accessToken
        {
            get => Api.AccessToken;
            set => Api.AccessToken = value;
        }

        /// <summary>
        /// Returns false without touching the token when isAdding is set. Otherwise it loads the
        /// stored token, verifies it, and on success caches the user and username.
        /// </summary>
        internal async Task<bool> LoadTokenAsync(bool isAdding = false)
        {
            if (isAdding)
            {
                return false;
            }

            accessToken = getProfileData<string>(PROFILE_DATA_ACCESS_TOKEN);

            if (!HasAccessToken)
            {
                return false;
            }

            bool res = await Api.VerifyAccessTokenAsync().ConfigureAwait(false);

            if (res)
            {
                user = Api.GetUser();

                Username = getApiUsername();
            }

            return res;
        }

        /// <summary>
        /// Synchronous counterpart of LoadTokenAsync, with the same steps and results.
        /// </summary>
        private bool loadToken()
        {
            accessToken = getProfileData<string>(PROFILE_DATA_ACCESS_TOKEN);

            if (!HasAccessToken)
            {
                return false;
            }

            bool res = Api.VerifyAccessToken();

            if (res)
            {
                // step 1: get user
                user = Api.GetUser();

                // step 2: update the username

                Username = getApiUsername();
            }
            return res;
        }

        private string getApiUsername() => user?.GetUsername();

        /// <summary>
        /// Runs the external authorization flow with this instance and the parent; the result comes
        /// back through the out argument.
        /// </summary>
        internal bool Authorize()
        {
            bool authResult;
            using (ExternalAuth extAuth = new ExternalAuth())
            {
                extAuth.DoAuthProc(this, parent, out authResult);
            }
            return authResult;
        }

        /// <summary>
        /// Only a string starting with "{" is parsed as an OAuth result; a code triggers the token
        /// exchange, an error is shown, and any other input returns false.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            if (param.StartsWith("{"))
            {
                OAuthResultXbcBeta oAuthResult = Utils.FromJson<OAuthResultXbcBeta>(param);

                if (!string.IsNullOrEmpty(oAuthResult.code))
                {
                    ExchangeOAuthCodeToToken(oAuthResult.code);
                    return true;
                }
                else
                {
                    parent.ShowError(oAuthResult != null && !string.IsNullOrEmpty(oAuthResult.error) ? oAuthResult.error : parent.GetLocalizedText("msgAPIError"));
                }
            }

            return false;
        }

        /// <summary>
        /// Exchanges the code for a token, stores it in Api and in the profile, loads the user and
        /// aligns the channel username. The returned JSON holds the token, username and a storage
        /// id, but only when the user has both a name and an id; otherwise null is returned even
        /// though the token was saved.
        /// </summary>
        public override string ExchangeOAuthCodeToToken(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            string accessToken = Api.GetAccessToken(code).AccessToken;
            this.accessToken = accessToken;

            // step 1: get user
            user = Api.GetUser();

            // step 2: ensure username and channel
            ensureChannelAndUsername();

            // step 3: save token and username data
            setProfileData(PROFILE_DATA_ACCESS_TOKEN, accessToken);

            // step 4: return the xbc data in json format
            return user != null && !string.IsNullOrEmpty(user.name) && !string.IsNullOrEmpty(user.Id) ? Utils.ToJson(new XbcConfigTokenObject()
            {
                token = this.accessToken,

                username = Username = user.GetUsername(),

                storageId = Utils.ToJson(new StorageIdObj() { userId = user.Id, username = Username })
            }) : null;
        }

        /// <summary>
        /// Extends the base channel list with one entry per team, keyed by team name and role and
        /// mapped to the team owner's id. An API error is shown, and the base entries are still
        /// returned.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            var dic = base.GetChannels();

            if (HasAccessToken)
            {
                ensureChannelAndUsername();

                List<Api.Team> teams = null;
                try
                {
                    teams = GetTeamMembership();
                }
                catch (ApiException e)
                {
                    parent.ShowError(string.Format(parent.GetLocalizedText("msgAPIError"), string.Format("{1}{1}{0}{1}{1}", e.Message, Environment.NewLine)));
                }

                teams?.ForEach(t =>
                {
                    dic[t.GetTeamNameAndRole()] = t.team_data.owner_id.ToString();
                });
            }

            return dic;
        }

        /// <summary>
        /// Ensures a channel exists, creating one on the parent from a clone of the defaults when
        /// needed, then makes the channel username and this.Username match the API username.
        /// </summary>
        private void ensureChannelAndUsername()
        {
            if (Channel == null)
                Channel = parent.Channel ?? (parent.Channel = parent.ChannelDefaultsInt.Clone());

            // in case it has changed
            var channel_username = Channel.Username;

            string username = null;
            // When the channel username is empty, short-circuiting skips the assignment, so
            // username stays null and the API username is fetched on the right of ??.
            if ((string.IsNullOrEmpty(channel_username) || !channel_username.Equals(username = getApiUsername())))
            {
                channel_username = Channel.Username = username ?? getApiUsername();
            }

            // default channel username will be same with Username
            if (string.IsNullOrEmpty(this.Username) || !this.Username.Equals(channel_username))
            {
                this.Username = channel_username;
            }
        }

        /// <summary>
        /// Clears the in-memory and stored token and the username; the cached user, owner id and
        /// team data stay in place.
        /// </summary>
        internal void Deauthorize()
        {
            accessToken = Username = null;
            setProfileData(PROFILE_DATA_ACCESS_TOKEN, null);
        }

        /// <summary>
        /// Checks only for null, so an empty string still counts as a token.
        /// </summary>
        public bool HasAccessToken => accessToken != null;

        /// <summary>
        /// Deletes the oldest queued test event, if any, under the owner id resolved with errors
        /// thrown.
        /// </summary>
        internal void DeleteBwTestEvent()
        {
            if (bwTestEventIds.Count > 0)
            {
                string id = bwTestEventIds.Dequeue();

                if (!string.IsNullOrEmpty(id))
                {
                    LoadOwnerId(null, true);

                    Api.DeleteEvent(ownerId, id);
                }
            }
        }

        /// <summary>
        /// Returns the cached team list for the current user, fetching and storing it on first use.
        /// </summary>
        internal List<Api.Team> GetTeamMembership()
        {
            string apiUserId = getApiUserId();

            // each new request contains new guid
            // use the previous data, if exists. Only update if it does not exist.

            List<Api.Team> teams = null;
            if (teamsDictionary.Count == 0 || !teamsDictionary.TryGetValue(apiUserId, out teams))
            {
                teams = teamsDictionary[apiUserId] = Api.GetTeamMembership(apiUserId);
            }

            return teams;
        }

        private string getApiUserId()
        {
            Api.WriteToDebug("getApiUserId: user = " + user);
            return user?.Id;
        }

        /// <summary>
        /// Lists the owner's events; a failure to resolve the owner is returned as an Events object
        /// carrying the error text rather than thrown.
        /// </summary>
        internal Api.Events GetAllEvents()
        {
            try
            {
                LoadOwnerId(null, true);
            }
            catch (ApiException e)
            {
                // ignore "Requested resource does not exist" error
                // or non-success status code returned
                return new Api.Events() { error = e.Message };
            }

            return Api.GetAllEvents(ownerId);
        }

        /// <summary>
        /// Owner id stored in the channel's RTMP config under this key; the cached field is
        /// replaced only by LoadOwnerId when empty or by SaveOwnerId.
        /// </summary>
        private const string RTMP_CONFIG_OWNER_ID = "owner_id";
        private string ownerId;

        /// <summary>
        /// Resolves the owner id in this order: cached value, channel RTMP config, the user itself
        /// when StreamChannel equals the user's name or username, then a matching team. It stays
        /// null if none match, and the result is cached.
        /// </summary>
        internal string LoadOwnerId(Channel channel = null, bool throwException = false)
        {
            if (string.IsNullOrEmpty(ownerId))
            {
                // get it from rtmp_config
                if (Channel == null)
                {
                    // Channel falls back to the argument, then to the parent's channel.
                    Channel = channel;

                    if (Channel == null && parent != null)
                    {
                        Channel = parent.Channel;
                    }
                }

                ownerId = Channel.GetRtmpConfig(RTMP_CONFIG_OWNER_ID);

                if (string.IsNullOrEmpty(ownerId) && user != null)
                {
                    string apiUsername = user.GetUsername();

                    // fetch it from user info using the stream channel
                    // 1. check if stream channel is equal to api username (@) 
                    //    OR api name (old type w/o @).
                    // 
                    // 2. if FALSE, retrieve all teams of the api user
                    //       and compare the team name or owner name with stream channel
                    if (Channel.StreamChannel == user.name || Channel.StreamChannel == apiUsername)
                    {
                        ownerId = user.Id;
                    }
                    else
                    {
                        List<Api.Team> teams = null;
                        try
                        {
                            teams = GetTeamMembership();
                        }
                        catch (ApiException e)
                        {
                            if (throwException)
                            {
                                throw;
                            }
                            else
                            {
                                Utils.LogException(e, "Error in getting team membership info.", "", "Upload log and send to Support.");
                            }
                        }

                        // A team matches when its name-and-role text equals StreamChannel or when
                        // StreamChannel starts with the owner's name, e.g. owner "Team A" matches
                        // "Team A (editor)"; the first match in list order wins.
                        Api.Team t = teams != null && teams.Count > 0 ? teams.Find(x => x.GetTeamNameAndRole() == Channel.StreamChannel || Channel.StreamChannel.StartsWith(x.owner.name)) : null;
                        ownerId = t == null ? null : t.team_data.owner_id.ToString();
                    }
                }
            }

            return ownerId;
        }

        /// <summary>
        /// Writes the id to the channel config and replaces the cached value, so LoadOwnerId
        /// returns it directly.
        /// </summary>
        internal void SaveOwnerId(Channel channel, string ownerId)
        {
            channel.SetRtmpConfig(RTMP_CONFIG_OWNER_ID, ownerId);
            this.ownerId = ownerId;
        }

        /// <summary>
        /// Reports the owner's live subscription and whether a team owned by that id allows live
        /// creation. An owner lookup error is kept as errorMessage but does not stop the method;
        /// with no owner id, false is returned.
        /// </summary>
        internal bool GetUserCapabilities(out string errorMessage, out bool? hasLiveSubscription, out bool? canCreateLive)
        {
            errorMessage = null;
            hasLiveSubscription = null;
            canCreateLive = null;

            if (!HasAccessToken)
                return false;

            try
            {
                LoadOwnerId(null, true);
            }
            catch (ApiException e)
            {
                // ignore "Requested resource does not exist" error
                // or non-success status code returned
                errorMessage = e.Message;
            }

            bool res = false;

            if (!string.IsNullOrEmpty(ownerId))
            {
                // This local shadows the field and holds the owner's account, not necessarily the
                // signed-in user.
                Api.User user = Api.GetUser(ownerId);

                res = user.IsSuccessful;
                if (!res)
                {
                    errorMessage = user.ErrorMessage;
                    return false;
                }

                // check if user has live capability
                var caps = user.capabilities;
                if (caps != null)
                {
                    hasLiveSubscription = caps.hasLiveSubscription;
                }

                // check if the user is owner of the existing team uploads
                canCreateLive = GetTeamMembership().Exists(t => t.team_data.owner_id.ToString() == ownerId && t.CanCreateLive);
            }

            return res;
        }
    }
}
