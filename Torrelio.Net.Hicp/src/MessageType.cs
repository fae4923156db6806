/*
 * Request codes; IsWinkable looks for Wink (3) among supported-message bytes.
 */
namespace Torrelio.Net.Hicp
{
    internal enum MessageType
    {
        Discover = 0,
        Auth = 1,
        Configuration = 2,
        Wink = 3,
        Restart = 4,
        MassRestart = 5,
        Ping = 0xff
    }
}
