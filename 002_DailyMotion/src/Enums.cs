/*
 * Enumerations for API error codes and for the status and type of users and videos. Each starts
 * with Unknown at zero, so a default value reads as Unknown.
 */
namespace DailyMotion
{
    /// <summary>The API's error codes: the HTTP status of the failed call.</summary>
    public enum ErrorCode
    {
        Unknown = 0,
        /// <summary>
        /// Every code except Unknown equals its HTTP status number, so a status such as 404 can be
        /// cast straight to its member.
        /// </summary>
        ParameterMissingOrInvalid = 400,
        AccessTokenExpired = 401,
        TokenHasInsufficientRights = 403,
        ResourceNotFound = 404,
        ApplicationError = 500,
        MethodDoesNotExist = 501,
    }

    public enum UserStatus
    {
        Unknown,
        Active,
        Disabled,
        PendingActivation,
    }

    public enum UserType
    {
        Unknown,
        UGC,
        MotionMaker,
        Official,
    }

    public enum VideoStatus
    {
        Unknown,
        Waiting,
        Processing,
        Published,
        Rejected,
        Ready,
        Deleted,
        EncodingError,
    }
}
