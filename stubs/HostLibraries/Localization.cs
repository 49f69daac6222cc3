// Stand-in for the host application's localization library (QuameLix.Localization), which is not
// here: the culture the add-ins' pages are told and the localized text lookup, answering the
// default text it is given, and time spans as text.
using System.Globalization;
using System.Threading;

namespace QuameLix.Localization.Localize
{
	public static class Localizer
	{
		/// <summary>The host's language code as the pages take it, e.g. "en-US".</summary>
		public static string CultureJS => Thread.CurrentThread.CurrentUICulture.Name.Length > 0 ? Thread.CurrentThread.CurrentUICulture.Name : "en-US";

		public static string GetLocalizedText(string key, string def) => def ?? key;

		/// <summary>Sets the calling thread's culture to the given one, or to the host's language when null.</summary>
		public static void SetCurrentThreadCulture(CultureInfo culture)
		{
			culture = culture ?? CultureInfo.InstalledUICulture;
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
		}
	}
}

namespace QuameLix.Localization.Extensions
{
	public static class TimeSpanExtensions
	{
		/// <summary>"2 days 3 hours 5 minutes" (with seconds when asked), the unit names from the localizer's lookup (key, default).</summary>
		public static string ToLocalizedString(this System.TimeSpan span, System.Func<string, string, string> getText, bool withSeconds)
		{
			span = span.Duration();
			var parts = new System.Collections.Generic.List<string>();
			if (span.Days > 0) parts.Add(span.Days + " " + getText("days", "days"));
			if (span.Hours > 0) parts.Add(span.Hours + " " + getText("hours", "hours"));
			if (span.Minutes > 0 || (!withSeconds && parts.Count == 0)) parts.Add(span.Minutes + " " + getText("minutes", "minutes"));
			if (withSeconds) parts.Add(span.Seconds + " " + getText("seconds", "seconds"));
			return string.Join(" ", parts);
		}
	}
}
