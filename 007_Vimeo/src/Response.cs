/*
 * Reply types whose error fields decide success and build a readable error message, a generic
 * variant that parses a raw reply into a typed result, and a helper that prefixes that message for
 * display.
 */
using System.Collections.Generic;
using System.Linq;
using BriviRa.Quamelix.AddinFramework;
using Vimeo.ApiBase;

namespace Vimeo
{
    public class Response : IResponse
    {
        public string error;
        public string link;
        public string developer_message;
        public int error_code;
        public List<InvalidParameter> invalid_parameters;

        private const string DefaultErrorMessage = "Unexpected error occured";

        /// <summary>
        /// Success means only that error is empty; error_code or invalid_parameters alone do not
        /// make a reply fail.
        /// </summary>
        public virtual bool IsSuccessful => string.IsNullOrEmpty(error);

        public virtual string ErrorMessage
        {
            get
            {
                if (IsSuccessful) return null;
                // Joins error, developer_message only when error is empty (reachable through
                // Response<T> when the result is null), a non-zero error_code and invalid field
                // names. Example: error "Bad", code 2204, fields title and stream_title gives "Bad
                // 2204 (title, stream_title)".
                return $@"{error}{(string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(developer_message) ? developer_message : "")}{(error_code != 0 ? $@" {error_code}" : "")}{(invalid_parameters == null || invalid_parameters.Count == 0 ? "" : $@" ({string.Join(", ", invalid_parameters.Select(x => x.field))})")}";
            }
        }
    }

    public class InvalidParameter
    {
        public string field;
        public int error_code;
        public string error;
        public string developer_message;
    }

    public class Response<TResult> : Response
    {
        public TResult result;
        private string response;

        public Response()
        {
            
        }

        public Response(string response)
        {
            this.response = response;
            result = Utils.FromJson<TResult>(response);
        }

        /// <summary>
        /// A reply with no error still fails when the JSON yielded no result.
        /// </summary>
        public override bool IsSuccessful => base.IsSuccessful && result != null;
    }

    public static class ResponseHelper
    {
        /// <summary>
        /// A null object or empty message yields defaultMessage; otherwise the message is prefixed
        /// with the menu name.
        /// </summary>
        public static string GetErrorMessageOrDefault(this IResponse obj, string defaultMessage)
        {
            if (obj != null && !string.IsNullOrEmpty(obj.ErrorMessage))
            {
                return $@"The {Props.MenuName} server returned an error: {obj.ErrorMessage}";
            }
            return defaultMessage;
        }
    }
}
