using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// Helpers shared by the framework and the add-ins: JSON, debug output, XML attributes, encoder
	/// parameter strings and plain HTTP requests.
	/// </summary>
	public static class Utils
	{
		public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);

		public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);

		public static string ToJson<T>(T obj) => JsonConvert.SerializeObject(obj);

		/// <summary>"a=1&amp;b=2" split into its pairs: a to 1, b to 2 (a later key wins).</summary>
		public static Dictionary<string, string> ToDictionary(string s, char pairSeparator, char keyValueSeparator)
		{
			var result = new Dictionary<string, string>();
			foreach (var pair in (s ?? "").Split(new[] { pairSeparator }, StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = pair.Split(new[] { keyValueSeparator }, 2);
				result[kv[0]] = kv.Length > 1 ? kv[1] : "";
			}
			return result;
		}

		/// <summary>Logs the error and shows it to the user in the host's message box; with showHelp the help text is added.</summary>
		public static void ShowException(Exception ex, string text, string title = null, string help = null, bool showHelp = false)
		{
			if (ex != null)
				LogException(ex, text);
			var message = showHelp && !string.IsNullOrEmpty(help) ? text + Environment.NewLine + Environment.NewLine + help : text;
			QuameLix.ControlLibrary.frmMessageBox.Show(null, message, title ?? "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
		}

		/// <summary>A value of the registry (root\subKey, valueName) converted to T, or def when missing or not convertible.</summary>
		public static T ReadRegistry<T>(Microsoft.Win32.RegistryKey root, string subKey, string valueName, T def)
		{
			try
			{
				using (var key = root.OpenSubKey(subKey))
				{
					var value = key?.GetValue(valueName);
					return value == null ? def : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
			{
				return def;
			}
		}

		/// <summary>Writes a line to the debugger output (and standard error), tagged with its category.</summary>
		public static void WriteToDebugView(string message, string category = null)
		{
			var line = string.IsNullOrEmpty(category) ? message : $"[{category}] {message}";
			Debug.WriteLine(line);
			Console.Error.WriteLine(line);
		}

		public static void LogException(Exception ex, string message = null, string category = null, string extra = null)
		{
			WriteToDebugView($"{message}{(string.IsNullOrEmpty(message) ? "" : ": ")}{ex}{(string.IsNullOrEmpty(extra) ? "" : " " + extra)}", category ?? "exception");
		}

		public static string GetXmlValueDef(XmlNode node, string attr, string def) => Xml.GetXmlValueDef(node, attr, def);

		public static void SetAttribute(XmlDocument doc, XmlNode node, string attr, string val) => Xml.SetAttribute(doc, node, attr, val);

		/// <summary>Whether the host's encoder takes a GOP size ("g") parameter.</summary>
		public static bool IsGopSupported => true;

		/// <summary>
		/// Splits an encoder string "codec&amp;key:value&amp;key:value" into the codec name and its parameters; a key
		/// may itself hold colons ("ex:preset:HQ" is key "ex:preset", value "HQ").
		/// </summary>
		public static Dictionary<string, string> ParseEncoderParams(string encoder, out string codec)
		{
			var result = new Dictionary<string, string>();
			foreach (var kv in ParseEncoderParams(encoder, out codec, null))
				result[kv.Key] = kv.Value;
			return result;
		}

		/// <summary>As above, keeping only the parameters the filter (codec, key) accepts, in their order.</summary>
		public static IEnumerable<KeyValuePair<string, string>> ParseEncoderParams(string encoder, out string codec, Func<string, string, bool> filter)
		{
			codec = null;
			var result = new List<KeyValuePair<string, string>>();
			if (string.IsNullOrEmpty(encoder))
				return result;
			var parts = encoder.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var part in parts)
			{
				var colon = part.LastIndexOf(':');
				if (colon < 0)
				{
					if (codec == null) codec = part;
					continue;
				}
				var key = part.Substring(0, colon);
				if (filter == null || filter(codec, key))
					result.Add(new KeyValuePair<string, string>(key, part.Substring(colon + 1)));
			}
			return result;
		}

		/// <summary>As LogException; <paramref name="report"/> false marks a failure worth only a log line (retry later).</summary>
		public static void LogException(Exception ex, string message, string category, string extra, bool report)
		{
			LogException(ex, message, category, report ? extra : (extra + " (retry later)").Trim());
		}

		/// <summary>The characters a channel name may not hold (those of a Windows file name), escaped for use inside a regular expression's [...].</summary>
		public static string InvalidPathChars => System.Text.RegularExpressions.Regex.Escape("<>:\"/\\|?*");

		/// <summary>An rtmp:// (or, when <paramref name="allowSecure"/>, rtmps://) address with a host.</summary>
		public static bool IsValidRtmpUrl(string url, bool allowSecure = true)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) && (uri.Scheme == "rtmp" || (allowSecure && uri.Scheme == "rtmps"));
		}

		/// <summary>An http:// (or, when <paramref name="allowSecure"/>, https://) address with a host.</summary>
		public static bool IsValidHttpUrl(string url, bool allowSecure)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) && (uri.Scheme == Uri.UriSchemeHttp || (allowSecure && uri.Scheme == Uri.UriSchemeHttps));
		}

		/// <summary>The user's web browser program; none is known here (the host library opens links itself).</summary>
		public static string GetDefaultBrowserPath() => null;

		/// <summary>Opens the address with the given browser program, or as OpenLinkInBrowser(url) when none is given.</summary>
		public static void OpenLinkInBrowser(string browserPath, string url)
		{
			if (string.IsNullOrEmpty(browserPath))
				OpenLinkInBrowser(url);
			else
				Process.Start(browserPath, "\"" + url + "\"");
		}

		public static string SafeEscapeDataString(string s) => QuameLix.ControlLibrary.Utils.SafeEscapeDataString(s);

		public static string SafeUnescapeDataString(string s)
		{
			try { return string.IsNullOrEmpty(s) ? s : Uri.UnescapeDataString(s); }
			catch (UriFormatException) { return s; }
		}

		/// <summary>File version of the host program (the entry assembly), e.g. "4.5.2.0".</summary>
		public static string CoreAssemblyFileVersion
		{
			get
			{
				var location = Assembly.GetEntryAssembly()?.Location;
				var version = string.IsNullOrEmpty(location) ? null : FileVersionInfo.GetVersionInfo(location).FileVersion;
				return string.IsNullOrEmpty(version) || !version.Contains(".") ? "1.0.0.0" : version;
			}
		}

		/// <summary>The host's help page for a failure of this kind (under its web address, setting XSBASEWEBURL).</summary>
		public static string GetBlogUrlForException(Exception ex)
		{
			return new OAuthBase().XSBaseWebURL + "help/" + (ex is WebException web ? "network-" + web.Status : "errors");
		}

		/// <summary>Title of the host program (the entry assembly).</summary>
		public static string CoreAssemblyTitle
		{
			get
			{
				var assembly = Assembly.GetEntryAssembly();
				return assembly?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly?.GetName().Name ?? "Host";
			}
		}

		/// <summary>Opens the address in the user's web browser (the host library does it).</summary>
		public static void OpenLinkInBrowser(string url)
		{
			QuameLix.ControlLibrary.Utils.OpenLinkInBrowser(url);
		}

		/// <summary>As below; the failure (a WebException also for an error status) is handed back in ex.</summary>
		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, Dictionary<string, string> headers, out Exception ex, bool ipv4Only)
		{
			ex = null;
			WebHeaderCollection responseHeaders = null;
			WebResponse response = null;
			return WebRequestUtils.GenerateHttpWebRequestResponse(url, data, method, userAgent, accept, null, headers, true, ipv4Only, ref responseHeaders, ref response, ref ex);
		}

		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, string contentType, Dictionary<string, string> headers, ref Exception ex)
		{
			WebHeaderCollection responseHeaders = null;
			WebResponse response = null;
			return WebRequestUtils.GenerateHttpWebRequestResponse(url, data, method, userAgent, accept, contentType, headers, true, false, ref responseHeaders, ref response, ref ex);
		}

		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, Dictionary<string, string> headers, ref Exception ex)
		{
			return GenerateHttpWebRequestResponse(url, data, method, userAgent, accept, null, headers, ref ex);
		}

		public static string GenerateHttpWebRequestResponse(string url, string data, string method, ref Exception ex)
		{
			return GenerateHttpWebRequestResponse(url, data, method, null, null, null, null, ref ex);
		}

		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, string contentType, Dictionary<string, string> headers, ref WebHeaderCollection responseHeaders, ref WebResponse response, ref Exception ex, bool ipv4Only)
		{
			return WebRequestUtils.GenerateHttpWebRequestResponse(url, data, method, userAgent, accept, contentType, headers, true, ipv4Only, ref responseHeaders, ref response, ref ex);
		}

		/// <summary>
		/// Sends an HTTP request and returns the response body; a failed request returns the error response's body,
		/// or null when there is none.
		/// </summary>
		public static string GenerateHttpWebRequestResponse(string url, string data, string method, string userAgent, string accept, Dictionary<string, string> headers)
		{
			Exception ex = null;
			WebHeaderCollection responseHeaders = null;
			WebResponse response = null;
			try
			{
				var result = WebRequestUtils.GenerateHttpWebRequestResponse(url, data, method, userAgent, accept, null, headers, true, false, ref responseHeaders, ref response, ref ex);
				if (ex == null || (ex is WebException web && web.Response != null))
					return result;
				LogException(ex, "Request to " + url + " failed");
				return null;
			}
			// A failure to read the error response's body goes to the caller unlogged.
			catch (Exception e) when (!(ex is WebException errorWeb && errorWeb.Response != null))
			{
				LogException(e, "Request to " + url + " failed");
				return null;
			}
			finally
			{
				response?.Dispose();
			}
		}
	}
}
