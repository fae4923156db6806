namespace Torrelio.Net.At
{
    /// <summary>
    /// Represents the dhcp server state.
    /// </summary>
    public enum DhcpServerMode
    {
        /// <summary>
        /// Disabled.
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// Enabled.
        /// </summary>
        Enabled = 1,
        /// <summary>
        /// DHCP-Relay Agent Mode.
        /// </summary>
        Relayed = 2
    }
}
