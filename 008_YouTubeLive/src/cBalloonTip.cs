/*
 * Hosts a Chromium-based balloon page that shows YouTube encoding settings and passes the page's
 * calls back into C#. Init stores the service name, current resolution, audio rate, capability
 * flag and mixer frame rate. When the page finishes loading, OnLoadEnd pushes the language file, a
 * JSON map of resolutions with audio-adjusted bitrates, the current resolution, the frame rate and
 * the service through ProcessJSCallback. Calls from the page arrive in OnExecuteExternal2 and are
 * split into method, callback and parameter strings. They then reach ProcessJSCall, which resizes
 * the control when the page reports a new dialog size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QuameLix.ControlLibrary.Extensions;

namespace YouTubeLive
{
	public class cBalloonTip : QuameLix.ControlLibrary.CefControl
	{
		#region Fields

		private string _serviceDesc;
		private string _curResJson;
		private int _curAudioRate;
		private bool _is720plusCapable;
		private decimal _mixerFps;
		private decimal _closestFps;

		#endregion

		#region Constructor

		public cBalloonTip()
			: base()
		{
			InitializeComponent();
			this.Transparent = true;
		}

		#endregion

		#region Protected Method

		protected override void OnLoadEnd(QuameLix.ControlLibrary.Overlay o, string url)
		{
			base.OnLoadEnd(o, url);

			#region language file

			string langName = "encoding_settings_baloon_chrome";
			string cultCD = QuameLix.Localization.Localize.Localizer.CultureJS;
			// The parent must be an fBalloontip whose ParentProps is a ChannelProps. The host's
			// "getlanguage" call returns the strings for the current culture.
			string LangFile =
					((BriviRa.Quamelix.AddinFramework.ChannelProps)((YouTubeLive.fBalloontip)Parent).ParentProps).Host.CallFunction2("getlanguage", langName, cultCD).ToString();
			ProcessJSCallback("set-language-file",
				$"value={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(LangFile)}&name={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(langName)}&code={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(cultCD)}",
				DevDebug);

			#endregion

			// Enumerable.ToArray copies each row, so the scaling and audio subtraction below leave
			// frmYouTubeLive.ResList untouched.
			int[][] sorted = frmYouTubeLive.ResList.Select((a) => a.ToArray()).ToArray();
			if (frmYouTubeLive.Allow60FpsForYouTubeLive)
			{
				// Rows are matched to ResListByFps by position: the frame rate of the i-th entry
				// decides whether row i has its bitrates raised.
				for (int i = 0; i < frmYouTubeLive.ResListByFps.Count; i++)
				{
					if (frmYouTubeLive.ResListByFps.ElementAt(i).Value > 30)
					{
						// The expression reduces to x * (1 + FpsFactor); with x = 4500 and a
						// factor of 0.5 it gives 6750.
						sorted[i][3] = (int)(((decimal)sorted[i][3] / 30 * 30 * frmYouTubeLive.FpsFactor) + sorted[i][3]);
						sorted[i][4] = (int)(((decimal)sorted[i][4] / 30 * 30 * frmYouTubeLive.FpsFactor) + sorted[i][4]);
						sorted[i][5] = (int)(((decimal)sorted[i][5] / 30 * 30 * frmYouTubeLive.FpsFactor) + sorted[i][5]);
					}
				}
			}

			StringBuilder sbItems = new StringBuilder();
			foreach (int[] item in sorted)
			{
				// Each bitrate is reduced by the current audio rate before it is shown.
				item[3] -= _curAudioRate;
				item[4] -= _curAudioRate;
				item[5] -= _curAudioRate;
				// Row layout as used here is [0] key into ResListByFps, [1] width, [2] height, [3]
				// bitrate, [4] max, [5] min. The entry name reads "720p@60" when [2] is 720 and
				// the mapped frame rate is 60. Each entry starts with a comma.
				sbItems.AppendFormat(",\"{0}p@{7}\" : {{ \"size\" : \"{1} x {2}\", \"bitrate\" : \"{3}\", \"maxbitrate\" : \"{4}\", \"minbitrate\" : \"{5}\", \"skull\" : {6} }}",
							item[2], item[1], item[2], item[3], item[4], item[5], "false", frmYouTubeLive.ResListByFps[item[0]]);
			}

			// Turning the first entry's leading comma into '{' and appending '}' produces one JSON
			// object with no separator bookkeeping.
			sbItems[0] = '{';
			sbItems.Append('}');
			string reslist = sbItems.ToString() + @"";
			ProcessJSCallback("set-resolutions", $@"resolutions=" +
				QuameLix.ControlLibrary.Utils.SafeEscapeDataString(reslist));

			///js set-resolution <resolution-json>
			ProcessJSCallback("set-resolution",
				$"resolution={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(_curResJson)}" +
				$"&is720pluscapable={(_is720plusCapable ? "true" : "false")}");

			///js set-framerate <framerate>
			ProcessJSCallback("set-framerate",
				$"framerate={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(_mixerFps.ToString(System.Globalization.NumberFormatInfo.InvariantInfo))}");

			///js set-service <service-name>
			ProcessJSCallback("set-service",
				$"service={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(_serviceDesc)}");
		}

		/// <summary>
		/// Pushes a newly chosen resolution to the already loaded page, reusing the capability flag
		/// stored by Init.
		/// </summary>
		protected internal void SetSelectedResolution(string curResJson)
		{
			_curResJson = curResJson;
			ProcessJSCallback("set-resolution",
				$"resolution={QuameLix.ControlLibrary.Utils.SafeEscapeDataString(_curResJson)}" +
				$"&is720pluscapable={(_is720plusCapable ? "true" : "false")}");
		}

		#endregion

		#region Public Method

		/// <summary>
		/// Only stores values, which reach the page when OnLoadEnd runs, so this must be called
		/// before loading finishes.
		/// </summary>
		public void Init(string serviceDesc, string curResJson, int curAudioRate, bool is720plusCapable, decimal mixerFps, decimal closestFps)
		{
			_serviceDesc = serviceDesc;
			_curResJson = curResJson;
			_curAudioRate = curAudioRate;
			_is720plusCapable = is720plusCapable;
			_mixerFps = mixerFps;
			_closestFps = closestFps;
		}

		#endregion

		#region Protected Method

		protected override object OnExecuteExternal2(string Func, object[] args)
		{
			// All page calls are dropped while the control is closing.
			if (this.IsClosingAndSkipCefCallsOnClosing) return null;

			#region save params info to string

			StringBuilder sbParam = new StringBuilder();

			if (args != null && args.Length > 0)
				foreach (var item in args)
					sbParam.AppendFormat(",{0}", item);

			// Arguments are joined with commas and the leading comma is dropped: ["a", 1, "x=2"]
			// becomes "a,1,x=2".
			string sParam = sbParam.Length > 0 ? sbParam.ToString().Substring(1) : "";

			#endregion

			#region check if this a sepecific call

			object ret = null; //by default retun null

			string jsCallBack = null;
			string jsRealCallback = null;
			string jsParam = null;

			if (Func == "js_to_c") //if Func call is js_to_c
			{
				// A limit of 3 keeps any later commas inside the parameter:
				// "dialog-resized,cb,width=300,extra" splits into "dialog-resized", "cb" and
				// "width=300,extra".
				string[] rParams = sParam.Split(new string[] { "," }, 3, StringSplitOptions.None);
				if (rParams.Length > 0)
				{
					jsCallBack = rParams[0];
					jsRealCallback = rParams.Length > 1 ? rParams[1] : "";
					jsParam = rParams.Length > 2 ? rParams[2] : "";
				}
			}
			else
			{
				// Any other function name is used as the method itself, with no callback and the
				// whole joined string as the parameter.
				jsCallBack = Func;
				jsRealCallback = "";
				jsParam = sParam;
			}

			if (!string.IsNullOrEmpty(jsCallBack))
			{
				ProcessJSCall(jsCallBack, jsRealCallback, jsParam);

				// Subscribers receive the same three strings after the control's own handling.
				OnProcessJSCall?.Invoke(jsCallBack, jsRealCallback, jsParam);
			}
			#endregion

			// Always returns null to the page.
			return ret;
		}

		protected override void ProcessJSCall(string methodName, string callback, string param)
		{
			if (this.IsClosingAndSkipCefCallsOnClosing) return;

			base.ProcessJSCall(methodName, callback, param);
			if (System.Text.RegularExpressions.Regex.IsMatch(methodName, @"^dialog\-resized$"))
			{
				var dict = QuameLix.ControlLibrary.Utils.SplitQueryString(param, true);
				if (dict.ContainsKey("height") || dict.ContainsKey("width"))
				{
					int setHeight;
					// A missing or unparsable height falls back to the current client height, and
					// the width below does the same.
					if (!int.TryParse(dict.ContainsKey("height") ? dict["height"] : null,
						System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out setHeight))
					{
						setHeight = this.ClientSize.Height;
					}

					int setWidth;
					if (!int.TryParse(dict.ContainsKey("width") ? dict["width"] : null,
						System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out setWidth))
					{
						setWidth = this.ClientSize.Width;
					}

					// Page sizes are scaled by the DPI factors, so a width of 300 at DpiScaleX
					// 1.25 becomes 375.
					Size newSz = new Size(
						(int)Math.Round((double)setWidth * QuameLix.ControlLibrary.Utils.DpiScaleX, 0),
						(int)Math.Round((double)setHeight * QuameLix.ControlLibrary.Utils.DpiScaleY, 0)
					);

					// Nothing happens when the size is unchanged. Otherwise, the control and the
					// Chromium view are resized together through BeginInvokeIfRequired.
					if (this.ClientSize != newSz)
					{
						this.BeginInvokeIfRequired(() =>
						{
							this.ClientSize = newSz;
							base.CefResize(newSz.Width, newSz.Height);
						});
					}
				}
			}
		}

		#endregion

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// cBalloonTip
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(61)))), ((int)(((byte)(61)))), ((int)(((byte)(61)))));
			this.Name = "cBalloonTip";
			this.ResumeLayout(false);

		}

		#endregion
	}
}
