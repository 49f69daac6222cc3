using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FacebookLive.ApiBase
{
    /// <summary>
    /// A reply of the Graph API that can tell whether it succeeded and why not.
    /// </summary>
    public interface IResponse
    {
        bool IsSuccessful { get; }
        string ErrorMessage { get; }
    }

    public static class ResponseHelper
    {
        /// <summary>
        /// A missing reply counts as a failed one.
        /// </summary>
        public static bool IsNullOrUnsuccessful(this IResponse response)
        {
            return response == null || !response.IsSuccessful;
        }
    }

    /// <summary>
    /// A failed Graph API call.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }

        public ApiException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Debug output, UI-thread helpers, dictionaries, Unix time and query strings of the add-in.
    /// </summary>
    public static class Utility
    {
        public static void WriteToDebugView(string message)
        {
            WriteToDebugView(message, null);
        }

        public static void WriteToDebugView(string message, string category)
        {
            BriviRa.Quamelix.AddinFramework.Utils.WriteToDebugView("FacebookLive :: " + message, category);
        }

        /// <summary>
        /// Runs the action on the control's thread, waiting for it.
        /// </summary>
        public static void InvokeIfRequired(Control control, Action action)
        {
            BriviRa.Quamelix.AddinFramework.Utility.InvokeIfRequired(control, action);
        }

        /// <summary>
        /// Runs the action on the control's thread later; at once when the control has no window yet.
        /// </summary>
        public static void BeginInvokeIfRequired(Control control, Action action)
        {
            BriviRa.Quamelix.AddinFramework.Utility.BeginInvokeIfRequired(control, action);
        }

        /// <summary>
        /// Copies the source's entries into the target; a key the target has already takes the source's value.
        /// </summary>
        public static void AddRange(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            foreach (var kv in source)
                target[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC of a UTC time.
        /// </summary>
        public static double DateTimeToUnixTimeStamp(DateTime utc)
        {
            return (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// "&amp;k1=v1&amp;k2=v2" of the entries, the values as the caller prepared them (escaped where needed), as
        /// UpdateFacebookObject takes its query.
        /// </summary>
        public static string ToQueryString<T>(IDictionary<string, T> parameters)
        {
            return string.Concat(parameters.Select(kv => "&" + kv.Key + "=" + kv.Value));
        }
    }
}
