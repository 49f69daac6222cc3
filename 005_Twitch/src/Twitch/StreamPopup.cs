/*
 * Hosts an HTML pre-stream dialog for Twitch inside a borderless browser form and moves stream
 * settings between the host's Stream* properties and the page. The constructor loads the page from
 * an embedded resource, caches the host's main-window rectangle and centres on it. Init then sizes
 * the form and navigates. On the first load end, language data and a JSON snapshot of the current
 * Stream* values are pushed to the page, so those values must be set before Init. The page calls
 * back through ProcessJSCall to resize, run lookups, cancel, or submit; a submit writes the values
 * back and closes with DialogResult.OK.
 */
using CefCOMLib;
using Newtonsoft.Json;
using BriviRa.Quamelix.AddIn;
using BriviRa.Quamelix.AddinFramework;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Extensions;
using QuameLix.Localization.Localize;
using Utils = BriviRa.Quamelix.AddinFramework.Utils;

namespace Twitch
{
	public sealed partial class StreamPopup : CefForm
	{
		/// <summary>
		/// The casts of parent to frmTwitchProps and of its OAuth to OAuthTwitch throw
		/// InvalidCastException for other types. In design mode the method returns before any host
		/// call.
		/// </summary>
		public StreamPopup(ChannelProps parent)
		{
			// Gates the one-time push of data to the page in OnLoadEnd; the delay timer clears it.
			this.firstLoadEnd = true;
			this.doScaling = true;
			this.InitializeComponent();
			if (base.DesignMode)
			{
				return;
			}
			this._url = CefControl.GetResourceFileContent(Assembly.GetAssembly(base.GetType()), "prestream_dialog_outputs_twitch.html", true);
			this._parent = parent;
			this._props = (frmTwitchProps)parent;
			this._auth = (OAuthTwitch)this._props.OAuth;
			CefForm.DevDebug = parent.devDebug;
			// The host returns the main window bounds through a named call. They are kept so the
			// dialog can be re-centred on them after each resize.
			this._mainFormRect = (Rectangle)this._parent.Host.CallFunction2("getmainformrect", new object[0]);
			this.CenterToArea(this._mainFormRect);
		}

		/// <summary>
		/// When the properties form is visible, WinForms centres on the parent; otherwise the
		/// centre is computed. Example: area at (100,50) sized 800x600 and a 400x300 form gives x =
		/// 900-400-200 = 300 and y = 650-300-150 = 200, so the form's centre (500,350) matches the
		/// area's centre.
		/// </summary>
		public void CenterToArea(Rectangle area)
		{
			if (this._props.Visible)
			{
				base.StartPosition = FormStartPosition.CenterParent;
			}
			else
			{
				base.StartPosition = FormStartPosition.Manual;
				base.Location = new Point(area.Right - area.Width / 2 - base.Width / 2, area.Bottom - area.Height / 2 - base.Height / 2);
			}
		}

		internal void Init()
		{
			// Initial client size, passed through the scaling base implementation because
			// doScaling is true.
			this.SetInitSize(605, 461);
			base.Navigate();
		}

		/// <summary>
		/// With doScaling false the size is applied unscaled.
		/// </summary>
		public override void SetInitSize(int clientWidth, int clientHeight)
		{
			if (this.doScaling)
			{
				base.SetInitSize(clientWidth, clientHeight);
				return;
			}
			base.ClientSize = new Size(clientWidth, clientHeight);
		}

