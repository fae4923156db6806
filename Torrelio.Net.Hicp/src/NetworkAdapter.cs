/*
 * Builds an immutable snapshot of one local network interface, chosen by index, from the native
 * HiCP library's IPv4 address, MAC and description; any non-success result throws HicpException.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Torrelio.Net.Hicp
{
    internal class NetworkAdapter
    {
        private readonly IPAddress _ip;
        private readonly string _description = string.Empty;
        private readonly PhysicalAddress _macIdentity = PhysicalAddress.None;

        public NetworkAdapter(uint index)
        {
            // The same 128 is given to the native call as the buffer size, so change both
            // together.
            var sb = new StringBuilder(128);
            var result =
                NativeMethods.HicpGetNicInfo(index, out var ipRaw, out var macIdRaw, sb, 128);

            if (result == HicpResult.Success)
            {
                if (BitConverter.IsLittleEndian)
                {
                    // Converting IP address from little endian to big endian
                    var addressBytes = BitConverter.GetBytes(ipRaw);
                    Array.Reverse(addressBytes);
                    ipRaw = BitConverter.ToUInt32(addressBytes, 0);
                }

                _ip = new IPAddress(ipRaw);
                _description = sb.ToString();
                _macIdentity = new PhysicalAddress(macIdRaw.MacId);
            }
            else
            {
                throw new HicpException(result);
            }
        }

        public string Description => _description;

        public IPAddress IP => _ip;

        public PhysicalAddress MacIdentity => _macIdentity;
    }
}
