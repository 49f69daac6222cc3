/*
 * Shows streaming settings in a transparent browser page. Init stores the values, and OnLoadEnd
 * pushes the language file, resolution list, selected resolution, frame rate and service to the
 * page. The SetSelected methods re-send single values later. Calls from the page enter through
 * OnExecuteExternal2, which unpacks them into method, callback and parameter and passes them to
 * ProcessJSCall. ProcessJSCall resizes the control on dialog-resized.
 */
using BriviRa.Quamelix.AddinFramework;
using QuameLix.ControlLibrary;
using System.Collections.Generic;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using QuameLix.Localization.Localize;
using Utils = QuameLix.ControlLibrary.Utils;

namespace FacebookLive {
    public partial class cBalloonTip : CefControl {
        public cBalloonTip() {
            InitializeComponent();

            // The designer returns here, so the design surface never gets a transparent control.
            if (DesignMode) {
                return;
            }

            Transparent = true;
        }

        /// <summary>
        /// Relies on Init having run first, because the resolution, frame rate and service values
        /// come from fields Init sets. The parent must be an fBalloontip whose ParentProps is a
        /// ChannelProps, or the casts throw InvalidCastException.
        /// </summary>
        protected override void OnLoadEnd(Overlay o, string url) {
            base.OnLoadEnd(o, url);

            String lang_code = "encoding_settings_baloon_chrome";
            String culture = Localizer.CultureJS;
            String language_file = (String)((ChannelProps)((fBalloontip)Parent).ParentProps).Host.CallFunction2("getlanguage", lang_code, culture);

            ProcessJSCallback("set-language-file", String.Format("value={0}&name={1}&code={2}", Utils.SafeEscapeDataString(language_file), Utils.SafeEscapeDataString(lang_code), Utils.SafeEscapeDataString(culture)), DevDebug);

            SetResolutions();
            ProcessJSCallback("set-resolution", "resolution=" + Utils.SafeEscapeDataString(_curResJson) + "&is720pluscapable=" + (_is720plusCapable ? "true" : "false"));
            ProcessJSCallback("set-framerate", "framerate=" + Utils.SafeEscapeDataString(_curFpsJson.ToString()));
            ProcessJSCallback("set-service", "service=" + Utils.SafeEscapeDataString(_serviceDesc));
        }

        /// <summary>
        /// Builds a JSON object with one member per resolution entry, each written with a leading
        /// comma.
        /// </summary>
        private void SetResolutions() {
            StringBuilder sb = new StringBuilder();

            foreach (List<int> res in _resList) {
                // Each entry holds the ResListByFps key, width, height, bitrate, max bitrate and
                // min bitrate (see FacebookLiveProps.ResList). Keys of 1081 and above (1080p at 60
                // fps) are flagged "skull". For example {1080,1920,1080,4500,6000,3000} is keyed
                // "1080p@" plus the ResListByFps text for 1080, 30.
                sb.AppendFormat(",\"{0}p@{7}\" : {{ \"size\" : \"{1} x {2}\", \"bitrate\" : \"{3}\", \"maxbitrate\" : \"{4}\", \"minbitrate\" : \"{5}\", \"skull\" : {6} }}", res[2], res[1], res[2], res[3], res[4], res[5], res[0] >= 1081 ? "true" : "false", FacebookLiveProps.ResListByFps[res[0]]);
            }

            // Turning the first comma into the opening brace makes ",A,B" into "{A,B}". This needs
            // at least one entry, since an empty builder has no index 0.
            sb[0] = '{';
            sb.Append('}');

            string resList = sb.ToString();
            ProcessJSCallback("set-resolutions", "resolutions=" + Utils.SafeEscapeDataString(resList));
        }

        /// <summary>
        /// Storing the value means a later page load sends it again; the page is also updated at
        /// once.
        /// </summary>
        protected internal void SetSelectedFramerate(decimal curFpsJson) {
            _curFpsJson = curFpsJson;

            ProcessJSCallback("set-framerate", "framerate=" + Utils.SafeEscapeDataString(_curFpsJson.ToString()));
        }

