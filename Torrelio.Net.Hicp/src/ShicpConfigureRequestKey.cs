/*
 * Keys for a configure request's payloads, numbered 0 to 7 in declaration order.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ShicpConfigureRequestKey
    {
        ConfigureKeyIpAddress = 0,
        ConfigureKeySubnet,
        ConfigureKeyGateway,
        ConfigureKeyPrimaryDns,
        ConfigureKeySecondaryDns,
        ConfigureKeyDhcp,
        ConfigureKeyHostname,
        ConfigureKeyPassword,
    }
}
