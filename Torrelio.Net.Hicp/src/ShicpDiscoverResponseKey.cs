/*
 * Keys for a discovery reply's payloads. The low keys count up from 0, ending with KeyPasswordMax
 * at 12. The high keys count down from KeyShicp at 255 to KeyPasswordSeed at 244, so the two
 * ranges never overlap.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ShicpDiscoverResponseKey
    {
        KeyAuth = 0,
        KeyModuleVersion,
        KeyModuleDescription,
        KeySupportedMessage,
        KeyIpAddress,
        KeySubnet,
        KeyGateway,
        KeyPrimaryDns,
        KeySecondaryDns,
        KeyDhcp,
        KeyHostname,
        KeyHostnameMax,
        KeyPasswordMax,
        KeyShicp = 255,
        KeyProtocolVersionHigh = 254,
        KeyProtocolVersionLow = 253,
        KeyFieldbusType = 252,
        KeyModuleVersionHigh = 251,
        KeyModuleVersionLow = 250,
        KeyModuleVersionBuild = 249,
        KeyPasswordState = 248,
        KeyKernelVersionHigh = 247,
        KeyKernelVersionLow = 246,
        KeyKernelVersionBuild = 245,
        KeyPasswordSeed = 244
    }
}
