// Stand-in for the host control library's classes (QuameLix.ControlLibrary.Classes): the local
// listener of external-browser sign-in, the host's script-plugin calls and its settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace QuameLix.ControlLibrary.Classes
{
	public static class StaticClass
	{
		/// <summary>Sign-in runs in the user's browser (not in an embedded page).</summary>
		public static bool UseExternalBrowserForAuth2 => true;
	}

	/// <summary>
	/// The local listener that receives an external-browser sign-in's result. The sign-in pages send the browser to
	/// http://127.0.0.1:PORT/ with the result: a POST body as it is, or the query's parameters as a JSON object.
	/// </summary>
	public class ExternalAuthHandler
	{
		public delegate void OnAuthPost(string param, string content);

		public OnAuthPost OnAuthPostHandler;

		HttpListener listener;
		/// <summary>Hands the result to the thread that started listening (the UI thread).</summary>
		Control marshal;

		/// <summary>Starts listening on a free local port and returns it; null when none could be opened.</summary>
		public string StartPortListener(string service, object options, bool useExternalBrowser)
		{
			StopPortListener(false);
			if (marshal == null)
			{
				marshal = new Control();
				marshal.CreateControl();
				var handle = marshal.Handle;
			}
			for (var attempt = 0; attempt < 5; attempt++)
			{
				var port = FreePort();
				var l = new HttpListener();
				l.Prefixes.Add($"http://127.0.0.1:{port}/");
				try { l.Start(); }
				catch (HttpListenerException) { continue; }
				listener = l;
				new Thread(() => Listen(l)) { IsBackground = true, Name = "auth listener " + service }.Start();
				return port.ToString();
			}
			return null;
		}

		static int FreePort()
		{
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Listen(HttpListener l)
		{
			while (l.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = l.GetContext(); }
				catch (Exception) { return; }
				string content;
				using (var reader = new StreamReader(ctx.Request.InputStream)) content = reader.ReadToEnd();
				var query = ctx.Request.QueryString;
				if (string.IsNullOrEmpty(content))
					content = JsonConvert.SerializeObject(query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]));
				var page = System.Text.Encoding.UTF8.GetBytes("<html><body>Signed in. You can close this window.</body></html>");
				ctx.Response.ContentType = "text/html";
				ctx.Response.ContentLength64 = page.Length;
				ctx.Response.OutputStream.Write(page, 0, page.Length);
				ctx.Response.Close();
				var param = ctx.Request.Url.PathAndQuery;
				var handler = OnAuthPostHandler;
				if (handler == null) continue;
				marshal.BeginInvoke((Action)(() => handler(param, content)));
			}
		}

		public void StopPortListener() => StopPortListener(true);

		public void StopPortListener(bool wait)
		{
			var l = listener;
			listener = null;
			if (l != null && l.IsListening) l.Close();
		}

		public void Close()
		{
			StopPortListener(false);
			marshal?.Dispose();
			marshal = null;
		}
	}

	/// <summary>The host's script-plugin functions; here the window ones, on this program's forms.</summary>
	public class ScriptPluginDllHelper
	{
		public static ScriptPluginDllHelper Instance { get; } = new ScriptPluginDllHelper();

		public object CallXjsDllMethod(string method, List<string> args)
		{
			var handle = args != null && args.Count > 0 && long.TryParse(args[0], out var h) ? new IntPtr(h) : IntPtr.Zero;
			if (!(Control.FromHandle(handle) is Form form))
				return null;
			form.BeginInvoke((Action)(() =>
			{
				if (method.EndsWith(".SetState") && form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
				if (method.EndsWith(".SetForegroundWindow")) form.Activate();
			}));
			return null;
		}
	}
}
