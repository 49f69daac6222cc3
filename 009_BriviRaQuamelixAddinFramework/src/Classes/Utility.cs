using System;
using System.IO;
using System.Text;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>Helpers of the add-ins' web API clients: debug output, reply text and URI escaping.</summary>
	public static class Utility
	{
		public static void WriteToDebugView(string message, string category)
		{
			Utils.WriteToDebugView(message, category);
		}

		/// <summary>Writes the exception, with its stack, to the debug output.</summary>
		public static void WriteException(Exception ex)
		{
			Utils.WriteToDebugView(ex?.ToString(), "exception");
		}

		/// <summary>The stream's text (UTF-8), read to its end; null for no stream.</summary>
		public static string GenerateStringFromStream(Stream stream)
		{
			if (stream == null)
				return null;
			using (var reader = new StreamReader(stream, Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>Escapes a value for a URI as RFC 3986 asks: everything but letters, digits and "-._~".</summary>
		public static string EscapeUriDataStringRfc3986(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			var escaped = new StringBuilder(Uri.EscapeDataString(value));
			foreach (var c in new[] { "!", "*", "'", "(", ")" })
				escaped.Replace(c, Uri.HexEscape(c[0]));
			return escaped.ToString();
		}
	}
}
