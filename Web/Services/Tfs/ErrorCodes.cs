/*
 * Constant names for an error-code response header and a refresh-token error code.
 */
namespace Web.Services.Tfs
{
    public static class ResponseHeaders
    {
        public const string XErrorCode = "X-Error-Code";
    }

    public static class ErrorCodes
    {
        public const string BadRefreshToken = "BadRefreshToken";
    }
}
