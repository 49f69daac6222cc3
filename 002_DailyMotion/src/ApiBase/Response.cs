using System;

namespace DailyMotion.ApiBase
{
    /// <summary>A reply that tells whether it succeeded and, if not, why.</summary>
    public interface IResponse
    {
        bool IsSuccessful { get; }
        string ErrorMessage { get; }
    }

    /// <summary>A failed API call; without a message of its own it tells its cause's.</summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }

        public ApiException(string message, Exception innerException) : base(message, innerException) { }

        public override string Message
        {
            get { return string.IsNullOrEmpty(base.Message) && InnerException != null ? InnerException.Message : base.Message; }
        }
    }

    public static class ResponseHelper
    {
        public static bool IsNullOrUnsuccessful(this IResponse response)
        {
            return response == null || !response.IsSuccessful;
        }
    }
}
