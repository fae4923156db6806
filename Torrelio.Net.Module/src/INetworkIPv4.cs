using System.Net;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A module with IPv4 settings.
    /// </summary>
    public interface INetworkIPv4 : IModule
    {
        /// <summary>
        /// Gets a value indicating whether DNS server addresses are supported.
        /// </summary>
        bool IsDnsSupported { get; }

        /// <summary>
        /// Gets or sets a value indicating whether DHCP is used.
        /// </summary>
        bool IsDhcpMode { get; set; }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        IPAddress IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the subnet mask.
        /// </summary>
        IPAddress SubnetMask { get; set; }

        /// <summary>
        /// Gets or sets the default gateway.
        /// </summary>
        IPAddress DefaultGateway { get; set; }

        /// <summary>
        /// Gets or sets the primary DNS server address.
        /// </summary>
        IPAddress PrimaryDnsServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the secondary DNS server address.
        /// </summary>
        IPAddress SecondaryDnsServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the hostname.
        /// </summary>
        string Hostname { get; set; }

        /// <summary>
        /// Gets a value indicating whether a hostname can be set.
        /// </summary>
        bool IsHostnameSupported { get; }
    }
}