		protected override void SetZoomLevel(ICefBrowser cef)
		{
			if (this.doScaling)
			{
				base.SetZoomLevel(cef);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread, so the re-centre is marshalled to the UI thread. After it
		/// runs, later page loads no longer resend language and values.
		/// </summary>
		private void firstLoadDelayTimerCallback(object state)
		{
			this.firstLoadEnd = false;
			this.firstLoadDelayTimer.Dispose();
			this.firstLoadDelayTimer = null;
			this.BeginInvokeIfRequired(new Action(() => this.CenterToArea(this._mainFormRect)));
		}

		protected override void OnLoadEnd(QuameLix.ControlLibrary.Overlay o, string url)
		{
			base.OnLoadEnd(o, url);
			if (this.firstLoadEnd)
			{
				// The host looks up language data by this key and the JS culture. The result is
				// sent to the page as a URL-escaped query string under set-language-file.
				string localeName = "prestream_dialog_vimeo_chrome";
				string cultureJS = Localizer.CultureJS;
				string languageData = (string)this._parent.Host.CallFunction2("getlanguage", new object[]
				{
					localeName,
					cultureJS
				});
				this.ProcessJSCallback("set-language-file", string.Format("value={0}&name={1}&code={2}", Utils.SafeEscapeDataString(languageData), Utils.SafeEscapeDataString(localeName), Utils.SafeEscapeDataString(cultureJS)), CefForm.DevDebug);
				// Text values get newlines and double quotes turned into JS escapes, then URL
				// escaping. A null or empty title is sent as an empty string.
				this.pbp = new StreamPopup.PrestreamParams
				{
					title = ((string.IsNullOrEmpty(this.StreamTitle) ? "" : Utils.SafeEscapeDataString(this.StreamTitle.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")))),
					rerun = this.StreamRerun,
					is_branded_content = this.StreamIsBrandedContent,
					useStreamInfo = this.AlwaysUseThisStreamInfo,
					mode = this.Mode
				};
				KeyValuePair<string, string> streamCategory = this.StreamCategory;
				// Category and language are only sent when their key is non-empty; otherwise the
				// fields keep their defaults.
				if (!string.IsNullOrEmpty(streamCategory.Key))
				{
					this.pbp.category = new KeyValuePair<string, string>(streamCategory.Key, Utils.SafeEscapeDataString(streamCategory.Value.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
				}
				KeyValuePair<string, string> streamLanguage = this.StreamLanguage;
				if (!string.IsNullOrEmpty(streamLanguage.Key))
				{
					this.pbp.stream_language = new KeyValuePair<string, string>(streamLanguage.Key, Utils.SafeEscapeDataString(streamLanguage.Value.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
				}
				if (this.StreamTags != null && this.StreamTags.Count<string>() > 0)
				{
					this.pbp.tags = (from e in this.StreamTags
									 select Utils.SafeEscapeDataString(e.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"))).ToList<string>();
				}
				// Only labels whose id appears in the auth object's label list are sent, matched
				// case-insensitively, with the label's name as the value. Selected ids not in that
				// list are dropped.
				if (this.StreamContentClassificationLabels != null && this.StreamContentClassificationLabels.Count<string>() > 0)
				{
					Dictionary<string, string> labels = new Dictionary<string, string>();
					foreach (ContentClassificationLabel contentClassificationLabel in from e in this._auth.CCLs
																					 where this.StreamContentClassificationLabels.Contains(e.id, StringComparer.InvariantCultureIgnoreCase)
																					 select e)
					{
						labels[contentClassificationLabel.id] = Utils.SafeEscapeDataString(contentClassificationLabel.name.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
					}
					this.pbp.content_classification_labels = labels;
				}
				// Uses the shared settings, so dictionaries and key-value pairs take the
				// converters' JSON shape.
				string param = JsonConvert.SerializeObject(this.pbp, this.jsonSerializerSettings);
				this.ProcessJSCallback("show-prestream-dialog", param);
				// One-shot timer, 200 ms and no period (Timeout.Infinite). Until it fires, firstLoadEnd stays
				// true, so only the first load in that window pushes language and values to the
				// page; the callback then re-centres once the page has had time to report its
				// size.
				this.firstLoadDelayTimer = new System.Threading.Timer(new TimerCallback(this.firstLoadDelayTimerCallback), null, 200, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Dispatches page calls by method name. Unrecognised names are handled only by the base
		/// class.
		/// </summary>
		protected override void ProcessJSCall(string methodName, string callback, string param)
		{
			base.ProcessJSCall(methodName, callback, param);
			if (methodName == "dialog-resized")
			{
				NameValueCollection qs = HttpUtility.ParseQueryString(param);
				// The page reports its size unscaled and it is multiplied by the display scale.
				// Example: width 400 with ScaleX 1.5 gives 600. A missing or non-numeric value
				// makes int.Parse throw.
				int width = (int)Math.Round(int.Parse(qs["width"]) * QuameLix.ControlLibrary.Overlay.ScaleX, 0);
				int height = (int)Math.Round(int.Parse(qs["height"]) * QuameLix.ControlLibrary.Overlay.ScaleY, 0);
				// Repeated reports of the same size change nothing, and a real change re-centres
				// the form.
				if (width != base.Width || height != base.Height)
				{
					base.Width = width;
					base.Height = height;
					base.CefResize(base.Width, base.Height, false, false);
					this.CenterToArea(this._mainFormRect);
				}
			}
			else if (methodName == "category-lookup")
			{
				string q = HttpUtility.ParseQueryString(param)["q"];
				IDictionary<string, string> categories = this._auth.GetCategories(q);
				Dictionary<string, string> results = new Dictionary<string, string>();
				if (categories != null)
				{
					// When the lookup returns null, an empty dictionary is still sent, so the page
					// always gets a reply.
					results = categories.ToDictionary((KeyValuePair<string, string> x) => x.Key.ToString(), (KeyValuePair<string, string> x) => Utils.SafeEscapeDataString(x.Value.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
				}
				this.doLookupCallback(methodName, results);
			}
			else if (methodName == "stream-language-lookup")
			{
				string q = HttpUtility.ParseQueryString(param)["q"];
				// A culture matches when the query occurs case-insensitively in its two-letter
				// code or its English, display or native name.
				IEnumerable<CultureInfo> cultures = from e in this._auth.AllCultures
												  where e.TwoLetterISOLanguageName.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0 || e.EnglishName.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0 || e.DisplayName.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0 || e.NativeName.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0
												  select e;
				Dictionary<string, string> languages = new Dictionary<string, string>();
				foreach (CultureInfo cultureInfo in cultures)
				{
					// Several cultures share a two-letter code (en-US and en-GB both give "en").
					// The first match keeps the key, and its native name becomes the value.
					if (!languages.ContainsKey(cultureInfo.TwoLetterISOLanguageName))
					{
						languages[cultureInfo.TwoLetterISOLanguageName] = cultureInfo.NativeName;
					}
				}
				this.doLookupCallback(methodName, languages);
			}
			else if (methodName == "tags-lookup")
			{
				NameValueCollection query = HttpUtility.ParseQueryString(param);
				string q = query["q"];
				string requestId = query["requestId"];
				// Searches the tags sent at first load, which are already escaped, with a
				// case-sensitive prefix match. When there are no tags, no callback is sent.
				IEnumerable<string> tags = this.pbp.tags;
				if (tags != null && tags.Count<string>() > 0)
				{
					IEnumerable<string> results = from e in tags
												  where e.StartsWith(q)
												  select e;
					this.doLookupCallback(methodName, requestId, results);
				}
			}
			else if (methodName == "classification-lookup")
			{
				NameValueCollection query = HttpUtility.ParseQueryString(param);
				string q = query["q"];
				string requestId = query["requestId"];
				// Matches the query in a label's name or id. ToDictionary throws if two matching
				// labels share an id.
				IEnumerable<ContentClassificationLabel> ccLs = this._auth.CCLs;
				Dictionary<string, string> results = new Dictionary<string, string>();
				if (ccLs != null)
				{
					results = (from e in ccLs
							   where e.name.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0 || e.id.IndexOf(q, StringComparison.InvariantCultureIgnoreCase) >= 0
							   select e).ToDictionary((ContentClassificationLabel k) => k.id, (ContentClassificationLabel v) => Utils.SafeEscapeDataString(v.name.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")));
				}
				this.doLookupCallback(methodName, requestId, results);
			}
			else if (methodName == "close-dialog")
			{
				// The close is queued through BeginInvokeIfRequired so it runs on the UI thread
				// after this call returns.
				base.DialogResult = DialogResult.Cancel;
				this.BeginInvokeIfRequired(new Action(base.Close));
			}
			else if (methodName == "start-broadcast")
			{
				// Reads the submitted form back into the properties. Category and language keep
				// only their keys, with empty values. Tags and labels arrive as JSON objects of
				// which only the keys are kept. Each flag is true only for the exact text "true".
				NameValueCollection query = HttpUtility.ParseQueryString(param);
				this.StreamTitle = query["title"];
				this.StreamCategory = new KeyValuePair<string, string>(query["category"], "");
				this.StreamLanguage = new KeyValuePair<string, string>(query["stream_language"], "");
				Dictionary<string, string> entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(query["tags"], this.jsonSerializerSettings);
				this.StreamTags = entries.Keys;
				entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(query["content_classification_labels"], this.jsonSerializerSettings);
				this.StreamContentClassificationLabels = (from x in entries
														  select x.Key).ToList<string>();
				this.StreamRerun = (query["rerun"] == "true");
				this.StreamIsBrandedContent = (query["is_branded_content"] == "true");
				this.AlwaysUseThisStreamInfo = (query["useStreamInfo"] == "true");
				base.DialogResult = DialogResult.OK;
				this.BeginInvokeIfRequired(new Action(base.Close));
			}
		}

		internal bool IsClosing
		{
			get
			{
				return this.isClosingCefForm;
			}
		}

		/// <summary>
		/// The flag is set before the base call so that script pushes made during closing are
		/// skipped. A cancelled close still leaves DialogResult as Cancel.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			this.isClosingCefForm = true;
			base.OnFormClosing(e);
			if (e.Cancel)
			{
				base.DialogResult = DialogResult.Cancel;
			}
		}

		/// <summary>
		/// Nothing is pushed to the page once closing has begun, after disposal, or before the
		/// window handle exists. If the base call throws InvalidOperationException and the handle
		/// is gone, the c_to_js call is sent through ExecuteJs, with optional debug logging before
		/// and after. Other exceptions propagate.
		/// </summary>
		protected override void ProcessJSCallback(string callback, string result, bool writeToDebug)
		{
			if (!this.IsClosing && !base.IsDisposed && base.IsHandleCreated)
			{
				try
				{
					base.ProcessJSCallback(callback, result, writeToDebug);
				}
				catch (InvalidOperationException)
				{
					if (!base.IsHandleCreated)
					{
						if (writeToDebug)
						{
							Utils.WriteToDebugView(string.Format("C# calling Js :: class: {2} :: method: {0} :: param: {1}", callback, result, base.ClassName + " :: " + this.Name));
						}
						base.ExecuteJs(string.Format("{0}('{1}','{2}');", "c_to_js", callback, result));
						if (writeToDebug)
						{
							Utils.WriteToDebugView(string.Format("C# called Js :: class: {2} :: method: {0} :: param: {1}", callback, result, base.ClassName + " :: " + this.Name));
						}
					}
				}
			}
		}

		/// <summary>
		/// Reply shape for lookups without a request id: the dictionary is wrapped in a value field
		/// and sent to "&lt;method&gt;-callback".
		/// </summary>
		private void doLookupCallback(string methodName, IDictionary<string, string> d)
		{
			string result = QuameLix.CommonUtils.Utils.ToJson2<StreamPopup.LookupValue>(new StreamPopup.LookupValue
			{
				value = d
			});
			this.ProcessJSCallback(methodName + "-callback", result);
		}

		/// <summary>
		/// Echoes the page's requestId with the results, so the page can match replies to its
		/// requests.
		/// </summary>
		private void doLookupCallback<T>(string methodName, string requestId, T enumerable)
		{
			string result = JsonConvert.SerializeObject(new StreamPopup.LookupResult<T>
			{
				requestId = requestId,
				results = enumerable
			}, this.jsonSerializerSettings);
			this.ProcessJSCallback(methodName + "-callback", result);
		}

		/// <summary>
		/// Created on first use and then reused for every serialize and deserialize call in this
		/// form.
		/// </summary>
		private JsonSerializerSettings jsonSerializerSettings
		{
			get
			{
				if (this._jsonSerializerSettings == null)
				{
					this._jsonSerializerSettings = new JsonSerializerSettings();
					this._jsonSerializerSettings.Converters.Add(new DictionaryAsArrayConverter());
					this._jsonSerializerSettings.Converters.Add(new KeyValuePairConverter());
				}
				return this._jsonSerializerSettings;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout; Init later replaces the 426x403 client size.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(StreamPopup));
			base.SuspendLayout();
			base.AutoScaleDimensions = new SizeF(9f, 20f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(426, 403);
			base.FormBorderStyle = FormBorderStyle.None;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "StreamPopup";
			base.ShowInTaskbar = false;
			base.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Twitch Update Channel";
			base.ResumeLayout(false);
		}

		internal partial class PrestreamParams
		{
			/// <summary>
			/// Each instance carries the lowercased service name in its service field.
			/// </summary>
			public PrestreamParams()
			{
				this.service = frmTwitchProps.ServiceName.ToLower();
			}
		}

		internal partial class LookupValue
		{
			public LookupValue()
			{
			}
		}

		internal partial class LookupResult<T>
		{
			public LookupResult()
			{
			}
		}
	}
}
