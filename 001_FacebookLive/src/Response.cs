/*
 * Base types for every JSON reply. Response flags failure by a non-null error object, and
 * subclasses tighten that test. ResponseHelper turns any IResponse's error into a prefixed
 * message, which FacebookApiException exposes as its Message.
 */
using System.Collections.Generic;

namespace FacebookLive
{
    public class FacebookApiException : ApiBase.ApiException
    {
        public FacebookApiException(Response response) : this(response, null) { }

        public FacebookApiException(Response response, string message)
            : base(message)
        {
            this.ErrorResponse = response;
        }

        public Response ErrorResponse { get; private set; }

        /// <summary>
        /// Falls back to the message passed to the constructor when the response is null or has no
        /// error text.
        /// </summary>
        public override string Message => this.ErrorResponse.GetErrorMessageOrDefault(base.Message);
    }

    public class Response : ApiBase.IResponse
    {
        public FacebookMessage error;
        public FacebookDebug __debug__;

        public virtual bool IsSuccessful => this.error == null;

        public virtual string ErrorMessage
        {
            // A derived type may report failure with no error object, so error may be null here.
            get { return this.IsSuccessful ? null : this.error?.Message; }
        }
    }

    public class FacebookMessage
    {
        public string message;
        public string type;
        public int code;
        public string link;
        public int error_subcode;
        public string fbtrace_id;
        public string error_user_title;
        public string error_user_msg;

        /// <summary>
        /// Joins the fields with line breaks and skips empty ones: message "Bad", title "Oops" and
        /// no user message give "Bad", a newline, then "Oops".
        /// </summary>
        public string Message => string.Format("{0}{1}{2}",
                this.message,
                string.IsNullOrEmpty(this.error_user_title) ? null : System.Environment.NewLine + this.error_user_title,
                string.IsNullOrEmpty(this.error_user_msg) ? null : System.Environment.NewLine + this.error_user_msg
                );
    }

    public class FacebookDebug
    {
        public List<FacebookMessage> messages;
    }

    public class Response<TResult> : Response
    {
        public TResult result;

        /// <summary>
        /// A reply without an error still fails if result was not filled in.
        /// </summary>
        public override bool IsSuccessful => base.IsSuccessful && this.result != null;
    }

    public class ListObject<TResult>
    {
        public int? page;
        public int? limit;
        public int? total;
        public bool has_more;
        public List<TResult> list;
    }

    public static class ResponseHelper
    {
        public static string GetErrorMessageOrDefault(this ApiBase.IResponse obj, string defaultMessage)
        {
            // An error text of "x" becomes "The <MenuName> server returned an error: x".
            if (obj != null && !string.IsNullOrEmpty(obj.ErrorMessage))
            {
                return $"The {FacebookLiveProps.MenuName} server returned an error: {obj.ErrorMessage}";
            }
            return defaultMessage;
        }
    }
}
