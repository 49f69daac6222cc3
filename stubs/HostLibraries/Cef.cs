// Stand-in for the host's embedded browser (CefForm, CefControl, CefCOMLib), a renderer that is not
// here: pages are not rendered. A form (or a control inside a form) keeps the page it was given,
// lists what the add-in sends to the page, and delivers page calls ("method?query") into the
// add-in, from its Send box or from SendPageCall, as the page would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QuameLix.ControlLibrary.Extensions;

namespace CefCOMLib
{
	/// <summary>The browser instance of a page (not rendered here).</summary>
	public interface ICefBrowser
	{
	}
}

namespace QuameLix.ControlLibrary
{
	/// <summary>
	/// What a page that renders nothing shows: the list of what the add-in sent to it, and a one-line box whose Send
	/// delivers a page call ("method?query") into the add-in, as the page would.
	/// </summary>
	class PageSurface
	{
		readonly ListBox sent = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Name = "lstCallbacks" };

		/// <summary>What the add-in sent to its page: (name, payload).</summary>
		public readonly List<KeyValuePair<string, string>> Callbacks = new List<KeyValuePair<string, string>>();

		public PageSurface(Control page, Action<string, string> sendPageCall)
		{
			var call = new TextBox { Dock = DockStyle.Fill, Name = "txtPageCall" };
			var send = new Button { Text = "Send", Dock = DockStyle.Right, Width = 60, Name = "btnSendPageCall" };
			var bar = new Panel { Dock = DockStyle.Bottom, Height = 24 };
			bar.Controls.Add(call);
			bar.Controls.Add(send);
			page.Controls.Add(sent);
			page.Controls.Add(bar);
			send.Click += (s, e) =>
			{
				var text = call.Text.Trim();
				var q = text.IndexOf('?');
				sendPageCall(q < 0 ? text : text.Substring(0, q), q < 0 ? "" : text.Substring(q + 1));
			};
		}

		/// <summary>Lists what the add-in sent to the page.</summary>
		public void Add(string name, string payload, bool writeToDebug)
		{
			lock (Callbacks) Callbacks.Add(new KeyValuePair<string, string>(name, payload));
			if (writeToDebug) Console.Error.WriteLine($"page callback: {name} {payload}");
			sent.BeginInvokeIfRequired(() => sent.Items.Add(name + ": " + payload));
		}

