/*
 * Hosts the Kick pre-stream settings dialog as an HTML page inside a borderless browser form, with
 * the page taken from an embedded resource. On the first page load it sends the page a language
 * file, then the current title, mode, tags, stream-info flag and category as one JSON payload.
 * After that it answers calls from the page: resize, category search, tag search, close, and start
 * broadcast. Starting the broadcast writes the page's values back into the form's properties and
 * sets HasChanges when any of them differ. Category searches go through the parent's auth object,
 * and a single lazily created JavaScriptSerializer handles JSON in both directions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefCOMLib;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Extensions;
using ChannelProps = BriviRa.Quamelix.AddinFramework.ChannelProps;
using Api = Kick.ApiBase.Kick;

namespace Kick
{
    public sealed partial class StreamPopup : CefForm
    {
        public class Category
        {
            public string name { get; set; }
            public string id { get; set; }
        }

        /// <summary>
        /// Payload for "show-prestream-dialog". JavaScriptSerializer writes property names as they
        /// stand, so these lower-case names become the JSON keys. Properties left unset here (fr,
        /// key, server) are serialized as null.
        /// </summary>
        public class PrestreamParams
        {
            public PrestreamParams()
            {
                // The service name is filled in on construction, so every payload carries it
                // without the caller setting it.
                service = Props.ServiceName.ToLower();                
            }

            public string service { get; set; }

            public string title { get; set; }

            public string mode { get; set; }

            public string fr { get; set; }

            public string key { get; set; }

            public string server { get; set; }

            public bool useStreamInfo { get; set; }

            /// <summary>
            /// Holds a single entry that maps the category id to its escaped name. It stays null
            /// when no category name was found.
            /// </summary>
            public Dictionary<string, string> category { get; set; }

            public IEnumerable<string> tags { get; set; }
        }

        /// <summary>
        /// Wraps the map so the callback JSON has the shape {"value":{id:name,...}}.
        /// </summary>
        public class LookupValue
        {
            public IDictionary<string, string> value { get; set; }
        }
        
        /// <summary>
        /// Echoes the page's requestId next to the results, so the page can match each answer to
        /// the query that asked for it.
        /// </summary>
        internal class LookupResult<T>
        {
            public string requestId { get; set; }
            public T results { get; set; }
        }

        /// <summary>
        /// With firstLoadEnd set, OnLoadEnd runs its one-time setup. With doScaling set,
        /// SetInitSize and SetZoomLevel defer to the base-class scaling.
        /// </summary>
        public StreamPopup()
        {
            firstLoadEnd = true;
            doScaling = true;
            this.InitializeComponent();
            _ = DesignMode;
        }

        /// <summary>
        /// The parent must be a Props, because its auth and Host are read straight away. The mixer
        /// rectangle is stored for later re-centring.
        /// </summary>
        public StreamPopup(ChannelProps parent)
            : this()
        {
            _url = getDialogUrl();
            _parent = parent as Props;
            _auth = _parent.auth;
            _parentRect = (Rectangle) _parent.Host.CallFunction2("GetMixerRect", Array.Empty<object>());

            DevDebug = Api.ShowDebugMessages;
        }

        /// <summary>
        /// Returns the cached _url once it is set. Otherwise it asks CefControl for the embedded
        /// prestream_dialog_outputs_kick.html of this assembly.
        /// </summary>
        public string getDialogUrl()
        {
            if (!string.IsNullOrEmpty(_url))
            {
                return _url;
            }

            return CefControl.GetResourceFileContent(Assembly.GetAssembly(GetType()), "prestream_dialog_outputs_kick.html", true);

        }

        public void CenterToArea(Rectangle area)
        {
            Utils.CenterToOwner(Owner, this);
        }

        /// <summary>
        /// Starts at 605x328 before navigating. The page later reports its real size through
        /// "dialog-resized".
        /// </summary>
        internal void Init()
        {
            SetInitSize(605, 328);
            Navigate();
        }

        /// <summary>
        /// With scaling off, the given size is applied directly as the client size, with no
        /// base-class adjustment.
        /// </summary>
        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            if (doScaling)
            {
                base.SetInitSize(clientWidth, clientHeight);
            }
            else
            {
                ClientSize = new Size(clientWidth, clientHeight);
            }
        }

        protected override void SetZoomLevel(ICefBrowser cef)
        {
            if (doScaling)
            {
                base.SetZoomLevel(cef);
            }
        }

        protected override void OnLoadEnd(Overlay o, string url)
        {
            base.OnLoadEnd(o, url);

            // Later loads only get the base handling, so the setup below runs once per dialog.
            if (!firstLoadEnd)
            {
                return;
            }

            var localeName = "prestream_dialog_kick_chrome";
            var localeCode = global::QuameLix.Localization.Localize.Localizer.CultureJS;
            // The host returns the language data for this locale name and JS culture code. Each of
            // the three values is escaped before it is placed into the query-style string.
            var languageData = (string) _parent.Host.CallFunction2("getlanguage", new object[] { localeName, localeCode});

            ProcessJSCallback("set-language-file", $"value={safeEscapeDataString(languageData)}&name={safeEscapeDataString(localeName)}&code={safeEscapeDataString(localeCode)}", DevDebug);

            // An empty Title falls back to DEFAULT_TITLE. Newlines and quotes are
            // backslash-escaped before data-string escaping. The tag Select is deferred, so it
            // runs when serialize enumerates it.
            var prestreamParams = new PrestreamParams
            {
                title    = safeEscapeDataString((string.IsNullOrEmpty(Title) ? DEFAULT_TITLE : Title).Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")),

                mode     = Mode,

                useStreamInfo = AlwaysUseThisStreamInfo,

                tags = Tags.Select(e=>safeEscapeDataString(e.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"))),
            };

            var name = (string) null;
            // With no stored category, it searches DEFAULT_CATEGORY, takes the first hit and
            // stores that hit's id in CategoryId. With a stored id, only the name is fetched. If
            // nothing comes back, name stays null and no category is sent.
            if (string.IsNullOrEmpty(CategoryId))
            {
                var categories = _auth.GetCategories(DEFAULT_CATEGORY, null);
                if (categories != null)
                {
                    var category = categories.ElementAtOrDefault(0);
                    if (category != null && !string.IsNullOrEmpty(category.name))
                    {
                        name = category.name;
                        CategoryId = category.id.ToString();
                    }
                }
            }
            else
            {
                name = _auth.GetCategory(CategoryId);
            }
            
            if (!string.IsNullOrEmpty(name))
            {
                prestreamParams.category = new Dictionary<string, string>()
                {
                    {CategoryId, safeEscapeDataString(name.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"))}
                };
            }

            var serializedParms = serialize(prestreamParams);
            
            // The page receives the whole initial state as a single JSON string.
            ProcessJSCallback("show-prestream-dialog", serializedParms);

            // Sends the preselected category through the same callback that answers searches, so
            // the page can show it as a choice. A null category is sent as a null value.
            doLookupCallback("category-lookup", prestreamParams.category);

            // Cleared before the timer starts, so any reload skips this setup.
            firstLoadEnd = false;

            // One-shot timer: a period of Timeout.Infinite means it fires once, 200 ms after the
            // first load, and re-centres the dialog once the page has had time to settle its size.
            firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, System.Threading.Timeout.Infinite);
        }
        
        /// <summary>
        /// Runs on a timer thread. It releases the timer and then queues the re-centring through
        /// BeginInvokeIfRequired, because WinForms positions must be changed on the form's own
        /// thread.
        /// </summary>
        private void firstLoadDelayTimerCallback(object state)
        {
            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
            frmEx.BeginInvokeIfRequired(this, () => CenterToArea(_parentRect));
        }

        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);

            switch (methodName)
            {
                case "dialog-resized":
                {
                    // The page reports its size in its own pixels, which are scaled by
                    // Overlay.ScaleX and ScaleY. For example, width 400 at ScaleX 1.5 gives 600. A
                    // missing or non-numeric value makes int.Parse throw. The browser resize and
                    // re-centre happen only when the size actually changes.
                    var nameValueCollection = HttpUtility.ParseQueryString(param);
                    var h = nameValueCollection["height"];
                    var w = nameValueCollection["width"];
                    var r = nameValueCollection["reposition"];
                    var width  = (int) Math.Round(int.Parse(w)*Overlay.ScaleX, 0);
                    var height = (int) Math.Round(int.Parse(h)*Overlay.ScaleY, 0);
                    if (width != this.Width || height != this.Height)
                    {
                        Width  = width;
                        Height = height;
                        CefResize(Width, Height, false, false);                        
                        CenterToArea(_parentRect);
                    }

                    break;
                }
                case "category-lookup":
                {
                    // The query text goes to the auth category search, and the results are sent
                    // back as id → escaped name. A null result sends no reply.
                    var nameValueCollection = HttpUtility.ParseQueryString(param);
                    var q = nameValueCollection["q"];
                    var categories = _auth.GetCategories(q, null);
                    if (categories != null)
                    {
                        var dic = categories.ToDictionary(x=>x.id.ToString(), x=>safeEscapeDataString(x.name.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
                        doLookupCallback(methodName, dic);
                    }

                    break;
                }
                case "tags-lookup":
                {
                    // Searches only the tags already held, using a case-insensitive prefix match;
                    // for example, "spe" matches "Speedrun". The requestId is echoed back
                    // unchanged.
                    var nameValueCollection = HttpUtility.ParseQueryString(param);
                    var q = nameValueCollection["q"];
                    var requestId = nameValueCollection["requestId"];
                    doLookupCallback(methodName, requestId, Tags.Where(e => e.StartsWith(q, StringComparison.InvariantCultureIgnoreCase)));
                    break;
                }
                case "close-dialog":
                {
                    // Marks the dialog as cancelled, then closes it through BeginInvokeIfRequired
                    // rather than from inside the page call.
                    DialogResult = DialogResult.Cancel;
                    frmEx.BeginInvokeIfRequired(this, Close);

                    break;
                }
                case "start-broadcast":
                {
                    // Each field is compared with the current value before being overwritten.
                    // HasChanges is only ever set to true here, never cleared. The title variable
                    // is reused to hold the category id and then the tags JSON.
                    var nameValueCollection = HttpUtility.ParseQueryString(param);
                    var title = nameValueCollection["title"];

                    if (title != Title)
                    {
                        HasChanges = true;
                    }

                    Title = title;
                    title = nameValueCollection["category"];
                    
                    if (title != CategoryId)
                    {
                        HasChanges = true;
                    }
                    
                    CategoryId = title;
                
                    // Only the exact string "true" counts as on; a missing value reads as off.
                    if (nameValueCollection["useStreamInfo"] == "true" != AlwaysUseThisStreamInfo)
                    {
                        HasChanges = true;
                    }

                    AlwaysUseThisStreamInfo = nameValueCollection["useStreamInfo"] == "true";

                    title = nameValueCollection["tags"];
                    // Tags arrive as a JSON array string. If the value is empty or missing, the
                    // result is an empty array.
                    var sl = string.IsNullOrEmpty(title) ? new string[0] : deserialize<string[]>(title);

                    string os = string.Join(",", sl);
                    string js = ",";
                    IEnumerable<string> cs = Tags != null ? Tags : new string[0];
                    // The lists are compared as comma-joined strings, so order matters: [a,b]
                    // against [b,a] counts as a change. A null Tags is treated as empty.
                    if (os != string.Join(js, cs))
                    {
                        HasChanges = true;
                    }
                    Tags = sl;
                    DialogResult = DialogResult.OK;
                    frmEx.BeginInvokeIfRequired(this, Close);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the map wrapped in LookupValue to "&lt;methodName&gt;-callback", for example
        /// "category-lookup-callback".
        /// </summary>
        private void doLookupCallback(string methodName, IDictionary<string, string> dic)
        {
            var serializedCategories = serialize(new LookupValue { value = dic });
            ProcessJSCallback(methodName + "-callback", serializedCategories);
        }

        /// <summary>
        /// A sequence passed as T is serialized as a JSON array under "results".
        /// </summary>
        private void doLookupCallback<T>(string methodName, string requestId, T enumerable)
        {
            var lookupResult = new LookupResult<T>
            {
                requestId = requestId,
                results   = enumerable,
            };

            var serializedResults = serialize(lookupResult);
            ProcessJSCallback(methodName + "-callback", serializedResults);
        }
        
        /// <summary>
        /// Creates the serializer on first use and reuses it for every later serialize and
        /// deserialize call.
        /// </summary>
        private string serialize(object obj)
        {
            if (javascriptSerializer == null)
            {
                javascriptSerializer = new JavaScriptSerializer();
            }
            return javascriptSerializer.Serialize(obj);
        }

        private T deserialize<T>(string json)
        {
            if (javascriptSerializer == null)
            {
                javascriptSerializer = new JavaScriptSerializer();
            }

            return javascriptSerializer.Deserialize<T>(json);
        }

        private string safeEscapeDataString(string value)
        {
            return Utils.SafeEscapeDataString(value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the designer layout. Init replaces this ClientSize through SetInitSize, and
        /// "dialog-resized" adjusts the size again later.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(StreamPopup));
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 262);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon) (resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StreamPopup2";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "YouTube Live Video settings";
            this.ResumeLayout(false);
        }
    }
}
