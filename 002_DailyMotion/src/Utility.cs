/*
 * Thin wrappers that send debug output, exception logging and stream reading to the add-in
 * framework's Utils and Utility classes. Also converts strings for URLs and Unix time stamps to
 * local time.
 */
using System;
using System.IO;
using BriviRa.Quamelix.AddinFramework;

namespace DailyMotion
{
    /// <summary>Debug output and the small conversions of the Dailymotion add-in.</summary>
    public static class Utility
    {
        public static void WriteToDebugView(string message)
        {
            WriteToDebugView(message, null);
        }

        public static void WriteToDebugView(string message, string category)
        {
            Utils.WriteToDebugView(message, category);
        }

        public static void WriteException(Exception e)
        {
            // Every exception is logged under the category Dailymotion.
            Utils.LogException(e, "Dailymotion");
        }

        public static string GenerateStringFromStream(Stream stream)
        {
            return BriviRa.Quamelix.AddinFramework.Classes.Utility.GenerateStringFromStream(stream);
        }

        public static string UrlEncode(string s)
        {
            // A null string encodes as empty. Uri.EscapeDataString percent-encodes everything but
            // unreserved characters, so a space becomes %20, not +.
            return Uri.EscapeDataString(s ?? "");
        }

        /// <summary>The local time of a Unix time stamp (seconds).</summary>
        public static DateTime UnixTimeStampToDateTime(long timeStamp)
        {
            // The offset is UTC, and LocalDateTime shifts it to the machine's time zone. Values
            // outside the supported range throw ArgumentOutOfRangeException.
            return DateTimeOffset.FromUnixTimeSeconds(timeStamp).LocalDateTime;
        }
    }
}
