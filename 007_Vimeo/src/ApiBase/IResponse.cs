/*
 * Contract for API responses: a success flag and error text.
 */
namespace Vimeo.ApiBase
{
    public interface IResponse
    {
        bool IsSuccessful { get; }
        string ErrorMessage { get; }
    }
}
