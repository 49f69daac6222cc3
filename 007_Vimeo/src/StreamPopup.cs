/*
 * A borderless CefForm dialog where the user picks or creates a Vimeo live event before streaming.
 * Init sizes the form and loads the embedded HTML page. On the first page load, OnLoadEnd sends
 * the page a language file, fetches events through auth, and sends the serialized PrestreamParams
 * with "show-prestream-dialog". A one-shot 200 ms timer then centers the form. Messages from the
 * page arrive in ProcessJSCall: "dialog-resized" rescales and recenters, "close-dialog" cancels,
 * and "start-broadcast" copies the choices into the form's properties and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QuameLix.CommonUtils;
using QuameLix.ControlLibrary;
using QuameLix.Localization;
using BriviRa.Quamelix.AddinFramework;
using Utils = QuameLix.ControlLibrary.Utils;

namespace Vimeo
{
    public sealed partial class StreamPopup : CefForm
    {

        public StreamPopup()
        {
            // firstLoadEnd makes the setup in OnLoadEnd run once, and doScaling keeps the base
            // class's scaled sizing and zoom.
            firstLoadEnd=true;
            doScaling=true;
            InitializeComponent();
        }
        public StreamPopup(ChannelProps parent) : this()
        {
            // A _url that already has a value is kept; otherwise the embedded prestream HTML
            // resource content is used.
            this._url = getDialogUrl();
            this.parent = parent as Props;
            this.auth = this.parent.auth;
            // The host's mixer rectangle is captured once here and reused for each later
            // centering.
            _parentRect = (Rectangle) parent.Host.CallFunction2("GetMixerRect");
            CefForm.DevDebug = Vimeo.Api.ShowDebugMessages;
        }
        private string getDialogUrl()
        {
            if (!string.IsNullOrEmpty(this._url))
                return this._url;
            else return CefControl.GetResourceFileContent(Assembly.GetAssembly(this.GetType()), @"prestream_dialog_outputs_vimeo.html", true);
        }
        public void CenterToArea(Rectangle area)
        {
            // Centering is done against Owner through Utils; the area argument does not enter the
            // calculation.
            Utils.CenterToOwner(Owner, this);
        }
        internal void Init()
        {
            // Init has to be called after construction: it sets a 605 x 280 client size, scaled by
            // the base when doScaling is true, and then loads the page.
            SetInitSize(605, 280);
            Navigate();
        }
        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            // Without scaling the client size is taken exactly as given.
            if (!doScaling)
            {
                ClientSize = new Size(clientWidth, clientHeight);
                return;
            }
            base.SetInitSize(clientWidth, clientHeight);
        }
        protected override void SetZoomLevel(CefCOMLib.ICefBrowser cef)
        {
          if (!doScaling)
            return;
          base.SetZoomLevel(cef);
        }
        protected override void OnLoadEnd(Overlay o, string url)
        {
            base.OnLoadEnd(o, url);
            // OnLoadEnd fires for every load, but the dialog setup below runs only on the first.
            if (!firstLoadEnd) return;

            string localizerFilename = @"prestream_dialog_vimeo_chrome";
            //local filename, not file uri
            string localizeCode = QuameLix.Localization.Localize.Localizer.CultureJS;
            // The host maps the file name and culture code to a language file URI, which is sent
            // to the page as escaped query pairs.
            string localizeFileUri = (string) parent.Host.CallFunction2("getlanguage", localizerFilename, localizeCode);
            ProcessJSCallback("set-language-file", string.Format("value={0}&name={1}&code={2}",
                safeEscapeDataString(localizeFileUri), safeEscapeDataString(localizerFilename), safeEscapeDataString(localizeCode)), DevDebug);
            List<EventParam> liveEvents = null;
            pbp = new PrestreamParams()
            {
                streamTitle = string.IsNullOrEmpty(StreamTitle) ? "" : safeEscapeDataString(StreamTitle.Replace("\n","\\n").Replace("\"","\\\"").Replace("\\u","\\u")),
                title = string.IsNullOrEmpty(EventTitle) ? "" : safeEscapeDataString(EventTitle.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")),
                liveEvents = liveEvents = getLiveEvents(),
                hasDelay = HasDelay,
                mode = Mode,
                useStreamInfo = AlwaysUseThisInfo
            };
            EventParam eventMatched = null;
            // A match is tried only when an event id is already set and the list holds more than
            // the "new" entry. The matched event then gets the current titles, ingestion type and
            // SRT setting.
            if (!string.IsNullOrEmpty(EventId) && liveEvents.Count > 1)
            {
                eventMatched = liveEvents.Find(e => e.id.Equals(EventId));
                if (eventMatched != null)
                {
                  eventMatched.streamTitle = pbp.streamTitle;
                  eventMatched.title = pbp.title;
                  eventMatched.ingestionType = IngestionType;
                  eventMatched.srtEncryptionEnabled = SrtEncrypted;
                }
            }
            // With no stored id, the first entry, which is always "new", is preselected.
            if (string.IsNullOrEmpty(EventId) && eventMatched == null)
            {
                EventId = liveEvents[0].id;
            }
            pbp.id = EventId;
            string eventString = serialize(pbp);
            ProcessJSCallback("show-prestream-dialog", eventString);

            firstLoadEnd=false;
            // Due once after 200 ms; Timeout.Infinite stops it from repeating.
            firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, Timeout.Infinite);
        }
        private List<EventParam> getLiveEvents()
        {
            // The "new" entry always comes first, so the list is never empty even when fetching
            // fails.
            EventParam neweventparam = new EventParam() { id = "new", liveEvent = parent.GetLocalizedText("NewLiveEventLabel") };
            List<EventParam> liveEvents = new List<EventParam>() { neweventparam };
            Api.Events events = auth.GetAllEvents();

            // On failure the error is shown and only the "new" entry is offered.
            if (!events.IsSuccessful)
            {
                parent.ShowError(this, events.ErrorMessage, parent.Text);
                return liveEvents;
            }
            foreach (var ev in events.data)
            {
              // Events without an RTMPS link, a stream key, or a streamable clip link are left out
              // of the list.
              if(string.IsNullOrEmpty(ev.rtmps_link) || string.IsNullOrEmpty(ev.stream_key) || (ev.streamable_clip == null || string.IsNullOrEmpty(ev.streamable_clip.link)))
                continue;
              EventParam eventparam = new EventParam();
              eventparam.id = ev.Id;
              eventparam.title = ev.title;
              eventparam.streamTitle = ev.stream_title;
              eventparam.ingestionType = IngestionType;
              eventparam.srtEncryptionEnabled = ev.srt_encryption_enabled;
              eventparam.srtLink = ev.srt_link;
              eventparam.srtPassphrase = ev.srt_passphrase;
              
              // Example: title "Weekly Show" with stream title "Ep 3" gives "Weekly Show - Ep 3";
              // an empty stream title gives just "Weekly Show".
              eventparam.liveEvent = eventparam.title + (string.IsNullOrEmpty(eventparam.streamTitle) ? null : " - " + eventparam.streamTitle);
              liveEvents.Add(eventparam);
            }
            return liveEvents;
        }
        private void firstLoadDelayTimerCallback(object state)
        {
            // The timer callback runs off the UI thread, so centering is posted to the form's
            // thread; the timer is then disposed.
            Utility.BeginInvokeIfRequired(this, () => CenterToArea(_parentRect));
            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
        }
        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);
            if (methodName == "dialog-resized")
            {
                NameValueCollection parts = HttpUtility.ParseQueryString(param);
                string newheight = parts["height"];
                string newwidth = parts["width"];
                string reposition = parts["reposition"];
                
                // The page reports unscaled sizes. Example: width 605 with ScaleX 1.5 gives 907.5,
                // which Math.Round's default to-even rounding makes 908.
                int w = (int)Math.Round(int.Parse(newwidth)*Overlay.ScaleX, 0);
                int h = (int)Math.Round(int.Parse(newheight)*Overlay.ScaleY, 0);

                // An unchanged size skips the resize and the recentering.
                if(w == Width && h == Height)
                    return;
                Width = w;
                Height = h;
                                
                CefResize(Width, Height, false, false);
                CenterToArea(_parentRect);
            }
            else if (methodName == "close-dialog")
            {
                DialogResult = DialogResult.Cancel;
                // Close goes through BeginInvokeIfRequired so it runs on the form's own thread.
                Utility.BeginInvokeIfRequired(this, Close);
            }
            else if (methodName == "start-broadcast")
            {
                NameValueCollection parts = HttpUtility.ParseQueryString(param);
                EventId = parts["id"];
                StreamTitle = parts["streamTitle"];
                EventTitle = parts["title"];
                string ei = parts["ingestionType"];
                if (!string.IsNullOrEmpty(ei))
                  IngestionType = ei;
                string se = parts["srtEncryptionEnabled"];
                // Only "1" or "true" turn SRT encryption on, and any other non-empty value turns
                // it off. An empty value keeps the previous setting.
                if (!string.IsNullOrEmpty(se))
                  SrtEncrypted = se == "1" || se=="true";
                if (!EventId.Equals("new"))
                {
                  // For an existing event, the original titles and SRT link and passphrase come
                  // from the list sent to the page, looked up by id.
                  EventParam oe = pbp.liveEvents.Find(e => e.id == EventId);
                  OriginalEventTitle = oe.title;
                  OriginalStreamTitle = oe.streamTitle;
                  SrtLink = oe.srtLink;
                  SrtPassphrase = oe.srtPassphrase;
                }
                // Only the exact string "true" sets the flag.
                AlwaysUseThisInfo = parts["useStreamInfo"] == "true";
                DialogResult = DialogResult.OK;
                Utility.BeginInvokeIfRequired(this, Close);
            }
        }

        /// <summary>
        /// Wraps the dictionary as {"value":{...}} and replies to the page on
        /// "&lt;methodName&gt;-callback"; for example, "lookup" is answered on "lookup-callback".
        /// </summary>
        private void doLookupCallback(string methodName, IDictionary<string, string> dic)
        {
            LookupValue lv = new LookupValue();
            lv.value = dic;
            string mixerParams = serialize(lv);
            ProcessJSCallback(methodName + "-callback", mixerParams);
        }

        private string serialize(object obj)
        {
            // Created on first use and reused for later calls.
            if (javascriptSerializer == null)
                javascriptSerializer = new JavaScriptSerializer();
            return javascriptSerializer.Serialize(obj);
        }

        private string safeEscapeDataString(string value)
        {
            return Utils.SafeEscapeDataString(value);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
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
            this.Name = "StreamPopup2";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "YouTube Live Video settings";
            this.ResumeLayout(false);

        }
        internal partial class PrestreamParams
        {
            public PrestreamParams()
            {
                // Sends the page the lowercase service name and the three ingestion types it may
                // offer.
                service = Vimeo.Props.ServiceName.ToLower();
                ingestionTypes = new List<string>() {"rtmps", "rtmp", "srt"};
            }
        }

        internal class LookupValue
        {
            public LookupValue() {}
            /// <summary>
            /// Serialized under the property name "value", which is what the page receives.
            /// </summary>
            public IDictionary<string, string> value;
        }
        
        internal partial class EventParam
        {
            public string ingestionType

            {
                get
                {
                    // An unset or empty value reads as "rtmps", and the getter stores that default
                    // so later reads agree.
                    if (string.IsNullOrEmpty(_ingestionType))
                    {
                        _ingestionType = "rtmps";
                    }
                    return _ingestionType;
                }
                set
                {
                    _ingestionType = value;
                }
            }


            public EventParam() { }
        }
     

        
        #endregion
    }

}
