// Stand-in for more of the host's control library (QuameLix.ControlLibrary): the video encoding
// settings dialog, the borderless text box, the wait cursor, the active window, and helpers (display
// scale, query strings, logging, error display), done plainly and for real.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

namespace QuameLix.ControlLibrary
{
	public static partial class Utils
	{
		/// <summary>The display's scale (no display scaling here).</summary>
		public static float DpiScaleX => 1f;
		public static float DpiScaleY => 1f;

		/// <summary>The parameters of a query string ("a=1&amp;b=2", with or without "?"), decoded when <paramref name="decode"/>.</summary>
		public static IDictionary<string, string> SplitQueryString(string query, bool decode)
		{
			var result = new Dictionary<string, string>();
			foreach (var pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var eq = pair.IndexOf('=');
				var key = eq < 0 ? pair : pair.Substring(0, eq);
				var value = eq < 0 ? "" : pair.Substring(eq + 1);
				result[decode ? HttpUtility.UrlDecode(key) : key] = decode ? HttpUtility.UrlDecode(value) : value;
			}
			return result;
		}

		public static void WriteToDebugView(string message) => WriteToDebugView(message, null);

		/// <summary>Writes a line to the debug output (standard error), tagged with its category.</summary>
		public static void WriteToDebugView(string message, string category)
		{
			Console.Error.WriteLine(string.IsNullOrEmpty(category) ? message : $"[{category}] {message}");
		}

		public static void LogException(Exception ex) => LogException(ex, null, null, null);

		public static void LogException(Exception ex, string message, string category, string extra)
		{
			WriteToDebugView($"{message}{(string.IsNullOrEmpty(message) ? "" : ": ")}{ex}{(string.IsNullOrEmpty(extra) ? "" : " " + extra)}", category ?? "exception");
		}

		/// <summary>The "k=v&amp;k2=v2" parameters of a query string, as they are.</summary>
		public static IDictionary<string, string> SplitQueryString(string query) => SplitQueryString(query, false);

		/// <summary>Gives a flat-styled button the host's look: a flat, borderless button.</summary>
		public static void PatchButton(Button button)
		{
			button.FlatStyle = FlatStyle.Flat;
			button.FlatAppearance.BorderSize = 0;
		}

		/// <summary>Logs the error and shows it to the user, with the help text when given.</summary>
		public static void ShowException(Exception ex, string text, string title, string help, bool log)
		{
			if (log) LogException(ex, text, null, null);
			var message = string.Join(Environment.NewLine, new[] { text, ex?.Message, help });
			frmMessageBox.Show(null, message.Trim(), string.IsNullOrEmpty(title) ? Application.ProductName : title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>A page prepared for remote debugging when that is on; there is no remote debugging here, so the page as it is.</summary>
		public static string HandleRemoteDebugXSplit(string html) => html;
	}

	public static class WindowWrapper
	{
		/// <summary>The active window of this program.</summary>
		public static IntPtr GetActiveWindow() => Form.ActiveForm?.Handle ?? IntPtr.Zero;
	}

	/// <summary>A text box drawn without a border.</summary>
	public class BorderlessTextField : TextBox
	{
		public BorderlessTextField()
		{
			BorderStyle = BorderStyle.None;
		}
	}

	/// <summary>Shows the wait cursor until disposed.</summary>
	public class WaitCursor : IDisposable
	{
		readonly Cursor previous = Cursor.Current;

		public WaitCursor()
		{
			Cursor.Current = Cursors.WaitCursor;
		}

		public void Dispose() => Cursor.Current = previous;
	}

	/// <summary>
	/// The host's video encoding settings dialog: resolution, frame rate, keyframe interval, buffer and CBR. The channel form
	/// fills and reads it around ShowDialog; AfterInitFields runs once the fields are filled (and again with true on Reset).
	/// </summary>
	public class VideoEncodingConfig : Form
	{
		public ComboBox cboResolution = new ComboBox { Name = "cboResolution", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 10), Width = 160 };
		public ComboBox cboFPS = new ComboBox { Name = "cboFPS", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 38), Width = 160 };
		public NumericUpDown numKeyInt = new NumericUpDown { Name = "numKeyInt", Location = new Point(100, 66), Maximum = 20 };
		public NumericUpDown numBuffer = new NumericUpDown { Name = "numBuffer", Location = new Point(100, 94), Maximum = 1000000 };
		public NumericUpDown numBuffer2 = new NumericUpDown { Name = "numBuffer2", Visible = false, Maximum = 1000000 };
		public CheckBox chkCBR = new CheckBox { Name = "chkCBR", Text = "CBR", Location = new Point(100, 122) };

		/// <summary>The default keyframe interval (seconds), the rate control mode's name and whether it is CBR.</summary>
		public string d_keyint = "2";
		public string mode;
		public bool cbr;

		public Action<bool> AfterInitFields;

		/// <summary>Raised by Reset before the fields are filled anew; cancel to keep them.</summary>
		public event CancelEventHandler ReconfigClick;

		public VideoEncodingConfig()
		{
			Text = "Video encoding";
			ClientSize = new Size(280, 190);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			var labels = new[] { "Resolution:", "Frame rate:", "Keyframes (s):", "Buffer (kbit):" };
			for (var i = 0; i < labels.Length; i++)
				Controls.Add(new Label { Text = labels[i], Location = new Point(8, 13 + 28 * i), AutoSize = true });
			var ok = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 155) };
			var reset = new Button { Name = "btnReset", Text = "Reset", Location = new Point(120, 155) };
			var cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(200, 155) };
			reset.Click += (s, e) =>
			{
				var args = new CancelEventArgs();
				ReconfigClick?.Invoke(this, args);
				if (!args.Cancel) InitFields(true);
			};
			Controls.AddRange(new Control[] { cboResolution, cboFPS, numKeyInt, numBuffer, numBuffer2, chkCBR, ok, reset, cancel });
			cboFPS.Items.AddRange(new object[] { "25", "30", "50", "60" });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			InitFields(false);
		}

		void InitFields(bool reset)
		{
			if (reset || numKeyInt.Value == 0)
				numKeyInt.Value = decimal.TryParse(d_keyint, out var keyint) ? Math.Min(numKeyInt.Maximum, keyint) : 2;
			chkCBR.Checked = cbr;
			AfterInitFields?.Invoke(reset);
		}

		/// <summary>The chosen frame rate as text.</summary>
		public string GetFps() => cboFPS.Text;
	}
}

namespace QuameLix.ControlLibrary.Extensions
{
	public static class ComboBoxExtensions
	{
		/// <summary>Shows the dictionary's keys in the combo box, with its values as the selected values.</summary>
		public static void BindDictionaryToDataSource(ComboBox comboBox, Dictionary<string, string> dictionary)
		{
			comboBox.DataSource = null;
			comboBox.DisplayMember = "Key";
			comboBox.ValueMember = "Value";
			comboBox.DataSource = dictionary.ToList();
		}
	}
}
