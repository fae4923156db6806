using System;

namespace Torrelio.Net.At
{
    /// <summary>
    /// Thrown when a network adapter is held by a broadcast and a command to a module's address
    /// cannot be granted.
    /// </summary>
    public class NetworkAdapterBusyException : Exception
    {
        /// <summary>
        /// Initializes a new instance with the given message.
        /// </summary>
        public NetworkAdapterBusyException(string message)
            : base(message)
        {
        }
    }
}
