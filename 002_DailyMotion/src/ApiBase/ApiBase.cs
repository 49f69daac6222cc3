using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BriviRa.Quamelix.AddinFramework.Classes;
using Newtonsoft.Json;

namespace DailyMotion.ApiBase
{
    /// <summary>
    /// Base of the web API client: requests relative to BaseUrl go through a WebClient and their replies are
    /// parsed by the subclass's Deserialize. A failed HTTP call is offered to TryHandleWebException and is
    /// otherwise thrown as it is (WebException); a reply that does not parse throws ArgumentException.
    /// </summary>
    public abstract class IApi
    {
        protected IApi(string displayName, string baseUrl)
        {
            DisplayName = displayName;
            BaseUrl = baseUrl;
            Timeout = 20000;
        }

        public string BaseUrl { get; set; }

        protected string DisplayName { get; private set; }

        /// <summary>Timeout of a request, in milliseconds.</summary>
        public int Timeout { get; set; }

        public virtual bool ShowDebugMessages { get { return StaticClass.DevDebug; } }

        protected abstract T Deserialize<T>(string s) where T : IResponse;

        protected T SendGetRequest<T>(string request, IDictionary<string, string> queries) where T : IResponse
        {
            return Send<T>(request, queries, null, HttpRequestType.GET, null);
        }

        /// <summary>Posts the fields as a form.</summary>
        protected T SendPostRequest<T>(string request, IDictionary<string, string> formFields) where T : IResponse
        {
            return Send<T>(request, formFields, null, HttpRequestType.POST, null);
        }

        /// <summary>Posts the text (JSON) as the body.</summary>
        protected T SendPostRequest<T>(string request, string body) where T : IResponse
        {
            return Send<T>(request, null, body, HttpRequestType.POST_STRING, null);
        }

        /// <summary>Posts the text through the caller's client (its base address and headers); the client stays the caller's.</summary>
        protected T SendPostRequest<T>(string request, string body, WebClient client) where T : IResponse
        {
            return Send<T>(request, null, body, HttpRequestType.POST_STRING, client);
        }

        T Send<T>(string request, IDictionary<string, string> fields, string body, HttpRequestType requestType, WebClient client) where T : IResponse
        {
            var ownClient = client == null;
            client = client ?? GetPresetWebClient();
            try
            {
                WriteHttpRequestToDebug(request, fields, requestType);
                string response;
                try
                {
                    if (requestType == HttpRequestType.GET)
                    {
                        if (fields != null)
                            client.QueryString = fields.ToNameValueCollection();
                        response = client.DownloadString(request);
                    }
                    else if (requestType == HttpRequestType.POST)
                    {
                        response = client.Encoding.GetString(client.UploadValues(request, requestType.Value, fields.ToNameValueCollection()));
                    }
                    else
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        response = client.UploadString(request, requestType.Value, body ?? "");
                    }
                }
                catch (WebException e)
                {
                    if (!TryHandleWebException(e, out response))
                        throw;
                }
                return TryParseResponse<T>(response);
            }
            finally
            {
                if (ownClient)
                    client.Dispose();
            }
        }

        /// <summary>A client for one request: the timeout, and BaseUrl ending with "/" so that requests resolve under its path.</summary>
        protected virtual WebClient GetPresetWebClient()
        {
            return new TimedWebClient(Timeout) { BaseAddress = BaseUrl.TrimEnd('/') + "/" };
        }

        /// <summary>Turns a failed HTTP call into a reply to parse; the default turns none.</summary>
        protected virtual bool TryHandleWebException(WebException e, out string response)
        {
            response = null;
            return false;
        }

        protected virtual void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries, HttpRequestType requestType)
        {
            if (ShowDebugMessages)
                Utility.WriteToDebugView(string.Format("{0} :: {1} {2}{3}", DisplayName, requestType.Value, request,
                    queries == null || queries.Count == 0 ? "" : " " + string.Join("&", queries.Select(kv => kv.Key + "=" + kv.Value))), "devdebug");
        }

        /// <summary>The reply as T; ArgumentException when it does not parse as T.</summary>
        protected T TryParseResponse<T>(string responseString) where T : IResponse
        {
            T response;
            try
            {
                response = Deserialize<T>(responseString);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Response string does not match type argument", "responseString", e);
            }
            if (response == null)
                throw new ArgumentException("Response string does not match type argument", "responseString");
            return response;
        }

        class TimedWebClient : WebClient
        {
            readonly int timeout;

            public TimedWebClient(int timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Timeout = timeout;
                return request;
            }
        }
    }

    /// <summary>JSON text of request arguments and replies, and the headers of a request as a dictionary.</summary>
    public static class Extensions
    {
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static string SerializeToJson(this IResponse response)
        {
            return response.ToJson();
        }

        public static Dictionary<string, string> ToDictionary(this WebHeaderCollection headers)
        {
            return headers.AllKeys.ToDictionary(k => k, k => headers[k]);
        }
    }
}
