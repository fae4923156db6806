/*
 * Turns one row of a DHCP table reply, already split into string fields, into a read-only record
 * of IP address, client identity and lease time, throwing ArgumentException on any other field
 * count or an unparsable address or lease.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Torrelio.Net.At
{
    public class AtDhcpTableRow
    {
        internal AtDhcpTableRow(IList<string> values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            if (values.Count == 3)
            {
                if (!IPAddress.TryParse(values[0], out var ipAddress))
                    throw new ArgumentException("values does not contain an IP address.", nameof(values));
                Address = ipAddress;
                ClientIdentity = values[1];
                // The lease must parse as a uint: "3600" gives 3600, while "1.5" or "-1" fail and
                // throw.
                if (!uint.TryParse(values[2], out var leaseTimeInSeconds))
                    throw new ArgumentException("values does not contain an unsigned integer for the lease time.",
                        nameof(values));
                LeaseTimeInSeconds = leaseTimeInSeconds;
            }
            else
            {
                throw new ArgumentException("Unexpected length on values.", nameof(values));
            }
        }

        public IPAddress Address { get; }
        public string ClientIdentity { get; }
        public uint LeaseTimeInSeconds { get; }
    }
}
