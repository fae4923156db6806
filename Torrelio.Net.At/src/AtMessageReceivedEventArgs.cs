/*
 * Immutable event data for one received message: the adapter it arrived on, its source and
 * destination hardware addresses, and the message text.
 */
using System;
using System.Net.NetworkInformation;

namespace Torrelio.Net.At
{
    internal class AtMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// All four arguments are required, and any null throws ArgumentNullException, so handlers
        /// can read every property without null checks.
        /// </summary>
        internal AtMessageReceivedEventArgs(NetworkAdapter networkAdapter, PhysicalAddress source, PhysicalAddress destination, string responseMessage)
        {
            NetworkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            ReceivedMessage = responseMessage ?? throw new ArgumentNullException(nameof(responseMessage));
        }

        public String ReceivedMessage { get; }
        public NetworkAdapter NetworkAdapter { get; }
        public PhysicalAddress Destination { get; }
        public PhysicalAddress Source { get; }
    }
}
