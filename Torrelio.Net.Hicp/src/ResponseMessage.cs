/*
 * Reply codes; ShicpModule expects WinkReceived, RestartReceived, ConfigurationReceived or
 * PingReceived for its commands, one per command.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ResponseMessage
    {
        ModuleDetected = 1,
        ConfigurationReceived = 2,
        RequestRejected = 3,
        AuthenticationFailed = 4,
        AuthenticationRequired = 5,
        UnsupportedMessage = 6,
        WinkReceived = 7,
        RestartReceived = 8,
        PingReceived = 9,
        HostNameTooLong = 31,
        PasswordTooLong = 32,
        ConfigurationRejected = 33,
        InternalError = 255        
    }
}
