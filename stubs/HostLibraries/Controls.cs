// Stand-in for more of the host application's control library (QuameLix.ControlLibrary): screen scale,
// debug output and error display, query strings, the link label with named links, the video encoding
// dialog's fields and the active window, done for real.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

namespace QuameLix.ControlLibrary
{
	public static partial class Utils
	{
		/// <summary>The screen's scale against 96 dpi (no display scaling here).</summary>
		public static float DpiScaleX => 1f;
		public static float DpiScaleY => 1f;

		/// <summary>Gives a flat-styled button the host's look: a flat, borderless button.</summary>
		public static void PatchButton(Button button)
		{
			button.FlatStyle = FlatStyle.Flat;
			button.FlatAppearance.BorderSize = 0;
		}

		public static void WriteToDebugView(string message) => WriteToDebugView(message, null);

		public static void WriteToDebugView(string message, string category) => Console.Error.WriteLine(string.IsNullOrEmpty(category) ? message : $"[{category}] {message}");

		public static void LogException(Exception ex) => LogException(ex, null, null, null);

		public static void LogException(Exception ex, string message, string category, string extra)
			=> WriteToDebugView($"{message}{(string.IsNullOrEmpty(message) ? "" : ": ")}{ex}{(string.IsNullOrEmpty(extra) ? "" : " " + extra)}", string.IsNullOrEmpty(category) ? "exception" : category);

		/// <summary>Logs the error and shows it to the user, with the help text when given.</summary>
		public static void ShowException(Exception ex, string text, string title, string help, bool log)
		{
			if (log) LogException(ex, text, null, null);
			var message = string.Join(Environment.NewLine, new[] { text, ex?.Message, help });
			frmMessageBox.Show(null, message.Trim(), string.IsNullOrEmpty(title) ? Application.ProductName : title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>The "k=v&amp;k2=v2" parameters of a query string, as they are.</summary>
		public static IDictionary<string, string> SplitQueryString(string query) => SplitQueryString(query, false);

		/// <summary>The parameters of a query string; decode unescapes their values.</summary>
		public static IDictionary<string, string> SplitQueryString(string query, bool decode)
		{
			var result = new Dictionary<string, string>();
			foreach (var pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var eq = pair.IndexOf('=');
				var value = eq < 0 ? "" : pair.Substring(eq + 1);
				result[eq < 0 ? pair : pair.Substring(0, eq)] = decode ? HttpUtility.UrlDecode(value) : value;
			}
			return result;
		}

		/// <summary>A page prepared for remote debugging when that is on; there is no remote debugging here, so the page as it is.</summary>
		public static string HandleRemoteDebugXSplit(string html) => html;
	}

	/// <summary>A link label whose RawText marks links as &lt;a name='x' href='y'&gt;text&lt;/a&gt; (Link.Name x, LinkData y).</summary>
	public class LinkLabelEx : LinkLabel
	{
		string rawText;

		public string RawText
		{
			get => rawText;
			set
			{
				rawText = value ?? "";
				var tag = new Regex("<a\\s*(?:name=['\"](?<name>[^'\"]*)['\"])?\\s*(?:href=['\"](?<href>[^'\"]*)['\"])?\\s*>(?<text>.*?)</a>", RegexOptions.IgnoreCase);
				var text = "";
				var links = new List<Link>();
				var last = 0;
				foreach (Match m in tag.Matches(rawText))
				{
					text += rawText.Substring(last, m.Index - last);
					links.Add(new Link(text.Length, m.Groups["text"].Length, m.Groups["href"].Value) { Name = m.Groups["name"].Value });
					text += m.Groups["text"].Value;
					last = m.Index + m.Length;
				}
				Text = text + rawText.Substring(last);
				Links.Clear();
				foreach (var link in links) Links.Add(link);
			}
		}
	}

	/// <summary>The host's video encoding dialog: the fields the add-ins read and set.</summary>
	public class VideoEncodingConfig : Form
	{
		public ComboBox cboResolution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		public ComboBox cboFPS = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		public NumericUpDown numBuffer = new NumericUpDown { Maximum = 1000000 };
		public NumericUpDown numBuffer2 = new NumericUpDown { Maximum = 1000000 };

		/// <summary>Runs once the fields are filled; reset tells whether they were reset to defaults.</summary>
		public Action<bool> AfterInitFields;

		/// <summary>The chosen frame rate; null for the stage's.</summary>
		public string GetFps() => cboFPS.SelectedItem as string;
	}

	public static class WindowWrapper
	{
		/// <summary>The active window of this program.</summary>
		public static IntPtr GetActiveWindow() => Form.ActiveForm?.Handle ?? IntPtr.Zero;
	}
}
