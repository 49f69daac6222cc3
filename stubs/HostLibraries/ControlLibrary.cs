// Stand-in for the host application's control library (QuameLix.ControlLibrary), which is not here:
// the helpers and controls the add-ins and the framework call, doing the plain work for real.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using QuameLix.ControlLibrary.Extensions;

namespace QuameLix.ControlLibrary
{
	public static partial class Utils
	{
		public static string XmlEscape(string unescaped) => unescaped == null ? null : System.Security.SecurityElement.Escape(unescaped);

		public static string XmlUnescape(string escaped) => escaped == null ? null : HttpUtility.HtmlDecode(escaped);

		/// <summary>Processes the waiting window messages; answers whether the program is closing.</summary>
		public static bool DoEvents()
		{
			Application.DoEvents();
			return false;
		}

		public static int MakeDWord(int low, int high) => (high << 16) | (low & 0xffff);

		/// <summary>Centres the form on its owner (or the screen); a form that is closed already is left alone.</summary>
		public static void CenterToOwner(Form owner, Form form)
		{
			try
			{
				if (form.IsHandleCreated && !form.IsDisposed)
					form.InvokeIfRequired(() =>
					{
						var area = owner != null ? owner.Bounds : Screen.FromControl(form).WorkingArea;
						form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
					});
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
			{
				// closed meanwhile
			}
		}

		public static string SafeEscapeDataString(string s) => string.IsNullOrEmpty(s) ? s : Uri.EscapeDataString(s);

		/// <summary>
		/// Opens the address as the user's browser would. No browser is started here: the address is fetched over
		/// HTTP in the background, following redirects, so a sign-in page that sends the browser back to the
		/// add-in's local listener reaches it.
		/// </summary>
		public static void OpenLinkInBrowser(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
				return;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					var request = (HttpWebRequest)WebRequest.Create(uri);
					request.AllowAutoRedirect = true;
					using (var response = request.GetResponse())
					using (var reader = new StreamReader(response.GetResponseStream()))
						reader.ReadToEnd();
				}
				catch (WebException ex)
				{
					Console.Error.WriteLine("browser: " + url + ": " + ex.Message);
				}
			});
		}
	}

	public static class Win32
	{
		public static bool IsWindowTopMost(IntPtr handle) => Control.FromHandle(handle) is Form form && form.TopMost;

		public enum Message : uint
		{
			WM_ACTIVATE = 6,
		}
		/// <summary>The title of one of this program's windows; empty for others.</summary>
		public static string GetWindowText(IntPtr handle) => Control.FromHandle(handle)?.Text ?? "";
	}

	public static class frmEx
	{
		public static void BeginInvokeIfRequired(Control control, Action action)
		{
			if (control.IsHandleCreated) control.BeginInvoke(action); else action();
		}
	}

	/// <summary>The screen scale of the host's overlay windows (no display scaling here).</summary>
	public class Overlay
	{
		public static float ScaleX => 1f;
		public static float ScaleY => 1f;

		static SynchronizationContext context;

		/// <summary>The UI thread's context (taken on first use, which is on the UI thread).</summary>
		public static SynchronizationContext Context => context ?? (context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
	}

	/// <summary>A number box that can also take values under its Minimum when set in code.</summary>
	public class NumericUpDownEx2 : NumericUpDown
	{
		public decimal Minimum2 { get; set; }

		public bool AutoInput { get; set; }

		/// <summary>Sets the value, clamped to Minimum and Maximum.</summary>
		public void SetValueSafe(decimal value)
		{
			Value = Math.Max(Minimum, Math.Min(Maximum, value));
		}
	}

	/// <summary>
	/// The host's message box. Every message shown is kept in Shown; when AutoAnswer is set (a scripted run of the
	/// host, or a test), it answers instead of the user.
	/// </summary>
	public static class frmMessageBox
	{
		public static readonly List<string> Shown = new List<string>();

		public static Func<string, MessageBoxButtons, DialogResult> AutoAnswer;

		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
		{
			lock (Shown) Shown.Add(text);
			Console.Error.WriteLine($"message: {caption}: {text}");
			if (AutoAnswer != null)
				return AutoAnswer(text, buttons);
			return owner == null ? MessageBox.Show(text, caption, buttons, icon, defaultButton) : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
		}

		public static DialogResult Show(IWin32Window owner, string text, string caption) => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

		/// <summary>Unset buttons are OK alone; an unset icon is none.</summary>
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Show(null, text, caption, buttons, icon);

		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons? buttons, MessageBoxIcon? icon)
			=> Show(owner, text, caption, buttons ?? MessageBoxButtons.OK, icon ?? MessageBoxIcon.None);

		/// <summary>The host's full form: otherParams and otherButtons are options of its own page, unused here.</summary>
		public static DialogResult Show(short kind, IWin32Window owner, string message, string title, string otherParams, MessageBoxButtons? buttons, string otherButtons, MessageBoxIcon? icon, MessageBoxDefaultButton? defaultButton, bool html, string p11, string p12, ref string result, DialogResult? closeButtonResult)
		{
			var answer = Show(owner, message, title, buttons ?? MessageBoxButtons.OK, icon ?? MessageBoxIcon.None, defaultButton ?? MessageBoxDefaultButton.Button1);
			result = answer.ToString();
			return answer;
		}

		/// <summary>The same full form, handing the answer out.</summary>
		public static DialogResult Show(int kind, IWin32Window owner, string message, string title, string otherParams, MessageBoxButtons? buttons, string otherButtons, MessageBoxIcon? icon, MessageBoxDefaultButton? defaultButton, bool html, string p11, string p12, out string result, DialogResult? closeButtonResult)
		{
			result = null;
			return Show((short)kind, owner, message, title, otherParams, buttons, otherButtons, icon, defaultButton, html, p11, p12, ref result, closeButtonResult);
		}
	}

	/// <summary>The host library's ping helper: the callback of a timed TCP connect.</summary>
	public class PingThread
	{
		public class ConnectionCallbackInfo
		{
			public string addr;
			public string host;
			public IPAddress ip;
			public ManualResetEvent mre;
			public int port;
			public bool pvDebug;
		}

		/// <summary>
		/// Called when a timed connect attempt completes: signals the waiting pinger when it connected (a refused connect
		/// is no reading; the pinger's wait then times out).
		/// </summary>
		public static void ConnectCallback(IAsyncResult ar)
		{
			try
			{
				// the connect's socket, which the runtime's connect result holds
				((Socket)ar.GetType().GetField("socket").GetValue(ar)).EndConnect(ar);
				(ar.AsyncState as ConnectionCallbackInfo)?.mre?.Set();
			}
			catch (SocketException)
			{
				// refused or unreachable
			}
			catch (ObjectDisposedException)
			{
				// the pinger has finished meanwhile
			}
		}
	}
}
