/*
 * Holds the adapter and the SharpPcap capture-stopped status reported when capturing ends; a null
 * adapter throws ArgumentNullException at construction.
 */
using SharpPcap;
using System;

namespace Torrelio.Net.At
{
    internal class AtClosedEventArgs
    {
        internal AtClosedEventArgs(NetworkAdapter sender, CaptureStoppedEventStatus status)
        {
            Sender = sender ?? throw new ArgumentNullException(nameof(sender));
            this.Status = status;
        }

        public CaptureStoppedEventStatus Status { get; }

        public NetworkAdapter Sender { get; }
    }
}
