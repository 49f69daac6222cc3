/*
 * Shows a web-based pre-stream dialog for YouTube Live in a borderless Chromium-hosted form, lets
 * the user pick or edit a broadcast, and stores the chosen settings for the caller to read. The
 * second constructor binds the form to the parent channel form, its OAuth client and the host.
 * Init sizes the form, keeps the StartStreamArgs and navigates. The first OnLoadEnd then sends the
 * page the language file, a JSON list of candidate broadcasts built by LoadBroadcastEvents, and
 * any saved thumbnail. The page answers through ProcessJSCall with resize requests, thumbnail
 * browsing, close, link clicks and start-broadcast, whose query-string fields fill the private
 * fields behind the public properties. Cancel or OK is reported through both DialogResult and
 * args.Cancel, so Init must run before the page can call close-dialog or start-broadcast.
 */
using CefCOMLib;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.Quamelix.AddinFramework.Classes;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Extensions;
using QuameLix.Localization.Localize;
using Utils = QuameLix.ControlLibrary.Utils;
using static YouTubeLive.Api;
using Google.Apis.YouTube.v3.Data;
using Google.Apis.YouTube.v3;

namespace YouTubeLive
{
    public sealed partial class StreamPopup2 : CefForm
    {
        /// <summary>
        /// Every string field starts empty, so the properties return "" rather than null until
        /// start-broadcast fills them. firstLoadEnd arms the one-time setup in OnLoadEnd, and
        /// doScaling lets the base class handle size and zoom.
        /// </summary>
        public StreamPopup2()
        {
            firstLoadEnd = true;
            doScaling = true;
            id = string.Empty;
            title = string.Empty;
            description = string.Empty;
            tags = string.Empty;
            category = string.Empty;
            privacy = string.Empty;
            latencyPreference = string.Empty;
            dateStart = string.Empty;
            dateEnd = string.Empty;
            InitializeComponent();
            var _ = DesignMode;
        }
        /// <summary>
        /// parent must be a frmYouTubeLive: otherwise the as cast gives null and the access to
        /// oauth throws. The host supplies the mixer rectangle once, and it is passed along each
        /// time the form is re-centered.
        /// </summary>
        public StreamPopup2(string url, ChannelProps parent) : this()
        {
            _url = url;
            _parent = parent as frmYouTubeLive;
            _auth = _parent.oauth;

            _host = _parent.Host;
            _parentRect = (Rectangle)_host.CallFunction2("GetMixerRect");

            DevDebug = StaticClass.DevDebug;
        }

        /// <summary>
        /// Centers the form on its owner through Utils.CenterToOwner; the rectangle passed in is
        /// not read.
        /// </summary>
        public void CenterToArea(Rectangle area)
        {
            Utils.CenterToOwner(Owner, this);
        }

        /// <summary>
        /// args must be set here, because the close-dialog and start-broadcast handlers write to
        /// it. Navigate leads to OnLoadEnd, which sends the dialog data. 605 by 532 is only the
        /// starting client size; the page can change it later through dialog-resized.
        /// </summary>
        internal void Init(StartStreamArgs args)
        {
            SetInitSize(605, 532);

            this.args = args;

            Navigate();
        }

        /// <summary>
        /// With doScaling off, the size goes straight to ClientSize, bypassing the base class
        /// handling.
        /// </summary>
        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            if (doScaling)
            {
                base.SetInitSize(clientWidth, clientHeight);
            }
            else
            {
                this.ClientSize = new Size(clientWidth, clientHeight);
            }
        }

        /// <summary>
        /// Zoom is left to the base class only while doScaling is on; otherwise nothing is changed
        /// here.
        /// </summary>
        protected override void SetZoomLevel(ICefBrowser cef)
        {
            if (doScaling)
            {
                base.SetZoomLevel(cef);
            }
        }