		/// <summary>Delivers a page's call of its external function: "js_to_c" with (method, callback, parameters) goes to the handler.</summary>
		public static object ExecuteExternal(string func, object[] args, Action<string, string, string> processJSCall)
		{
			if (func == "js_to_c" && args != null && args.Length > 0)
				processJSCall(Convert.ToString(args[0]), args.Length > 1 ? Convert.ToString(args[1]) : "", args.Length > 2 ? Convert.ToString(args[2]) : "");
			return null;
		}
	}

	public class CefForm : Form
	{
		/// <summary>The page to show: its HTML, or the name of a page resource.</summary>
		protected string _url;

		/// <summary>Set until the page's first load has ended (the add-in clears it in OnLoadEnd).</summary>
		public bool firstLoadEnd = true;

		/// <summary>Whether sizes and zoom follow the display scale.</summary>
		protected bool doScaling;

		public static bool DevDebug { get; set; }

		/// <summary>Raised once a form is shown and its page has loaded (after the add-in's OnLoadEnd).</summary>
		public static event Action<CefForm> PageLoaded;

		/// <summary>What the add-in sent to its page: (name, payload).</summary>
		public List<KeyValuePair<string, string>> Callbacks => surface.Callbacks;

		/// <summary>The page shown, or the page resource's name.</summary>
		public string Page { get; private set; }

		readonly PageSurface surface;

		public CefForm()
		{
			surface = new PageSurface(this, SendPageCall);
		}

		public virtual void SetInitSize(int clientWidth, int clientHeight)
		{
			ClientSize = new Size((int)(clientWidth * Overlay.ScaleX), (int)(clientHeight * Overlay.ScaleY));
		}

		public void SetInitSize(int? left, int? top, int width, int height, int? minWidth, int? minHeight)
		{
			SetInitSize(width, height);
			if (left.HasValue && top.HasValue) Location = new Point(left.Value, top.Value);
			if (minWidth.HasValue && minHeight.HasValue) MinimumSize = new Size(minWidth.Value, minHeight.Value);
		}

		/// <summary>A page with a simple resource of the host (e.g. a waiting page) for the service.</summary>
		public void MakeSimpleInstance(string htmlResourceName, string serviceName)
		{
			_url = htmlResourceName;
			Text = string.IsNullOrEmpty(Text) ? serviceName : Text;
			Navigate();
		}

		/// <summary>Loads the page: the load ends later on the form's thread, and OnLoadEnd runs.</summary>
		public void Navigate()
		{
			Page = _url;
			if (!IsHandleCreated)
				CreateHandle();
			BeginInvoke((Action)LoadEnd);
		}

		bool loaded;

		void LoadEnd()
		{
			SetZoomLevel(null);
			OnLoadEnd(new Overlay(), _url);
			loaded = true;
			if (Visible) PageLoaded?.Invoke(this);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (loaded) PageLoaded?.Invoke(this);
		}

		protected virtual void SetZoomLevel(CefCOMLib.ICefBrowser cef)
		{
		}

		protected virtual void OnLoadEnd(Overlay o, string url)
		{
		}

		/// <summary>A call from the page: method and its query-string parameters.</summary>
		public void SendPageCall(string methodName, string param)
		{
			this.InvokeIfRequired(() => OnExecuteExternal2("js_to_c", new object[] { methodName, "", param ?? "" }));
		}

		/// <summary>A call of one of the page's external functions; "js_to_c" (method, callback, parameters) goes to ProcessJSCall.</summary>
		protected virtual object OnExecuteExternal2(string Func, object[] args) => PageSurface.ExecuteExternal(Func, args, ProcessJSCall);

		protected virtual void ProcessJSCall(string methodName, string callback, string param)
		{
			if (DevDebug) Console.Error.WriteLine($"page call: {methodName} {param}");
		}

		protected void ProcessJSCallback(string name, string payload)
		{
			ProcessJSCallback(name, payload, false);
		}

		/// <summary>Sends a callback to the page; here it is listed.</summary>
		protected virtual void ProcessJSCallback(string name, string payload, bool writeToDebug) => surface.Add(name, payload, writeToDebug || DevDebug);

		/// <summary>The page's class name, for debug output.</summary>
		public string ClassName => GetType().Name;

		/// <summary>Runs a script in the page; here it is listed.</summary>
		protected void ExecuteJs(string script) => surface.Add("script", script, DevDebug);

		protected void CefResize(int width, int height, bool left, bool top)
		{
			ClientSize = new Size(width, height);
		}
	}

	/// <summary>The size a page asks its dialog to take.</summary>
	public class DialogResizeEventArgs : EventArgs
	{
		public DialogResizeEventArgs(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public int Width { get; }
		public int Height { get; }
	}

	/// <summary>
	/// A page inside a form. Setting Url loads it (the load ends later on the control's thread: OnLoadEnd, then LoadEnd);
	/// like CefForm it lists what the add-in sends to the page and delivers page calls from its Send box or SendPageCall.
	/// </summary>
	public class CefControl : UserControl
	{
		public static bool DevDebug { get; set; }

		/// <summary>Raised once a visible control's page has loaded (after the add-in's handlers).</summary>
		public static event Action<CefControl> PageLoaded;

		/// <summary>What the add-in sent to its page: (name, payload).</summary>
		public List<KeyValuePair<string, string>> Callbacks => surface.Callbacks;

		readonly PageSurface surface;
		string url;

		/// <summary>The page: its HTML. Setting it loads the page.</summary>
		public string Url
		{
			get => url;
			set
			{
				url = value;
				if (value == null) return;
				if (!IsHandleCreated) CreateHandle();
				BeginInvoke((Action)PageLoad);
			}
		}

		public string ResourceName { get; set; }
		/// <summary>The name of the function the page calls the add-in through ("js_to_c").</summary>
		public string ExternalFunctions { get; set; }
		public bool Transparent { get; set; }
		/// <summary>Set when the page's dialog closes; page calls are then dropped.</summary>
		public bool IsClosingFromJs { get; set; }
		public bool IsClosingAndSkipCefCallsOnClosing => IsClosingFromJs || IsDisposed;

		/// <summary>Runs after OnLoadEnd when the page has loaded.</summary>
		public Action<Overlay, string> LoadEnd { get; set; }
		/// <summary>Receives the page's calls (method, callback, parameters) after ProcessJSCall.</summary>
		public Action<string, string, string> OnProcessJSCall;
		/// <summary>Asked before the page loads; false stops the load.</summary>
		public Func<string, bool> BeforeNavigation;

		public CefControl()
		{
			surface = new PageSurface(this, SendPageCall);
		}

		/// <summary>Whether the page has loaded.</summary>
		public bool Loaded { get; private set; }

		void PageLoad()
		{
			if (IsDisposed || (BeforeNavigation != null && !BeforeNavigation(url)))
				return;
			SetZoomLevel(null);
			var o = new Overlay();
			OnLoadEnd(o, url);
			Loaded = true;
			LoadEnd?.Invoke(o, url);
			if (Visible) PageLoaded?.Invoke(this);
		}

		public virtual void SetZoomLevel(CefCOMLib.ICefBrowser cef)
		{
		}

		protected virtual void OnLoadEnd(Overlay o, string url)
		{
		}

		/// <summary>A call from the page: method and its query-string parameters.</summary>
		public void SendPageCall(string methodName, string param)
		{
			this.InvokeIfRequired(() => OnExecuteExternal2("js_to_c", new object[] { methodName, "", param ?? "" }));
		}

		/// <summary>A call of one of the page's external functions; "js_to_c" goes to ProcessJSCall, then to OnProcessJSCall.</summary>
		protected virtual object OnExecuteExternal2(string Func, object[] args) => PageSurface.ExecuteExternal(Func, args, (method, callback, param) =>
		{
			ProcessJSCall(method, callback, param);
			OnProcessJSCall?.Invoke(method, callback, param);
		});

		protected virtual void ProcessJSCall(string methodName, string callback, string param)
		{
			if (DevDebug) Console.Error.WriteLine($"page call: {methodName} {param}");
		}

		/// <summary>Sends a callback to the page; here it is listed.</summary>
		protected void ProcessJSCallback(string name, string payload, bool writeToDebug = false) => surface.Add(name, payload, writeToDebug || DevDebug);

		/// <summary>Raises a page event with a JSON payload; here it is listed like a callback.</summary>
		public void cTrigger(string name, string json, bool devDebug) => ProcessJSCallback(name, json, devDebug);

		/// <summary>The page calls every page may make: "dialog-resized" (width, height) and "link-clicked" (url).</summary>
		public void HandleCommonJsMethods(string methodName, string param)
		{
			var query = System.Web.HttpUtility.ParseQueryString(param ?? "");
			if (methodName == "dialog-resized" && int.TryParse(query["width"], out var width) && int.TryParse(query["height"], out var height))
				OnDialogResize(new DialogResizeEventArgs(width, height));
			else if (methodName == "link-clicked")
				Utils.OpenLinkInBrowser(query["url"]);
		}

		protected virtual void OnDialogResize(DialogResizeEventArgs e)
		{
		}

		/// <summary>Fits the browser to the control: nothing renders here, so there is nothing to fit.</summary>
		protected void CefResize()
		{
		}

		protected void CefResize(int width, int height)
		{
		}

		/// <summary>The text of a page resource embedded in the assembly (its manifest name ends with the file name), or null.</summary>
		public static string GetResourceFileContent(Assembly assembly, string fileName, bool cache)
		{
			var key = assembly.FullName + "/" + fileName;
			lock (Contents)
				if (cache && Contents.TryGetValue(key, out var cached))
					return cached;
			var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == fileName || n.EndsWith("." + fileName));
			if (name == null)
				return null;
			string content;
			using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
				content = reader.ReadToEnd();
			if (cache)
				lock (Contents) Contents[key] = content;
			return content;
		}

		static readonly Dictionary<string, string> Contents = new Dictionary<string, string>();
	}
}
