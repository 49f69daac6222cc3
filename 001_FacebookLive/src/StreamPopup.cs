/*
 * Hosts an embedded browser dialog for setting up live videos and links its page scripts to the
 * host and the remote API. The page calls in through ProcessJSCall with a method name and a
 * query-string parameter. C# answers by pushing JSON or query strings back through
 * ProcessJSCallback. The first page load seeds the page with the encoded broadcast parameters in
 * _pbparams, which later calls read and change. In prestream mode the dialog ends by closing with
 * OK or Cancel. In manage mode it saves or deletes scheduled videos in place and reports each one
 * through the LiveVideoSaved and LiveVideoDeleted events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using QuameLix.ControlLibrary;
using System.Threading;
using QuameLix.ControlLibrary.Extensions;
using System.Linq;
using CefCOMLib;
using BriviRa.Quamelix.AddinFramework;
using FacebookLive.ApiBase;
using QuameLix.CommonUtils;
using QuameLix.Localization;
using QuameLix.Localization.Extensions;
using QuameLix.Localization.Localize;
using Utils = QuameLix.ControlLibrary.Utils;
using Utility = FacebookLive.ApiBase.Utility;

namespace FacebookLive
{
    public sealed partial class StreamPopup : CefForm
    {
        #region Public
        /// <summary>
        /// Wraps every lookup reply so the page always gets an object of the form {"value": ...,
        /// "err": ...}; an empty search gives {"value":{},"err":null}.
        /// </summary>
        private class CallbackJson
        {
            /// <summary>
            /// Used to return the array of values used to search
            /// </summary>
            public object value { get; set; }
            /// <summary>
            /// Used to return if the search has an error
            /// </summary>
            public bool? err { get; set; }
        }

        /// <summary>
        /// Pairs a MIME type with base64 data so SetFbLiveImageJs can build a data URI of the form
        /// "data:&lt;mime&gt;;base64,&lt;data&gt;".
        /// </summary>
        private class FbLiveImage
        {
            public string MimeType { get; set; }
            public string Base64String { get; set; }
        }

        /// <summary>
        /// Carries only VideoId for deletions, while saves fill Json and LiveVideo so a listener
        /// can forward the JSON straight to its own page.
        /// </summary>
        public class LiveVideoEventArgs : EventArgs
        {
            public string VideoId { get; set; }
            /// <summary>
            /// Holds the same serialized parameters that were sent to this dialog's page with
            /// "set-facebook-live-details".
            /// </summary>
            public string Json { get; set; }
            public LiveVideo LiveVideo { get; set; }
        }

        /// <summary>
        /// Only stores its inputs; the page is not loaded until Init calls Navigate, so OnLoadEnd
        /// and every JS call run after all these fields are set.
        /// </summary>
        public StreamPopup(string url, ChannelProps parent, PreBroadcastParams pbparams,
            List<LiveVideo> liveVideos, string postAs2, string postAsLabel)
        {
            InitializeComponent();
            // Skips all host access when the forms designer builds the form, since no parent or
            // host exists there.
            if (DesignMode)
                return;
            this._url = url;
            // The later lines use this cast result without a null check, so the parent passed in
            // must be a FacebookLiveProps.
            this._parent = parent as FacebookLiveProps;
            this._auth = _parent.oauth;
            this._mode = pbparams.mode;
            // Only prestream mode asks the host for the mixer rectangle; the rectangle is later
            // passed to CenterToArea after load and after each resize.
            this._parentRect = (_mode == MODE_PRESTREAM)
                // only get the mixer rect size for prestream
                ? (Rectangle)_parent.Host.CallFunction2("GetMixerRect") 
                : Rectangle.Empty;
            this._pbparams = pbparams;
            this._liveVideos = liveVideos;
            this._postAs2 = postAs2;
            this._postAsLabel = postAsLabel;

            // Enable dev debug
            DevDebug = Api.ShowDebugMessages;
        }

        /// <summary>
        /// Positions this <see cref="StreamPopup" /> to the parent form
        /// </summary>
        public void CenterToArea(Rectangle area)
        {
            // Centers the form on its Owner, so the owner set when the dialog is shown decides
            // where it lands.
            Utils.CenterToOwner(this.Owner, this);
        }

        /// <summary>
        /// Call this method right after the constructor
        /// </summary>
        /// <param name="args"><see cref="StartStreamArgs" /> which will be used to adjust appearance</param>
        internal void Init(StartStreamArgs args)
        {
            // Sets the starting client area to 605 by 503, which replaces the 284 by 262 from
            // InitializeComponent before the page loads.
            SetInitSize(605, 503);
            // Args is stored before navigation because later page calls use it, for example
            // close-dialog sets args.Cancel.
            this.args = args;
            this.Navigate();
        }
        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            // When scaling is on, the base class sizes the form; when it is off, the client area
            // is set to the exact given pixels.
            if (doScaling)
            {
                base.SetInitSize(clientWidth, clientHeight);
            }
            else
            {
                this.ClientSize = new Size(clientWidth, clientHeight);
            }
        }

        protected override void SetZoomLevel(ICefBrowser cef)
        {
            // Without scaling the browser keeps its default zoom, which matches the fixed pixel
            // size set in SetInitSize.
            if (doScaling)
            {
                base.SetZoomLevel(cef);
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Runs once per dialog, guarded by firstLoadEnd, and fills the page in a fixed order:
        /// game-tag visibility, language strings, then the full parameter set through
        /// "show-prestream-dialog". Each Obj dictionary maps an id to a display name for one
        /// comma-separated id field. The Obj dictionaries are cleared before they are rebuilt, so
        /// data left from an earlier state never reaches the page.
        /// </summary>
        protected override void OnLoadEnd(Overlay o, string url)
        {
            base.OnLoadEnd(o, url);

            // Only do these code once
            if (!firstLoadEnd)
                return;

            // Sends "value=1" or "value=0" so the page can show or hide the game tag field.
            ProcessJSCallback("set-video-game-visibility", String.Format("value={0}", FacebookLiveProps.ShowVideoGameTag ? 1 : 0));
            string channelName = "prestream_dialog_chrome";

            string locale = Localizer.CultureJS;
            // Asks the host for the language resources of the named channel in the current
            // culture; the page gets them with the name and code, each escaped as a query-string
            // value.
            string resources = (string)_parent.Host.CallFunction2("getlanguage", channelName, locale);
            ProcessJSCallback("set-language-file",String.Format("value={0}&name={1}&code={2}",
                Utils.SafeEscapeDataString(resources), 
                Utils.SafeEscapeDataString(channelName),
                Utils.SafeEscapeDataString(locale)), DevDebug);

            // "%" becomes "%25" before JS-encoding and escaping. For example "50% off" first
            // becomes "50%25 off", so a literal percent sign still survives the page's decoding as
            // a plain "%".
            if (!String.IsNullOrEmpty(_pbparams.title))
                _pbparams.title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(_pbparams.title.Replace("%", "%25")));
            if (!String.IsNullOrEmpty(_pbparams.description))
                _pbparams.description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(_pbparams.description.Replace("%", "%25")));
            // Keeps the unencoded game name, because the game lookup below must match dictionary
            // values against the name as typed, not its escaped form.
            var rawVideogame = _pbparams.videogame;
            if (!String.IsNullOrEmpty(_pbparams.videogame))
                _pbparams.videogame = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(_pbparams.videogame.Replace("%", "%25")));

            // add the checkin data
            _pbparams.checkinObj.Clear();
            if (!String.IsNullOrEmpty(_pbparams.checkin))
            {
                // Resolves the stored check-in id to an id and name; if the lookup returns null,
                // checkinObj stays empty.
                var checkins = _auth.SearchById(_pbparams.checkin, "checkin");
                if (checkins != null)
                    _pbparams.checkinObj.Add(checkins.id, HttpUtility.JavaScriptStringEncode(checkins.name));
            }

            // add the tags data
            _pbparams.tagsObj.Clear();
            if (!String.IsNullOrEmpty(_pbparams.tags))
            {
                // Tags are a comma-separated id list; empty items such as those from "1,,2" are
                // dropped before each id is looked up.
                foreach (var id in _pbparams.tags.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var tags = _auth.SearchById(id, "tag");
                    if (tags != null)
                        _pbparams.tagsObj.Add(tags.id, HttpUtility.JavaScriptStringEncode(tags.name.Replace(",", "&#44;")));
                }
            }

            // add the game tags data
            _pbparams.videogameObj.Clear();
            if (!String.IsNullOrEmpty(rawVideogame))
            {
                // The delegate swaps in the returned dictionary and picks the first key whose
                // value equals the raw game name; with no match, FirstOrDefault gives a default
                // pair, so game_id becomes null.
                _auth.GameTagLookup(rawVideogame, delegate(IDictionary<string, string> dic) { 
                    _pbparams.videogameObj = (Dictionary<string, string>)dic;
                    _pbparams.game_id = dic.FirstOrDefault(kvp => kvp.Value.Equals(rawVideogame)).Key;
                });
            }

            // add the locations
            _pbparams.locationsObj.Clear();
            if (!String.IsNullOrEmpty(_pbparams.locations))
            {
                var codes = _pbparams.locations.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in codes)
                {
                    // Country codes match without regard to case, so a stored "us" finds the entry
                    // "US"; codes with no entry are left out.
                    var c = CountriesList.Find(x => String.Equals(x.country_code, item, StringComparison.InvariantCultureIgnoreCase));
                    if (c != null)
                        _pbparams.locationsObj.Add(c.country_code, HttpUtility.JavaScriptStringEncode(c.name.Replace(",", "&#44;")));
                }
            }

            // The whole parameter object, with the encoded strings and Obj dictionaries, goes to
            // the page as one JSON document.
            var jsString = new JavaScriptSerializer().Serialize(_pbparams);
            ProcessJSCallback("show-prestream-dialog", jsString);

            // Clearing the flag before starting the timer keeps any later load-end from repeating
            // the setup or starting a second timer.
            firstLoadEnd = false;
            // A one-shot timer fires 200 ms later; the infinite period stops it from repeating.
            firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread and disposes its own timer first. Centering goes through
        /// BeginInvokeIfRequired because the form must be moved on its UI thread, and only
        /// prestream mode recenters.
        /// </summary>
        private void firstLoadDelayTimerCallback(object state)
        {
            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
            if (_mode == MODE_PRESTREAM)
            {
                this.BeginInvokeIfRequired(() => CenterToArea(_parentRect));
            }
        }

        /// <summary>
        /// Loads the country list on first use and keeps it. A null response or null data is cached
        /// as an empty list, so a failed lookup is not retried and callers can always enumerate the
        /// result.
        /// </summary>
        public List<FacebookCountry> CountriesList
        {
            get 
            {
                if (countriesList == null)
                {
                    var c = _auth.CountryLookup(String.Empty);
                    countriesList = (c == null || c.data == null)
                        ? new List<FacebookCountry>()
                        : c.data;
                }
                return countriesList;
            }
        }

        /// <summary>
        /// Dispatches each page request by method name after the base class has seen it; param is a
        /// URL query string for every case here, parsed with HttpUtility.ParseQueryString. Most
        /// cases answer with a matching "-callback" method, and some change _pbparams or
        /// selectedLive, which later cases read.
        /// </summary>
        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);

            switch (methodName)
            {
                case "dialog-resized":
                {
                    // Expects integer strings for width and height; int.Parse throws on missing or
                    // non-numeric values.
                    NameValueCollection p = HttpUtility.ParseQueryString(param);
                    var h = p["height"];
                    var w = p["width"];
                    var reposition = p["reposition"];

                    // Page pixels are scaled to screen pixels; Math.Round with zero digits rounds
                    // halves to even, so width 301 at ScaleX 1.5 gives 451.5, then 452.
                    var wn = (int)Math.Round((int.Parse(w) * Overlay.ScaleX), 0); 
                    var hn = (int)Math.Round((int.Parse(h) * Overlay.ScaleY), 0);
                    // do not resize if the same
                    if (wn == this.Width && hn == this.Height)
                        return;

                    // Set UI of this Form
                    this.Width = wn;
                    this.Height = hn;
                    // The browser is resized to match the form, then the form is recentered,
                    // because a change of size moves its center.
                    CefResize(this.Width, this.Height, false, false);

                    CenterToArea(_parentRect);
                    break;
                }
                case "close-dialog":
                    // Closing from the page counts as a cancel, and args.Cancel tells the caller
                    // holding the same args object not to start.
                    DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    args.Cancel = true;
                    this.BeginInvokeIfRequired(this.Close);
                    break;
                // Checks whether a saved video id can be started, may ask the user, then closes
                // with OK. The proceed flag starts true, so only a No answer to a shown warning
                // stops the start. An id of "0" or an empty id means no saved video. A saved id
                // sent without a date is cleared, so the broadcast starts without one.
                case "start-broadcast":
                {
                    // async modal
                    bool proceed = true;

                    var prms = HttpUtility.ParseQueryString(param);
                    _pbparams.id = prms["id"];
                    if (!String.IsNullOrEmpty(_pbparams.id) && _pbparams.id != "0")
                    {
                        if (prms["date"] == null)
                        {
                            _pbparams.id = null;
                        }
                        else
                        {
                            // only check this when we're starting with a saved scheduled live
                            if (selectedLive != null && selectedLive.status.StartsWith("SCHEDULED"))
                            {
                                // check if the time is within the preferred +/- 5 mins of the scheduled time
                                // throw a message to notify of this
                                string message;
                                // The time left until the planned start, which the "start anyway"
                                // message shows as localized text.
                                var delta = selectedLive.PlannedStartFromNow;

                                string vStatus = prms["status"];
                                // A missing status counts as live, not manual; "manual" and "live"
                                // are compared exactly, so any other value makes both false.
                                bool isManual = false, isLive = true;
                                if (!String.IsNullOrEmpty(vStatus))
                                {
                                    isManual = vStatus.Equals("manual");
                                    isLive = vStatus.Equals("live");
                                }

                                // notify if start date is already passed and Manual mode is checked and the server does not support it
                                if (isManual && !selectedLive.is_manual_mode)
                                {
                                    message = _parent.GetLocalizedText("msgManualStartWarning");
                                }
                                else if (isLive && !selectedLive.is_manual_mode && !selectedLive.IsLiveButWaiting)
                                {
                                    message = String.Format(_parent.GetLocalizedText("msgStartScheduledLiveAnyway"),
                                        delta.ToLocalizedString(Localizer.GetLocalizedText, false));
                                }
                                else
                                {
                                    message = String.Empty;
                                    proceed = true;
                                }

                                if (!String.IsNullOrEmpty(message))
                                {
                                    // invoke and ask
                                    this.InvokeIfRequired2(delegate
                                    {
                                        proceed = DialogResult.Yes == frmMessageBox.Show(this, message, _parent.Text,
                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                    });

                                }

                                // save modes
                                if (proceed)
                                {
                                    // The chosen modes are stored only when starting goes ahead.
                                    _pbparams.isManualMode = isManual;
                                    _pbparams.isLiveNow = isLive;
                                }
                            }
                        }
                    }
                    // Only the exact string "true" turns on useStreamInfo; "True" or "1" do not.
                    _pbparams.useStreamInfo = prms["useStreamInfo"] == "true";

                    // check if we should proceed or wait
                    if (!proceed)
                        break;
                }
                    // The raw page parameters are kept for the caller, and the selected video is
                    // attached only while a saved id remains after the checks above.
                    returnParams = param;
                    if (!String.IsNullOrEmpty(_pbparams.id))
                    {
                        _pbparams.selectedLive = selectedLive;
                    }
                    _pbparams.startBroadcast = true;
                    DialogResult = System.Windows.Forms.DialogResult.OK;

                    // Close is queued through BeginInvokeIfRequired rather than called inside this
                    // handler.
                    this.BeginInvokeIfRequired(this.Close);
                    break;
                // Copies every form field from the page into _pbparams, then saves the video in
                // manage mode or closes with OK in prestream mode.
                case "save-broadcast":
                {
                    var prms = HttpUtility.ParseQueryString(param);
                    _pbparams.id = prms["id"];
                    // An empty id marks a video that has not been saved yet; isNew decides between
                    // create and update below.
                    bool isNew = String.IsNullOrEmpty(_pbparams.id);

                    _pbparams.title = prms["title"];
                    _pbparams.description = prms["description"];
                    _pbparams.checkin = prms["checkin"];
                    _pbparams.privacy = prms["privacy"];
                    _pbparams.tags = prms["tags"];
                    _pbparams.videogame = prms["videogame"];
                    _pbparams.game_id = prms["game_id"];
                    _pbparams.type = prms["type"];
                    _pbparams.scheduledDate = prms["date"];
                    _pbparams.scheduledTime = prms["time"];
                    _pbparams.locations = prms["locations"];

                    DateTime dt;
                    // Date and time are joined as "date time" and parsed in the current culture.
                    // On success the time is stored as a UTC Unix stamp and the type is forced to
                    // "scheduled". On failure the type from the page and any earlier
                    // planned_start_time stay as they are.
                    if (DateTime.TryParse(prms["date"] + " " + prms["time"], out dt))
                    {
                        _pbparams.planned_start_time = (int)Utility.DateTimeToUnixTimeStamp(dt.ToUniversalTime());
                        _pbparams.type = "scheduled";
                    }
                    // The planned start is appended to the parameters handed back, using 0 when
                    // none is set, so the result ends with "&planned_start_time=0".
                    returnParams = param +
                        String.Format("&planned_start_time={0}", (_pbparams.planned_start_time ?? 0));

                    // create new obj to save so that we can ignore the other unused values
                    // so notthat we don't append it to the url
                    PreBroadcastParams pb = _pbparams.Clone() as PreBroadcastParams;
                    pb.customProfileImage = imageFilename;
                    pb.saveLiveVideo = true;

                    // Manage mode saves at once and keeps the dialog open; the dialog is disabled
                    // so the page cannot start another save while the API call runs.
                    if (_mode == MODE_MANAGE)
                    {
                        // in Manage scheduled videos mode,
                        // clicking "Add" or "Save"
                        // will save the scheduled live video

                        // get current postAs label
                        var postAsLabel = this._postAsLabel;

                        // disable this dialog
                        this.InvokeIfRequired(() => this.Enabled = false);

                        try
                        {
                            // A new video gives the API object an empty id and a null liveVideo,
                            // which makes the post create a video instead of updating one.
                            _auth.LiveVideoId = _pbparams.id;
                            // A new video gives the API object a null liveVideo and drops the
                            // local selection, so no older video's fields get changed below.
                            _auth.liveVideo = isNew ? null : selectedLive;
                            if (isNew)
                            {
                                selectedLive = null;
                            }

                            // update title, desc and time
                            if (selectedLive != null)
                            {
                                selectedLive.title = _pbparams.title;
                                selectedLive.description = _pbparams.description;
                                // Formats the UTC time in the sortable pattern yyyy-MM-ddTHH:mm:ss
                                // followed by "+0000"; dt here comes from the TryParse above.
                                selectedLive.planned_start_time = String.Format("{0:s}+0000", dt.ToUniversalTime());
                            }

                            // Everything inside this block runs only when the post reports
                            // success; an ApiException skips to the catch.
                            if (_auth.PostLiveVideo(args, pb, true, _postAs2, postAsLabel))
                            {
                                // A fresh clone gets the page-facing changes, with mode, support
                                // data and image cleared, so the JSON below leaves them out.
                                pb = pb.Clone() as PreBroadcastParams;
                                pb.livesupportObj = null;
                                // clear params
                                pb.mode = null;
                                pb.isNew = isNew;
                                pb.customProfileImage = null;

                                // update local copy
                                selectedLive = _auth.liveVideo;
                                var lv = selectedLive;

                                if (isNew)
                                {
                                    // A new video takes the id the post assigned and starts a new
                                    // saved list before the user data is written.
                                    pb.id = lv.id;
                                    pb.savedScheduledLive = new Dictionary<string, string>();
                                }

                                // User data is saved before the display text is added and before
                                // the strings are escaped, so the saved copy keeps the raw title
                                // and description.
                                _auth.SaveUserData(pb, false);

                                // Builds the saved-list entry from the localized template, the
                                // planned start in the general "G" format, and " - title" when
                                // there is a title.
                                pb.savedScheduledLive[lv.id] = Utils.SafeEscapeDataString(
                                    HttpUtility.JavaScriptStringEncode(
                                    String.Format(_parent.GetLocalizedText("ScheduledLiveTextTemplate"),
                                        lv.PlannedStartDateTime.ToString("G"),
                                        String.IsNullOrEmpty(lv.title) ? String.Empty : (" - " + (lv.title)))));
                                pb.title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(pb.title));
                                pb.description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(pb.description));
                                pb.videogame = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(pb.videogame));
                                // Records only the MIME type for this video id;
                                // get-facebook-live-details later finds this entry by id.
                                customProfileImages[lv.id] = new FbLiveImage()
                                {
                                    MimeType = imageMimeType
                                };
                                var js = new JavaScriptSerializer().Serialize(pb);

                                // set dialog params
                                ProcessJSCallback("set-facebook-live-details", js);

                                // fire event
                                FireOnLiveVideoSaved(lv, js);
                            }
                        }
                        catch (ApiException ex)
                        {
                            // API failures show an error to the user, and the finally block still
                            // runs.
                            _parent.ShowError(ex.Message, this);
                        }
                        finally
                        {
                            // Re-enables the dialog and always sends the callback, success or
                            // failure, so the page can leave its busy state.
                            this.Enabled = true;

                            // just a safeguard so that a rogue js file will not disable it
                            ProcessJSCallback("create-scheduled-live-callback", String.Empty);
                        }
                    }
                    else if (_pbparams.mode == MODE_PRESTREAM)
                    {
                        // Prestream mode does no API call; the caller reads the updated _pbparams
                        // after the dialog closes with OK.
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                        this.BeginInvokeIfRequired(this.Close);
                    }
                }
                    break;
               // process searches
                case "country-lookup":
                {
                    // values should exclude current values enterd in the input
                    // values is a comma deliminated string
                    // example: US,BR,CA
                    string returnjson = string.Empty;
                    var codes = new Dictionary<string, string>();

                    NameValueCollection p = HttpUtility.ParseQueryString(param);
                    string q = p["q"];
                    if (!string.IsNullOrEmpty(q))
                    {
                        // varry country_code, value is the name
                        // exclude passed values from Database query
                        List<string> countryCodes = new List<string>((p["values"] ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        codes = (from d in CountriesList
                                 where !countryCodes.Contains(d.country_code) &&
                                    (d.country_code.StartsWith(q, StringComparison.InvariantCultureIgnoreCase) ||
                                     d.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                                 orderby d.name
                                 select new { d.country_code, d.name }).ToDictionary(d => d.country_code, d => HttpUtility.HtmlEncode(d.name.Replace(",", "&#44;")));
                    }

                    returnjson = new JavaScriptSerializer().Serialize(new CallbackJson { value = codes });
                    ProcessJSCallback("country-lookup-callback", returnjson);
                }
                    break;
                // Searches content tags by q and returns id-to-name pairs in name order. When the
                // lookup returns null, no callback is sent.
                case "content-lookup":
                {
                    // values should exclude current values enterd in the input
                    // values is a comma deliminated string
                    // example: school,life,fun
                    string returnjson = null;

                    NameValueCollection p = HttpUtility.ParseQueryString(param);
                    string q = p["q"];
                    // The listed id is always added to the exclusion list, even when values is
                    // missing, because concatenating a null string gives ",6014257998345".
                    var ids = new List<string>((p["values"] + "," + "6014257998345").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    var lookup = _auth.ContentTagLookup(q);
                    if (lookup != null)
                    {
                        var codes = (from d in lookup.data
                                        where !ids.Contains(d.id)
                                        orderby d.name
                                        select new { d.id, d.name }).ToDictionary(d=>d.id, d=>HttpUtility.HtmlEncode(d.name.Replace(",", "&#44;")));

                        returnjson = new JavaScriptSerializer().Serialize(new CallbackJson { value = codes });
                        ProcessJSCallback("content-lookup-callback", returnjson);
                    }
                }
                    break;
                // Searches places by q and returns id-to-name pairs in name order, HTML-encoded
                // but with commas left as they are; a null lookup sends no callback.
                case "place-lookup":
                {
                    string returnjson = null;

                    NameValueCollection p = HttpUtility.ParseQueryString(param);
                    string q = p["q"];
                    var lookup = _auth.PlaceTagLookup(q);
                    if (lookup != null)
                    {
                        var codes = (from d in lookup.data
                                     orderby d.name
                                     select new { d.id, d.name }).ToDictionary(d => d.id, d => HttpUtility.HtmlEncode(d.name));
                        returnjson = new JavaScriptSerializer().Serialize(new CallbackJson { value = codes });
                        ProcessJSCallback("place-lookup-callback", returnjson);
                    }
                }
                    break;
                case "game-lookup":
                    {
                        string json = null;

                        NameValueCollection p = HttpUtility.ParseQueryString(param);
                        string q = p["q"];
                        // The same dictionary replaces videogameObj and is sent to the page, so a
                        // later start or save works on the latest game results.
                        _auth.GameTagLookup(q, delegate(IDictionary<string, string> dic)
                        {
                            _pbparams.videogameObj = (Dictionary<string, string>)dic;

                            json = new JavaScriptSerializer().Serialize(new CallbackJson { value = dic });
                            ProcessJSCallback("game-lookup-callback", json);
                        });
                    }
                    break;
                // Opens only absolute http or https links through the system shell; relative
                // links, other schemes and unparseable text are ignored.
                case "link-clicked":
                    NameValueCollection p2 = HttpUtility.ParseQueryString(param);
                    string url = p2["url"];

                    Uri linkUri;
                    if (Uri.TryCreate(url, UriKind.Absolute, out linkUri)
                        && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                        System.Diagnostics.Process.Start(url);
                    break;
                // Loads a live video by id into the dialog parameters, adding the matching tags,
                // place, privacy and wall flags. pb2 refers to _pbparams itself, not a copy, so
                // every change here stays in the dialog's state. An unknown id sends an empty
                // string.
                case "live-video-lookup":
                {
                    // search for live video
                    string returnjson2 = String.Empty;
                    NameValueCollection p3 = HttpUtility.ParseQueryString(param);
                    string id = p3["value"];
                    var lv = _auth.GetLiveVideo(id);
                    if (lv != null)
                    {
                        PreBroadcastParams pb2 = _pbparams;
                        pb2.title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(lv.title.Replace("%", "%25")));
                        // A null description is sent as an empty string after the same percent and
                        // JS encoding as the title.
                        pb2.description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode((lv.description ?? String.Empty).Replace("%", "%25")));

                        pb2.checkinObj.Clear();
                        if (lv.video.place != null)
                        {
                            pb2.checkin = lv.video.place.id;
                            pb2.checkinObj.Add(lv.video.place.id, HttpUtility.JavaScriptStringEncode(lv.video.place.name));
                        }

                        pb2.tags = String.Empty;
                        pb2.tagsObj.Clear();
                        if (lv.video.content_tags != null && lv.video.content_tags.Count > 0)
                        {
                            var sb = new StringBuilder();
                            foreach (string tag in lv.video.content_tags)
                            {
                                // The id that the content lookup always excludes is skipped here
                                // too; the other ids are looked up and rebuilt into a comma list
                                // with no leading comma.
                                if (tag != "6014257998345")
                                {
                                    var tags = _auth.SearchById(tag, "tag");
                                    if (tags != null)
                                    {
                                        pb2.tagsObj.Add(tags.id, HttpUtility.JavaScriptStringEncode(tags.name.Replace(",", "&#44;")));
                                        sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : String.Empty, tags.id);
                                    }
                                }
                            }
                            pb2.tags = sb.ToString();
                        }

                        pb2.privacy = lv.video.privacy.value;

                        // just check if the owner id is the same with the userid or pageid

                        // we can't use the Post As values from the current one
                        // because it's possible that the currently selected one is for posting 
                        // on the user wall
                        // so instead we'll use the one saved on the addin host

                        pb2.isUserWall = false;
                        pb2.isPageWall = false;
                        // The post-as value comes from the host's saved configuration instead of
                        // _postAs2; when the parsed id equals the parsed name, the current user id
                        // decides between user wall and page wall.
                        var postAs = _auth.Channel.GetRtmpConfig("live_video_post_as");
                        string postAsId, postAsName;
                        PostOnEnum postAsMode;
                        _auth.ReadPostAsValues(postAs, out postAsId, out postAsMode, out postAsName);
                        if (postAsId == postAsName) // is either a user or page
                        {
                            // id = owner.id instead of video id
                            if (_auth.UserId == postAsId)
                                pb2.isUserWall = true; // user wall
                            else
                                pb2.isPageWall = true; // page wall
                        }

                        returnjson2 = new JavaScriptSerializer().Serialize(pb2);
                    }
                    ProcessJSCallback("live-video-lookup-callback", returnjson2);
                }
                    break;
                // Selects a saved video by id, fills a trimmed clone of the parameters from it,
                // and sends that clone and its cover image to the page.
                case "get-facebook-live-details":
                    {
                        var prms = HttpUtility.ParseQueryString(param);

                        _pbparams.id = prms["value"];
                        // The list is searched again only when the id differs from the current
                        // selection, so picking the same video again keeps the selectedLive
                        // object.
                        if (selectedLive == null || _pbparams.id != selectedLive.id)
                        {
                            selectedLive = _liveVideos == null ? null
                                : _liveVideos.Find(v2 => v2.id == _pbparams.id);
                        }
                        if (selectedLive != null)
                        {
                            if (selectedLive.IsScheduled)
                            {
                                //  where type = 'scheduled', scheduled_date and scheduled_time = the values in the date
                                //   field control / time both respectively but in local time for display
                                _pbparams.type = "scheduled";
                                // Scheduled videos show their planned start as "yyyy-MM-dd" and
                                // "HH:mm", so 2:05 PM becomes "14:05".
                                _pbparams.scheduledDate = selectedLive.PlannedStartDateTime.ToString("yyyy-MM-dd");
                                _pbparams.scheduledTime = selectedLive.PlannedStartDateTime.ToString("HH:mm");
                            }
                        }
                        else
                        {
                            // NOTE: dont get this from the Scheduled id combo because we'll 
                            // convert this to another format!
                            long timestamp;
                            // With no matching video the value is read as milliseconds and stored
                            // as whole seconds, so "90500" becomes 90; unparseable text leaves 0.
                            long.TryParse(prms["value"],
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.NumberFormatInfo.InvariantInfo, out timestamp);
                            _pbparams.planned_start_time = (int)(timestamp / 1000);
                        }

                        // Saved lists, support data and mode are removed from the copy only, so
                        // _pbparams keeps them.
                        PreBroadcastParams pb4 = (PreBroadcastParams)_pbparams.Clone();
                        // clear unneeded params
                        pb4.savedScheduledLive = null;
                        pb4.livesupportObj = null;
                        pb4.mode = null;

                        if (selectedLive != null)
                        {
                            pb4.description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(selectedLive.description));
                            pb4.title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(selectedLive.title));

                            var lv3 = selectedLive.video;
                            if (lv3 != null)
                            {
                                // Tags, check-in and privacy are copied from the video's current
                                // data and resolved to display names in the same way as in
                                // OnLoadEnd.
                                pb4.tags = lv3.content_tags == null ? null 
                                    : String.Join(",", lv3.content_tags.ToArray());

                                pb4.tagsObj.Clear();
                                if (!String.IsNullOrEmpty(pb4.tags))
                                {
                                    foreach (var id2 in pb4.tags.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        var tags = _auth.SearchById(id2, "tag");
                                        if (tags != null)
                                            pb4.tagsObj.Add(tags.id, HttpUtility.JavaScriptStringEncode(tags.name.Replace(",", "&#44;")));
                                    }
                                }

                                pb4.checkin = lv3.place == null ? null : lv3.place.id;
                                pb4.checkinObj.Clear();
                                if (!String.IsNullOrEmpty(pb4.checkin))
                                {
                                    var checkins = _auth.SearchById(pb4.checkin, "checkin");
                                    if (checkins != null)
                                        pb4.checkinObj.Add(checkins.id, HttpUtility.JavaScriptStringEncode(checkins.name));
                                }

                                pb4.privacy = lv3.privacy == null ? null : lv3.privacy.value;
                            }
                        }

                        var json3 = new JavaScriptSerializer().Serialize(pb4);

                        // set dialog params
                        ProcessJSCallback("set-facebook-live-details", json3);

                        // set image
                        FbLiveImage image = null;
                        // A miss leaves image null, which sends an empty value and clears the page
                        // image; entries stored by save-broadcast hold only a MIME type, so they
                        // also send an empty value.
                        customProfileImages.TryGetValue(pb4.id, out image);
                        SetFbLiveImageJs(image);
                    }
                    break;
                case "delete-saved-live":
                    {
                        // Deletes a saved video after confirmation. Only scheduled videos, or live
                        // ones still waiting, show the question; for any other video delete stays
                        // false and the case ends.
                        var idForDeletion = HttpUtility.ParseQueryString(param)["value"];
                        if (!String.IsNullOrEmpty(idForDeletion) && _liveVideos != null)
                        {
                            // An existing selection is used as is; only when nothing is selected
                            // is the list searched for the id, and the result becomes the
                            // selection.
                            var lv3 = selectedLive ?? (selectedLive = _liveVideos.Find(v=>v.id==idForDeletion));
                            if (lv3 != null)
                            {
                                bool delete = false;
                                // The title uses the channel name with "&" doubled so it shows as
                                // text rather than a shortcut marker; when a post-as label exists,
                                // the title is menu name and label.
                                var titleText = String.IsNullOrEmpty(_postAsLabel) ? args.Channel.DisplayName.Replace("&", "&&")
                                        : String.Format("{0} - {1}", _parent.GetMenuName(), _postAsLabel);
                                if (selectedLive.IsScheduled || selectedLive.IsLiveButWaiting)
                                {
                                    // invoke and ask
                                    this.InvokeIfRequired2(delegate
                                    {
                                        delete = DialogResult.Yes == frmMessageBox.Show(this, _parent.GetLocalizedText("msgConfirmDeleteScheduledLive"), titleText,
                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                    });
                                }

                                if (!delete)
                                {
                                    break;
                                }

                                // The local list drops the video before the API delete. The page
                                // callback and the event follow only when the API reports success.
                                _liveVideos.Remove(selectedLive);
                                if (_auth.DeleteLiveVideo(idForDeletion))
                                {
                                    ProcessJSCallback("delete-saved-live-callback", "value=" + idForDeletion);

                                    // fire event
                                    FireOnLiveVideoDeleted(idForDeletion);
                                }
                            }
                        }
                    }
                    break;
                case "upload-image-clicked":

                    // Runs on the UI thread with the host's main form as owner. When URL cover
                    // images are off, a deprecation error is shown first, and in both cases the
                    // user is asked for a URL.
                    this.InvokeIfRequired2(delegate
                    {
                    var parentHandle = (Control)_parent.Host.CallFunction2("getmainform");

                    if (!IsCoverImageAsUrl)
                    {
                        _parent.ShowError("Custom image has been deprecated for scheduled live. Please specify a cover image URL instead", parentHandle,
                            _parent.GetLocalizedText("Custom image has been deprecated"));
                    }
                
                    // The URL is only stored here; save-broadcast copies it into the saved
                    // parameters as customProfileImage.
                    imageFilename = (string)_parent.Host.CallFunction2("inputbox", parentHandle, 
                            "Specify the URL for the cover image", "URL:", string.Empty);
                    });
                    break;
                case "delete-image-clicked":
                    // Forgets the chosen image and sends an empty value so the page clears its
                    // preview.
                    imageFilename = null;
                    SetFbLiveImageJs((string)null, (string)null);
                    break;
                case "manage-scheduled-button-clicked":
                    // Opens a second dialog of this kind in manage mode with copied args, so
                    // changes there do not touch this dialog's args.
                    var argsClone = args.Clone();

                    string postAsId2, postAsName2;
                    PostOnEnum postAsMode2;
                    _auth.ReadPostAsValues(_postAs2, out postAsId2, out postAsMode2, out postAsName2);

                    // boilerplate
                    LiveVideoEventHandler onLiveVideoSaved = null, onLiveVideoDeleted = null;
                    // A saved video is added to the list if its id is new, otherwise it only
                    // becomes the selection. Either way the nested dialog's JSON fills this page.
                    onLiveVideoSaved = (object sender, LiveVideoEventArgs e) =>
                    {
                        // update liveVideos param
                        if (_liveVideos.Find(v2 => v2.id == e.LiveVideo.id) == null)
                            _liveVideos.Add(selectedLive = e.LiveVideo);
                        else
                            selectedLive = e.LiveVideo;

                        // set dialog params
                        ProcessJSCallback("set-facebook-live-details", e.Json);
                    };

                    // Deletions in the nested dialog are passed to this page with the same
                    // callback a local delete uses.
                    onLiveVideoDeleted = (object sender, LiveVideoEventArgs e) =>
                    {
                        ProcessJSCallback("delete-saved-live-callback", "value=" + e.VideoId);
                    };

                    // call method
                    _auth.ShowPreBroadcastDialog(argsClone, MODE_MANAGE, _postAs2,
                        null, this, null, postAsId2, postAsMode2, postAsName2, onLiveVideoSaved, onLiveVideoDeleted);

                    // Clearing the flag after the nested dialog call lets the manage button open
                    // it again; OnExecuteExternal2 sets the flag.
                    isDialogEntered = false;

                    break;
            }
        }

        /// <summary>
        /// Lets only one "manage-scheduled-button-clicked" call through at a time. The first sets
        /// isDialogEntered and dispatches. Any later one returns null until the manage case clears
        /// the flag. Every other call passes straight to the base class.
        /// </summary>
        protected override object OnExecuteExternal2(string Func, object[] args)
        {
            // Prevent double clicks
            var returnVal = (object)null;
            // The check looks for the method name in the string form of any non-null argument,
            // because a js_to_c call carries its method name among its arguments.
            if (Func == "js_to_c" && args.Any(a => a != null && a.ToString().Contains("manage-scheduled-button-clicked")))
            {
                if (!this.isDialogEntered)
                {
                    this.isDialogEntered = true;
                    returnVal = base.OnExecuteExternal2(Func, args);
                }
            }
            else
            {
                returnVal = base.OnExecuteExternal2(Func, args);
            }

            return returnVal;
        }

        #region Events
        /// <summary>
        /// Fires this <see cref="StreamPopup.LiveVideoDeleted" /> event
        /// </summary>
        /// <param name="idDeleted">The Live Video Id that has been deleted</param>
        private void FireOnLiveVideoDeleted(string idDeleted)
        {
            // Raises the event only when a handler is attached, giving it the deleted id.
            if(this.LiveVideoDeleted != null)
                this.LiveVideoDeleted(this, new LiveVideoEventArgs { VideoId = idDeleted });
        }

        /// <summary>
        /// Fires this <see cref="StreamPopup.LiveVideoSaved" /> event
        /// </summary>
        /// <param name="liveVideo">The <see cref="LiveVideo" /> saved</param>
        /// <param name="json">The JSON representation of the video</param>
        private void FireOnLiveVideoSaved(LiveVideo liveVideo, string json)
        {
            // Raises the event only when a handler is attached, giving it both the video and its
            // JSON.
            if (this.LiveVideoSaved != null)
                this.LiveVideoSaved(this, new LiveVideoEventArgs { Json = json, LiveVideo = liveVideo });
        }

        /// <summary>
        /// Raised when a live video is saved
        /// </summary>
        public event LiveVideoEventHandler LiveVideoSaved;
        /// <summary>
        /// Raised when a live video is deleted
        /// </summary>
        public event LiveVideoEventHandler LiveVideoDeleted;

        #endregion

        /// <summary>
        /// Disposes designer components when disposing is true, then lets the base form release the
        /// browser and its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a borderless, fixed, taskbar-less form with the title and icon from resources;
        /// Init replaces its size.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StreamPopup));
            this.SuspendLayout();
            // 
            // StreamPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StreamPopup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Facebook Live Video settings";
            this.ResumeLayout(false);
        }

        #region Fields to be removed in Code Behind

        /// <summary>
        /// Maps a live video id to its cover image, filled on manage-mode saves and read when a
        /// video's details are shown.
        /// </summary>
        private Dictionary<string, FbLiveImage> customProfileImages = new Dictionary<string, FbLiveImage>();

        private void SetFbLiveImageJs(FbLiveImage image)
        {
            // A null image clears the page preview, as the string overload does with null data.
            if (image == null)
                SetFbLiveImageJs((string)null, (string)null);
            else
                SetFbLiveImageJs(image.Base64String, image.MimeType);
        }

        private void SetFbLiveImageJs(string base64data, string mimeType)
        {
            // Empty or null data sends an empty string, which clears the image; otherwise the data
            // URI goes to the page as a "value=" parameter with only the base64 part escaped.
            ProcessJSCallback("set-fb-live-image", string.IsNullOrEmpty(base64data)
                ? ""
                : string.Format("value=data:{0};base64,{1}", mimeType, Utils.SafeEscapeDataString(base64data)));
        }

        /// <summary>
        /// Specifies if cover image is URL
        /// </summary>
        public bool IsCoverImageAsUrl
        {
            get
            {
                // The setting is read once through StaticClass.CheckConfig and cached in the
                // nullable field, so later reads skip the config lookup.
                if (!isCoverImageAsUrl.HasValue)
                {
                isCoverImageAsUrl = BriviRa.Quamelix.AddinFramework.Classes.StaticClass
                    .CheckConfig("ISCOVERIMAGEASURL", "iscoverimageasurl", false);
                }
                return isCoverImageAsUrl.Value;
            }
        }

        #endregion
        #endregion
    }
}
