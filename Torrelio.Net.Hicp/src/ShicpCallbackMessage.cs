/*
 * Callback codes whose numbers match ResponseMessage value for value, from 1 through 9 and at 31,
 * 32, 33 and 255.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ShicpCallbackMessage
    {
        ResponseReceived = 1,
        ReconfiguredReceived,
        RequestRejected,
        AuthenticationFailed,
        AuthenticationRequired,
        UnsupportedMessage,
        WinkReceived,
        RestartReceived,
        PingReceived,
        HostNameTooLong = 31,
        PasswordTooLong,
        InvalidConfiguration,
        InternalError = 255
    }
}