        /// <summary>
        /// The setup runs only while firstLoadEnd is true. That flag is cleared by the timer
        /// callback about 200 ms later, not in this method.
        /// </summary>
        protected override void OnLoadEnd(Overlay o, string url)
        {
            base.OnLoadEnd(o, url);
            if (firstLoadEnd)
            {
                // The language XML for this dialog name and culture is fetched from the host. It
                // is passed to the page URI-escaped, as a query-style string, before the
                // show-prestream-dialog call.
                const string f = "prestream_dialog_chrome";
                string cultureJs = Localizer.CultureJS;
                var languageXmlString = (string)_parent.Host.CallFunction2("getlanguage", f, cultureJs);
                ProcessJSCallback("set-language-file", $"value={Utils.SafeEscapeDataString(languageXmlString)}&name={Utils.SafeEscapeDataString(f)}&code={Utils.SafeEscapeDataString(cultureJs)}", DevDebug);

                _pbparams = new PreBroadcastParams
                {
                    service = "youtube",
                    hasDelay = HasDelay,
                    categories = new List<Api.Category>(),
                    mode = Mode,
                    useStreamInfo = AlwaysUseThisInfo,
                    enableClosedCaption = EnableClosedCaption
                };
                // LoadBroadcastEvents always puts the entry built from the form's current
                // properties first, so events[0] below is always present.
                var events = LoadBroadcastEvents();
                _pbparams.liveEvents = events;

                // The SortedDictionary orders categories by their title key, and each value is
                // parsed as the numeric id, with null becoming 0. Example:
                // {"Music":"10","Gaming":"20"} becomes Gaming/20 then Music/10.
                var cats = new SortedDictionary<string, string>(_auth.YTCategories);
                if (cats != null && cats.Count > 0)
                {
                    _pbparams.categories = cats.Select(c => new Api.Category { id = int.Parse(c.Value ?? "0"), title = c.Key }).ToList();
                }
                // The first entry's title, description and tags have newlines turned into \n and
                // quotes into \", then are URI-escaped; empty or null text becomes "".
                LiveEvent liveEvent = events[0];
                liveEvent.title = (string.IsNullOrEmpty(liveEvent.title) ? "" : Utils.SafeEscapeDataString(liveEvent.title.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                liveEvent.description = (string.IsNullOrEmpty(liveEvent.description) ? "" : Utils.SafeEscapeDataString(liveEvent.description.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                liveEvent.tags = (string.IsNullOrEmpty(liveEvent.tags) ? "" : Utils.SafeEscapeDataString(liveEvent.tags.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                // When the user chose to always use the saved info and a real broadcast sits at
                // index 1, that entry's fields are overwritten with the form's stored settings,
                // escaped the same way as the first entry.
                if (events.Count > 1 && AlwaysUseThisInfo)
                {
                    liveEvent = events[1];
                    liveEvent.title = (string.IsNullOrEmpty(Title) ? "" : Utils.SafeEscapeDataString(Title.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                    liveEvent.description = (string.IsNullOrEmpty(Description) ? "" : Utils.SafeEscapeDataString(Description.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                    liveEvent.tags = (string.IsNullOrEmpty(Tags) ? "" : Utils.SafeEscapeDataString(Tags.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                    liveEvent.category = Category;
                    liveEvent.enable360video = Enable360Video;
                    liveEvent.enableDvr = EnableDvr;
                    liveEvent.latencyPreference = LatencyPreference;
                    liveEvent.manualTransition = ManualTransition;
                    liveEvent.privacy = Privacy;
                    liveEvent.useBackupServer = UseBackupServer;
                    liveEvent.ingestionType = IngestionType;
                    liveEvent.endStreamEvent = AutoEndLive;
                }

                // _pbparams, including the broadcast list, is serialized to JSON with
                // JavaScriptSerializer and handed to the page to open the dialog.
                var payload = new JavaScriptSerializer().Serialize(_pbparams);
                ProcessJSCallback("show-prestream-dialog", payload);

                // A previously chosen thumbnail path is sent back to the page, URI-escaped.
                if (!string.IsNullOrEmpty(ThumbnailFile))
                {
                    ProcessJSCallback("set-thumbnail-filepath", Utils.SafeEscapeDataString(ThumbnailFile));
                }
                // One-shot timer: with the period set to Infinite it fires once after 200 ms, on a
                // thread-pool thread.
                firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, Timeout.Infinite);
            }
        }

        /// <summary>
        /// This runs on a thread-pool thread, so centering is marshalled to the UI thread. Clearing
        /// firstLoadEnd makes later load events skip the setup, and the timer disposes itself after
        /// its single run.
        /// </summary>
        private void firstLoadDelayTimerCallback(object state)
        {
            this.BeginInvokeIfRequired(() => CenterToArea(_parentRect));
            firstLoadEnd = false;
            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
        }

        /// <summary>
        /// Converts one API broadcast into a LiveEvent for the page. Title, description and tags
        /// are JavaScript-string-encoded and then URI-escaped, so the page must undo both layers.
        /// </summary>
        private LiveEvent LoadFromLiveBroadcast(LiveBroadcast liveObject, DateTime? dtStart = null)
        {
            BroadcastObject bo = new BroadcastObject(liveObject, _auth.YTClient);
            var broadcast = bo.Broadcast;
            var snippet = broadcast.Snippet;
            var status = broadcast.Status;
            var contentDetails = broadcast.ContentDetails;
            var id = broadcast.Id;
            var title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(snippet.Title));
            var description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(snippet.Description));
            // Tags get one extra step: after JS encoding, each "%" becomes "%25" before URI
            // escaping. A literal "%" therefore reaches the page as "%2525" and still reads "%25"
            // after one decode.
            var tags = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(bo.Tags).Replace("%", "%25"));
            // A missing DVR flag counts as enabled.
            var enableDvr = contentDetails.EnableDvr ?? true;
            bool @default = false;
            // dateStart comes only from the caller, as a scheduled start or publish time; active
            // and default broadcasts pass none and get null.
            var dateStart = dtStart == null? null : dtStart.Value.ToString("yyyy/MM/dd HH:mm:ss");
            // ScheduledEndTimeRaw is read as UTC when it carries no zone; a missing or unparseable
            // value gives a null dateEnd.
            var dateEnd = DateTime.TryParse(snippet.ScheduledEndTimeRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var dtEnd) ? dtEnd.ToString("yyyy/MM/dd HH:mm:ss") : null;
            _ = contentDetails.RecordFromStart ?? true;
            // @default is false here, so the monitor-stream check always runs. Manual transition
            // is set only when monitoring is enabled and the broadcast is not yet "live". Example:
            // monitor on and status "ready" gives true, status "live" gives false, monitor off
            // gives false.
            bool manualTransition = false;
            if (@default == false)
            {
                var monitorStream = contentDetails.MonitorStream;
                if (monitorStream.EnableMonitorStream ?? false)
                {
                    manualTransition = !string.Equals("live", status.LifeCycleStatus);
                }
            }
            LiveEvent item = new LiveEvent();
            try
            {
                // A missing projection counts as "rectangular", so enable360video is true only for
                // "360". useBackupServer is the form's field, not a broadcast value. A broadcast
                // reporting "rtmp" takes the form's IngestionType unless that is "srt". Examples:
                // broadcast "rtmp" with form "hls" gives "hls", with form "srt" gives "rtmp";
                // broadcast "srt" gives "srt" whatever the form holds.
                item = new LiveEvent
                {
                    id = id,
                    title = title,
                    description = description,
                    tags = tags,
                    dateStart = dateStart,
                    dateEnd = dateEnd,
                    enable360video = (string.IsNullOrEmpty(contentDetails.Projection) ? "rectangular" : contentDetails.Projection) == "360",
                    latencyPreference = contentDetails.LatencyPreference,
                    enableDvr = enableDvr,
                    useBackupServer = useBackupServer,
                    manualTransition = manualTransition,
                    category = bo.Category,
                    privacy = status.PrivacyStatus,
                    @default = @default,
                    ingestionType = bo.IngestionType == "rtmp" && IngestionType != "srt" ? IngestionType : bo.IngestionType
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return item;
        }

        /// <summary>
        /// Builds the dialog's list in a fixed order: the form-settings entry, then the channel
        /// default broadcast, then upcoming broadcasts that pass the age filter, then active
        /// broadcasts. Each of the three API reads is wrapped separately, so a failure is logged
        /// and only leaves that group out.
        /// </summary>
        private List<LiveEvent> LoadBroadcastEvents()
        {
            List<LiveEvent> liveEvents = new List<LiveEvent>();

            // watch stays null unless API time logging is on; watchApiCall receives it either way.
            Stopwatch watch = null;
            if (oAuthYouTubeLive.LogApiTimes)
            {
                watch = new Stopwatch();
            }
            // This first entry is not a YouTube broadcast; it carries the form's current settings.
            liveEvents.Add(new LiveEvent()
            {
                category = Category,
                description = Description,
                enable360video = Enable360Video,
                enableDvr = EnableDvr,
                latencyPreference = LatencyPreference,
                manualTransition = ManualTransition,
                privacy = Privacy,
                tags = Tags,
                title = Title,
                useBackupServer = UseBackupServer,
                ingestionType = IngestionType,
                endStreamEvent= AutoEndLive
            });

            LiveBroadcast defaultBroadcast = null;
            // The default broadcast is fetched only when frmYouTubeLive.YoutubeListDefaultStream
            // is on.
            if (frmYouTubeLive.YoutubeListDefaultStream)
            {
                try
                {
                    oAuthYouTubeLive.watchApiCall(watch, "GetDefaultLiveBroadcast", () =>
                    {
                        defaultBroadcast = _auth.YTClient.GetDefaultLiveBroadcast();
                    });
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, "", "", "retry later");
                }
            }

            IEnumerable<LiveBroadcast> upcomingBroadcasts = null;
            try
            {
                oAuthYouTubeLive.watchApiCall(watch, "GetLiveBroadcasts (upcoming)", () =>
                {
                    upcomingBroadcasts = _auth.YTClient.GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum.Upcoming);
                });
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "", "", "retry later");
            }

            IEnumerable<LiveBroadcast> activeBroadcasts = null;
            try
            {
                oAuthYouTubeLive.watchApiCall(watch, "GetLiveBroadcasts (active)", () =>
                {
                    activeBroadcasts = _auth.YTClient.GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum.Active);
                });
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "", "", "retry later");
            }

            // The default broadcast is added only if it came back with a snippet, and it carries
            // no start date.
            if (defaultBroadcast != null)
            {
                var item = defaultBroadcast;
                if (item.Snippet != null)
                {
                    LiveEvent ev = LoadFromLiveBroadcast(item);
                    liveEvents.Add(ev);
                }
            }

            // DateTime.Now is local time. With AssumeUniversal, the parses below also yield local
            // times, so the day differences compare like with like.
            var now = DateTime.Now;
            if (upcomingBroadcasts != null)
            {
                foreach (var item in upcomingBroadcasts)
                {
                    var snippet = item.Snippet;
                    // A broadcast without a snippet or a parseable publish time is dropped
                    // entirely.
                    if (snippet != null && !string.IsNullOrEmpty(snippet.PublishedAtRaw)
                        && DateTime.TryParse(snippet.PublishedAtRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out DateTime dtPublished))
                    {
                        // With a scheduled start, that date decides age: a start more than
                        // LiveAgeDays in the past drops the broadcast, while a future start gives
                        // a negative difference and keeps it. Example at 365 days: started 400
                        // days ago is dropped, starts tomorrow is kept. If the start can't be
                        // parsed, dt is DateTime.MinValue and is still used as dtStart.
                        bool haveFuture = !string.IsNullOrEmpty(snippet.ScheduledStartTimeRaw);
                        bool? havePast = null;
                        DateTime? dtStart = null;
                        if (haveFuture)
                        {
                            havePast = DateTime.TryParse(snippet.ScheduledStartTimeRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var dt);
                            if (havePast.Value)
                            {
                                if ((now - dt).TotalDays > LiveAgeDays)
                                {
                                    continue;
                                }
                            }

                            dtStart = dt;
                        }
                        else
                        {
                            // Without a scheduled start, an old publish time gets a second chance:
                            // the bound stream's publish date is fetched and overwrites
                            // dtPublished. The broadcast is dropped if that stream is missing,
                            // undated or also older than LiveAgeDays; otherwise the stream's date
                            // becomes dtStart.
                            if ((now - dtPublished).TotalDays > LiveAgeDays)
                            {
                                var streams = _auth.YTClient.GetLiveStreams(new string[] { item.ContentDetails.BoundStreamId });
                                if (streams == null)
                                {
                                    continue;
                                }
                                var firstOrDefault = streams.ElementAtOrDefault(0);
                                if (firstOrDefault == null || !DateTime.TryParse(firstOrDefault.Snippet.PublishedAtRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out dtPublished))
                                {
                                    continue;
                                }
                                if ((now - dtPublished).TotalDays > LiveAgeDays)
                                {
                                    continue;
                                }
                            }

                            dtStart = dtPublished;
                        }

                        // scheduled is true only for broadcasts that had a scheduled start time.
                        LiveEvent ev = LoadFromLiveBroadcast(item, dtStart);
                        ev.scheduled = haveFuture;
                        liveEvents.Add(ev);
                    }
                }
            }

            // Active broadcasts skip the age filter and are always listed as unscheduled, with no
            // start date.
            if (activeBroadcasts != null)
            {
                foreach (var item in activeBroadcasts)
                {
                    if (item.Snippet != null)
                    {
                        LiveEvent ev = LoadFromLiveBroadcast(item);
                        ev.scheduled = false;
                        liveEvents.Add(ev);
                    }
                }
            }

            return liveEvents;
        }

        /// <summary>
        /// Handles messages from the page after the base class has seen them; for every name
        /// handled here, param is a URL query string. Other names fall through and nothing is done.
        /// </summary>
        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);
            switch (methodName)
            {
                case "dialog-resized":
                    {
                        // The page's width and height are scaled by the overlay factors and
                        // rounded, with .5 going to the even number. Example: 605 × 1.5 = 907.5
                        // gives 908. An unchanged size returns early, so the form isn't resized or
                        // re-centered.
                        NameValueCollection collection = HttpUtility.ParseQueryString(param);
                        string rawHeight = collection["height"];
                        string rawWidth = collection["width"];
                        int width = (int)Math.Round((double)(int.Parse(rawWidth) * Overlay.ScaleX), 0);
                        int height = (int)Math.Round((double)(int.Parse(rawHeight) * Overlay.ScaleY), 0);
                        if (width == Width && height == Height)
                        {
                            return;
                        }
                        Width = width;
                        Height = height;
                        CefResize(Width, Height, false, false);
                        CenterToArea(_parentRect);

                        return;
                    }
                case "close-dialog":
                    {
                        // Cancel is reported twice, through DialogResult and args.Cancel. Close is
                        // queued on the UI thread when the call arrives from another thread.
                        DialogResult = DialogResult.Cancel;
                        args.Cancel = true;
                        this.BeginInvokeIfRequired(Close);

                        return;
                    }
                case "browse-button-clicked":
                    {
                        // Filter entries are description|pattern pairs; the first pair combines
                        // every supported extension.
                        string filter = _parent.GetLocalizedText("ofdThumbnailFilterText") + " (*.png, *.jpg, *.jpeg, *.jpe, *.jfif, *.exif, *.avif, *.heic, *.heif, *.hif, *.webp, *.tiff, *.tif)" +
                                        "|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.exif;*.avif;*.heic;*.heif;*.hif;*.webp;*.tiff;*.tif" +
                                        "|PNG (*.png)" +
                                        "|*.png" +
                                        "|JPEG (*.jpg, *.jpeg, *.jpe, *.jfif, *.exif)" +
                                        "|*.jpg;*.jpeg;*.jpe;*.jfif;*.exif" +
                                        "|AV1 (*.avif)" +
                                        "|*.avif" +
                                        "|HEIC (*.heic, *.heif, *.hif)" +
                                        "|*.heic;*.heif;*.hif" +
                                        "|WebP (*.webp)" +
                                        "|*.webp" +
                                        "|TIFF (*.tiff, *.tif)" +
                                        "|*.tiff;*.tif";
                        string initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        string ofdTitle = _parent.GetLocalizedText("ofdThumbnailTitle");
                        bool multiSelect = false;
                        StreamPopup2 owner = this;
                        string file = null;
                        // The host's file dialog is shown on the UI thread with this form as
                        // owner; an empty result means nothing was picked.
                        this.InvokeIfRequired(() => file = (string)_host.CallFunction2("getfile", filter, initialDir, ofdTitle, multiSelect, owner));
                        if (string.IsNullOrEmpty(file))
                        {
                            return;
                        }
                        // 2097152 bytes is 2 MiB (2 × 1024 × 1024), and a file of exactly that
                        // size is accepted. A bigger file is refused with a message titled after
                        // the host's main window, and ThumbnailFile keeps its earlier value.
                        FileInfo fi = new FileInfo(file);
                        long length = fi.Length;
                        if (length <= 2097152)
                        {
                            ThumbnailFile = file;
                            ProcessJSCallback("set-thumbnail-filepath", Utils.SafeEscapeDataString(ThumbnailFile));
                            return;
                        }
                        Form form = _host.CallFunction2("getmainform") as Form;
                        frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileIsBiggerThan2MB"), form.Text, null, new MessageBoxIcon?(MessageBoxIcon.Hand));
                        return;
                    }
                case "start-broadcast":
                    {
                        // Reads the user's choices from the page: missing text fields become
                        // empty, privacy falls back to "public" and latency to "normal". dateEnd2
                        // is parsed as local time and stays DateTime.MinValue when dateEnd is
                        // empty or unparseable.
                        NameValueCollection collection = HttpUtility.ParseQueryString(param);
                        id = collection["id"] ?? string.Empty;
                        title = collection["title"] ?? string.Empty;
                        description = collection["description"] ?? string.Empty;
                        tags = collection["tags"] ?? string.Empty;
                        category = collection["category"] ?? string.Empty;
                        privacy = (collection["privacy"] ?? "public");
                        latencyPreference = (collection["latencyPreference"] ?? "normal");
                        dateEnd = collection["dateEnd"] ?? string.Empty;
                        DateTime.TryParse(dateEnd, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out dateEnd2);
                        // Each boolean flag follows the same rule: a value that is missing or not
                        // accepted by bool.TryParse, which ignores case, gives false.
                        string enableDvrParam = collection["enableDvr"];
                        bool enableDvr;
                        if (string.IsNullOrEmpty(enableDvrParam))
                        {
                            this.enableDvr = false;
                        }
                        else
                        {
                            if (bool.TryParse(enableDvrParam, out enableDvr))
                            {
                                this.enableDvr = enableDvr;
                            }
                            else
                            {
                                this.enableDvr = false;
                            }
                        }
                        string useBackupServerParam = collection["useBackupServer"];
                        bool useBackupServer;
                        if (string.IsNullOrEmpty(useBackupServerParam))
                        {
                            this.useBackupServer = false;
                        }
                        else
                        {
                            if (bool.TryParse(useBackupServerParam, out useBackupServer))
                            {
                                this.useBackupServer = useBackupServer;
                            }
                            else
                            {
                                this.useBackupServer = false;
                            }
                        }
                        string enable360VideoParam = collection["enable360Video"];
                        bool enable360Video;
                        if (string.IsNullOrEmpty(enable360VideoParam))
                        {
                            this.enable360Video = false;
                        }
                        else
                        {
                            if (bool.TryParse(enable360VideoParam, out enable360Video))
                            {
                                this.enable360Video = enable360Video;
                            }
                            else
                            {
                                this.enable360Video = false;
                            }
                        }
                        string manualTransitionParam = collection["manualTransition"];
                        bool manualTransition;
                        if (string.IsNullOrEmpty(manualTransitionParam))
                        {
                            this.manualTransition = false;
                        }
                        else
                        {
                            if (bool.TryParse(manualTransitionParam, out manualTransition))
                            {
                                this.manualTransition = manualTransition;
                            }
                            else
                            {
                                this.manualTransition = false;
                            }
                        }
                        // IngestionType is copied as sent and becomes null when the page omits it.
                        IngestionType = collection["ingestionType"];
                        string endStreamEventParam = collection["endStreamEvent"];
                        bool endStreamEvent;
                        if (string.IsNullOrEmpty(endStreamEventParam))
                        {
                            this.AutoEndLive = false;
                        }
                        else
                        {
                            if (bool.TryParse(endStreamEventParam, out endStreamEvent))
                            {
                                this.AutoEndLive = endStreamEvent;
                            }
                            else
                            {
                                this.AutoEndLive = false;
                            }
                        }
                        // A thumbnail path, when given, must exist and be at most 2 MiB. Otherwise
                        // a message is shown and the handler returns with the dialog still open,
                        // while the fields above keep the values already read.
                        ThumbnailFile = collection["thumbnailFilePath"];
                        if (!string.IsNullOrEmpty(ThumbnailFile))
                        {
                            FileInfo fileInfo = new FileInfo(ThumbnailFile);
                            if (!fileInfo.Exists)
                            {
                                Form form = _host.CallFunction2("getmainform") as Form;
                                frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileDoesNotExist"), form.Text, null, new MessageBoxIcon?(MessageBoxIcon.Hand));

                                return;
                            }
                            if (fileInfo.Length > 2097152)
                            {
                                Form form = _host.CallFunction2("getmainform") as Form;
                                frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileIsBiggerThan2MB"), form.Text, null, new MessageBoxIcon?(MessageBoxIcon.Hand));

                                return;
                            }
                        }
                        // These two flags need the exact lowercase "true", unlike the TryParse
                        // flags above.
                        AlwaysUseThisInfo = collection["useStreamInfo"] == "true";
                        EnableClosedCaption = collection["enableClosedCaption"] == "true";
                        // Success clears args.Cancel and closes with OK, after which the caller
                        // reads the properties.
                        args.Cancel = false;
                        DialogResult = DialogResult.OK;
                        this.BeginInvokeIfRequired(Close);

                        return;
                    }
                case "link-clicked":
                    {
                        NameValueCollection collection = HttpUtility.ParseQueryString(param);
                        // Only a non-empty url value is opened in the external browser.
                        if (!string.IsNullOrEmpty(collection["url"]))
                        {
                            Utils.OpenLinkInBrowser(collection["url"]);
                        }
                        return;
                    }
            }
        }

        /// <summary>
        /// Id, DateStart, DateEnd, DateEnd2 and the durations are read-only for callers; the other
        /// properties also let the caller seed the dialog before Init.
        /// </summary>
        public string Id => id;
        public string Title { get => title; set => title = value; }
        public string Description { get => description; set => description = value; }
        public string Tags { get => tags; set => tags = value; }
        public string Category { get => category; set => category = value; }
        public string Privacy { get => privacy; set => privacy = value; }
        public string LatencyPreference { get => latencyPreference; set => latencyPreference = value; }
        public string DateStart => dateStart;
        public bool EnableDvr { get => enableDvr; set => enableDvr = value; }
        public bool UseBackupServer { get => useBackupServer; set => useBackupServer = value; }
        public bool Enable360Video { get => enable360Video; set => enable360Video = value; }
        public bool ManualTransition { get => manualTransition; set => manualTransition = value; }
        public string DateEnd => dateEnd;
        public DateTime DateEnd2 => dateEnd2;
        public double DurationHour => durationHour;
        public double DurationMin => durationMin;
        /// <summary>
        /// Read once from configuration (LISTLIVEAGEDAYS / listliveagedays, default 365) and cached
        /// in the static field for all instances. It sets how many days old an upcoming broadcast
        /// may be and still be listed.
        /// </summary>
        internal static float LiveAgeDays
        {
            get
            {
                if (liveAgeDays == null)
                {
                    liveAgeDays = StaticClass.CheckConfig("LISTLIVEAGEDAYS", "listliveagedays", 365f);
                }
                return liveAgeDays.Value;
            }
        }

        /// <summary>
        /// Disposes the designer components before the base CefForm cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: borderless and hidden from the taskbar. Init's SetInitSize call
        /// replaces the 284 by 262 client size set here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StreamPopup2));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 262);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StreamPopup2";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "YouTube Live Video settings";
            ResumeLayout(false);
        }
    }
}