        protected internal void SetSelectedResolution(String curResJson) {
            _curResJson = curResJson;

            ProcessJSCallback("set-resolution", "resolution=" + Utils.SafeEscapeDataString(_curResJson) + "&is720pluscapable=" + (_is720plusCapable ? "true" : "false"));
        }

        /// <summary>
        /// Only stores the values; nothing reaches the page until OnLoadEnd or a SetSelected method
        /// runs.
        /// </summary>
        public void Init(string serviceDesc, String curResJson, List<List<int>> resList, bool is720plusCapable, decimal curFpsJson) {
            _serviceDesc = serviceDesc;
            _curResJson = curResJson;
            _resList = resList;
            _is720plusCapable = is720plusCapable;
            _curFpsJson = curFpsJson;
        }

        /// <summary>
        /// Arguments are joined with commas, and a js_to_c call carries method name, callback and
        /// parameter inside that text. The result is always null.
        /// </summary>
        protected override object OnExecuteExternal2(string Func, object[] args) {
            StringBuilder param = new StringBuilder();

            if (args != null && args.Length > 0) {
                foreach (var i in args) {
                    param.AppendFormat(",{0}", i);
                }
            }

            string tmpParam = (param.Length > 0 ? param.ToString().Substring(1) : "");

            object returnVal = null;
            {
                string tMethodName = null, tCallback = null, tParam = null;

                if (Func == "js_to_c") {
                    // At most three parts keeps commas inside the parameter, so
                    // "dialog-resized,cb,width=300,x" gives method "dialog-resized", callback "cb"
                    // and parameter "width=300,x".
                    String[] bits = tmpParam.Split(new string[] { "," }, 3, StringSplitOptions.None);
                    if (bits.Length > 0) {
                        tMethodName = bits[0];
                        tCallback = bits.Length > 1 ? bits[1] : "";
                        tParam = bits.Length > 2 ? bits[2] : "";
                    }
                } else {
                    tMethodName = Func;
                    tCallback = "";
                    tParam = tmpParam;
                }

                if (!String.IsNullOrEmpty(tMethodName)) {
                    ProcessJSCall(tMethodName, tCallback, tParam);

                    if (OnProcessJSCall != null) OnProcessJSCall(tMethodName, tCallback, tParam);
                }

                return returnVal;
            }
        }

        protected override void ProcessJSCall(string methodName, string callback, string param) {
            // Page calls are dropped once the control is closing, before the base handler sees
            // them.
            if (IsClosingAndSkipCefCallsOnClosing) {
                return;
            }

            base.ProcessJSCall(methodName, callback, param);

            if (Regex.IsMatch(methodName, "^dialog\\-resized$")) {
                var query = Utils.SplitQueryString(param, true);

                if (query.ContainsKey("height") || query.ContainsKey("width")) {
                    int height;
                    // A height that is missing, unparsable or equal to the current pixel height
                    // becomes the current height divided by the DPI scale. That value scales back
                    // to the same pixel height below. The width follows the same rule.
                    if (!query.ContainsKey("height") || !int.TryParse(query["height"], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out height) || ClientSize.Height == height) {
                        height = (int)Math.Round(ClientSize.Height / Utils.DpiScaleY);
                    }

                    int width;
                    if (!query.ContainsKey("width") || !int.TryParse(query["width"], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out width) || ClientSize.Width == width) {
                        width = (int)Math.Round(ClientSize.Width / Utils.DpiScaleX);
                    }

                    // Page values are multiplied by the DPI scale, so a requested height of 250 at
                    // DpiScaleY 1.5 gives 375 pixels. The browser is resized only when the size
                    // changes.
                    Size newSize = new Size((int)Math.Round(width * Utils.DpiScaleX), (int)Math.Round(height * Utils.DpiScaleY));
                    if (ClientSize != newSize) {
                        ClientSize = newSize;
                        CefResize(newSize.Width, newSize.Height);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the control name and a dark grey background while layout is suspended.
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // cBalloonTip
            // 
            this.BackColor = Color.FromArgb(((int)(((byte)(61)))), ((int)(((byte)(61)))), ((int)(((byte)(61)))));
            this.Name = "cBalloonTip";
            this.ResumeLayout(false);
        }
    }
}
