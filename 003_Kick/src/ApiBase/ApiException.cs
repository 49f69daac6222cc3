/*
 * An exception that carries the HTTP status of a failed Kick call. Its helpers write it to the
 * debug view either as a one-line summary or as its full text.
 */
using System;

namespace Kick.ApiBase
{
    /// <summary>
    /// A failed Kick API call: the HTTP status and the service's message.
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// StatusCode defaults to 0, which send uses when no HTTP reply came back.
        /// </summary>
        public ApiException(string message, int statusCode = 0, Exception innerException = null) : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }

        public void LogException()
        {
            LogException(null);
        }

        public void LogException(string context)
        {
            // For example, context "Token request failed", message "Unauthorized" and status 401
            // give "Token request failed: Unauthorized (HTTP 401)".
            Utility.WriteToDebugView(string.Format("{0}{1} (HTTP {2})", string.IsNullOrEmpty(context) ? "" : context + ": ", Message, StatusCode));
        }

        public void WriteException()
        {
            Utility.WriteToDebugView(ToString(), "pvdebug");
        }
    }
}
