/*
 * Status codes for native callbacks, numbered from 1 upward.
 */
namespace Torrelio.Net.Hicp
{
    internal enum HicpCallbackMessage
    {
        ResponseReceived = 1,
        ReconfiguredReceived,
        InvalidPasswordReceived,       
        InvalidConfigurationReceived
    }
}
