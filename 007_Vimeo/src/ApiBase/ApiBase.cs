/*
 * An abstract base for HTTP APIs that return JSON-like bodies, where each subclass supplies
 * Deserialize for its own response types. A call goes from SendGetRequest or SendPostRequest to
 * the general SendHttpUploadRequest, which sends through a WebClient and hands the body to
 * TryParseResponse. When no client is given, a TimedWebClient is built from BaseUrl and Timeout.
 * WebClient errors go to TryHandleWebException first, and parse errors are wrapped, so callers see
 * ApiException for both. Debug lines are written only while ShowDebugMessages is true, prefixed
 * with DisplayName.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

using BriviRa.Quamelix.AddinFramework.Classes;

namespace Vimeo.ApiBase
{
    public abstract class IApi
    {
        /// <summary>
        /// Starting value for Timeout, set in the constructor and passed to each TimedWebClient
        /// that GetPresetWebClient builds.
        /// </summary>
        private const int _Timeout = 20000;
        public virtual bool ShowDebugMessages { get { return StaticClass.DevDebug; } }
        public virtual int Timeout { get; set; }
        protected string DisplayName { get; private set; }

        /// <summary>
        /// TryParseResponse treats a null result from this as a type mismatch and turns it into an
        /// ApiException.
        /// </summary>
        protected abstract T Deserialize<T>(string s) where T : IResponse;

        protected IApi(string displayName, string baseUrl)
        {
            BaseUrl = baseUrl;
            DisplayName = displayName;
            // Timeout is read only when a preset client is created, so changing it affects later
            // requests and not ones already sent.
            Timeout = _Timeout;
        }

        #region Wrappers

        protected T SendGetRequest<T>(string request, IDictionary<string, string> queries, IDictionary<string, string> headers) where T : IResponse
        {
            return SendHttpUploadRequest<T>(request, queries, headers, HttpRequestType.GET);
        }

        protected T SendPostRequest<T>(string request, IDictionary<string, string> queries, IDictionary<string, string> headers) where T : IResponse
        {
            // With POST_STRING only the "data" entry of queries becomes the body; any other
            // entries are not sent.
            return SendHttpUploadRequest<T>(request, queries, headers, HttpRequestType.POST_STRING);
        }

        #endregion

        /// <summary>
        /// A client passed in here is not disposed by this call; only a preset client created
        /// inside is.
        /// </summary>
        protected T SendHttpUploadRequest<T>(string request, IDictionary<string, string> queries, IDictionary<string, string> headers, HttpRequestType requestType, WebClient client = null) where T : IResponse
        {
            string responseString = SendHttpUploadRequest(request, queries, headers, requestType, client);
            return TryParseResponse<T>(responseString);
        }

        protected string SendHttpUploadRequest(string request, IDictionary<string, string> queries, IDictionary<string, string> headers, HttpRequestType requestType, WebClient client = null)
        {
            string responseString;
            // Records ownership so the finally block disposes only a client created here, never
            // one the caller passed.
            bool useDefaultClient = false;
            if (client == null)
            {
                client = GetPresetWebClient();
                useDefaultClient = true;
            }

            try
            {
                WriteHttpRequestToDebug(request, queries, requestType);

                try
                {
                    // Headers are copied only into a client that has none yet, so a reused client
                    // that already carries headers keeps them and the passed headers are ignored.
                    if (headers != null && client.Headers.Count == 0)
                    {
                        foreach (KeyValuePair<string, string> kv in headers)
                        {
                            client.Headers.Add(kv.Key, kv.Value);
                        }
                    }

                    if (requestType.Equals(HttpRequestType.GET))
                    {
                        if (queries != null) {
                          // When queries is null, any QueryString already set on the client is
                          // left in place.
                          client.QueryString = queries.ToNameValueCollection();
                        }
                        responseString = client.DownloadString(request);

                    }
                    else if (requestType.Equals(HttpRequestType.DELETE))
                    {
                        // DELETE sends an empty body, with requestType.Value as the HTTP method.
                        responseString = client.UploadString(request, requestType.Value, string.Empty);
                    }
                    else if (requestType.Equals(HttpRequestType.POST_STRING))
                    {
                        string sData;
                        // A null or empty queries, or one without a "data" key, gives an empty
                        // body.
                        if (queries == null || queries.Count < 1 || !queries.TryGetValue("data", out sData))
                        {
                            sData = string.Empty;
                        }

                        responseString = client.UploadString(request, sData);
                    }
                    else if (requestType.Equals(HttpRequestType.PATCH))
                    {
                        // PATCH needs a "data" entry. The indexer below throws
                        // KeyNotFoundException when it is missing, and that is not a WebException,
                        // so it is not wrapped.
                        if (queries == null)
                            throw new ArgumentNullException("queries");

                        responseString = client.UploadString(request, requestType.Value, queries["data"]);
                    }
                    else
                    {
                        // Every other request type sends queries as form fields and decodes the
                        // reply bytes as UTF-8.
                        var responseBytes = client.UploadValues(request, requestType.Value, queries.ToNameValueCollection());
                        responseString = Encoding.UTF8.GetString(responseBytes);
                    }
                }
                catch (WebException e)
                {
                    // A subclass can recover a body from the failed response. Otherwise the
                    // ApiException has a null message, so its Message shows the WebException's
                    // text.
                    if (!TryHandleWebException(e, out responseString))
                        throw new ApiException(null, e);
                }

                return responseString;
            }
            finally
            {
                if (useDefaultClient && client != null)
                    client.Dispose();
            }
        }

        protected virtual WebClient GetPresetWebClient()
        {
            return new TimedWebClient(Timeout) { BaseAddress = BaseUrl };
        }

        protected virtual string PrintResponse<T>(T response) where T : IResponse
        {
            return (response.IsSuccessful ? "Request succeeded. Response Type: " + typeof(T).ToString() : "Request failed. Response Type: " + typeof(T).ToString()) + "; " + response.ToString();
        }

        protected internal virtual void WriteToDebug(string message)
        {
            if (ShowDebugMessages)
            {
                Utility.WriteToDebugView(string.Format("{0} :: {1}", DisplayName, message), "devdebug");
            }
        }

        /// <summary>
        /// By default no error is recovered, so every WebException becomes an ApiException.
        /// </summary>
        protected virtual bool TryHandleWebException(WebException e, out string response)
        {
            response = null;
            return false;
        }

        protected virtual void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries, HttpRequestType requestType)
        {
            // The query-string part is left out when queries is null or empty.
            WriteToDebug(string.Format("Sending {0} request. Relative URL: {1}{2}",
                requestType.Value,
                request,
                (queries == null || queries.Count == 0) ? "" : "; Query string: " + queries.ToQueryString()));
        }

        protected virtual string UrlEncode(string input)
        {
            return Utility.EscapeUriDataStringRfc3986(input);
        }

        /// <summary>
        /// Private, so a derived class has to use the constructor that sets BaseUrl, DisplayName
        /// and Timeout.
        /// </summary>
        private IApi() { }

        protected T TryParseResponse<T>(string responseString) where T : IResponse
        {
            WriteToDebug(string.Format("Parsing response string: {0}", responseString));
            T response;

            try
            {
                response = Deserialize<T>(responseString);

                // The ArgumentException is caught just below and wrapped like any other
                // deserialization failure.
                if (response == null)
                    throw new ArgumentException("Response string does not match type argument", "responseType");
            }
            catch (Exception e)
            {
                // Each parse failure reaches the caller with the Message "The remote server
                // returned an unexpected response.", because ApiException shows the inner message.
                throw new ApiException(null, new WebException("The remote server returned an unexpected response.", e, WebExceptionStatus.ReceiveFailure, null));
            }

            WriteToDebug(string.Format("Deserialized response: {0}", PrintResponse<T>(response)));
            return response;
        }

        /// <summary>
        /// Applied only when a preset client is built; a caller-supplied client keeps its own
        /// BaseAddress.
        /// </summary>
        public string BaseUrl { get; set; }
    }

    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
        public ApiException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Prefers the inner exception's message whenever it is non-empty, so wrapping with a null
        /// message still gives readable text.
        /// </summary>
        public override string Message
        {
            get
            {
                if (InnerException == null || string.IsNullOrEmpty(InnerException.Message))
                    return base.Message;
                else
                    return InnerException.Message;
            }
        }
    }

    public static class ResponseHelper
    {
        /// <summary>
        /// Null-safe extension, so it can be called on a response that was never set.
        /// </summary>
        public static bool IsNullOrUnsuccessful(this IResponse response)
        {
            return response == null || !response.IsSuccessful;
        }
    }
}
