/*
 * Names four result values: success, not found, bad request and unknown error.
 */
namespace Eldelin.Support
{
    public enum PostResult
    {
        Success,
        NotFound,
        BadRequest,
        UnknownError,
    }
}
