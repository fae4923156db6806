/*
 * Pairs one HiCP response message with the sender's MAC address; BaseModule forwards only the
 * responses whose source equals its own MacId.
 */
using System;
using System.Net.NetworkInformation;

namespace Torrelio.Net.Hicp
{
    internal class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(PhysicalAddress physicalAddress, ResponseMessage message)
        {
            ResponseMessage = message;
            ResponseSource = physicalAddress;
        }

        public ResponseMessage ResponseMessage { get; }

        public PhysicalAddress ResponseSource { get; }
    }
}
