/*
 * Status codes of native calls; ShicpModule tolerates KeyNotFoundError for optional discovery
 * keys.
 */
namespace Torrelio.Net.Hicp
{
    public enum HicpResult
    {
        Success,
        NotStartedError,
        SocketError,
        NoDevicesError,
        KeyNotFoundError,
        WrongTypeOfKeyError,
        TooLongStringError,
        AuthenticationError,
        UnknownError
    }
}
