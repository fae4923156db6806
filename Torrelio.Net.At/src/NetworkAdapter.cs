/*
 * Wraps a SharpPcap capture device as a sender and receiver of AT frames, raw Ethernet frames with
 * the AtEthernetType ethertype and an ASCII payload. Clients bracket their use with
 * BeginCommunication and EndCommunication: a reference count makes the first call subscribe to
 * capture events, start the ProcessMessages loop and open the device, and the last call runs
 * Cleanup. Frames addressed to this adapter's MAC are queued by the capture thread, drained by
 * ProcessMessages and raised as AtMessageReceived; a stopped capture raises AtClosedReceived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace Torrelio.Net.At
{
    internal partial class NetworkAdapter : IEquatable<NetworkAdapter>, IDisposable
    {
        /// <summary>
        /// Event that occurs when an AT message is received.
        /// </summary>
        internal event EventHandler<AtMessageReceivedEventArgs> AtMessageReceived;

        /// <summary>
        /// Event that occurs when the network adapter is closed or shutdown.
        /// </summary>
        internal event EventHandler<AtClosedEventArgs> AtClosedReceived;

        /// <summary>
        /// Guards the enqueue-and-Set in OnPacketCaptured against the check-and-Reset in
        /// ProcessMessages, so a packet queued just after a drain cannot have its signal cleared.
        /// </summary>
        private readonly object _queueLock = new object();
        private ConcurrentQueue<EthernetPacket> _packetQueue = new ConcurrentQueue<EthernetPacket>();
        /// <summary>
        /// Set while packets wait in the queue; created per session in BeginCommunication and set
        /// to null by Cleanup.
        /// </summary>
        private AsyncManualResetEvent _signalPacketsToProcess;
        private readonly object _accessLock = new object();
        /// <summary>
        /// Count of BeginCommunication calls not yet matched by EndCommunication; changed only
        /// under _accessLock.
        /// </summary>
        private int _numberOfOpenCommunications;
        /// <summary>
        /// The device list is enumerated once, on the first GetNetworkAdapters call, and every
        /// later call returns the same adapter instances.
        /// </summary>
        private static Lazy<IList<NetworkAdapter>> _networkAdapters = new Lazy<IList<NetworkAdapter>>(() => GetNetworkAdaptersInternal());

        private const ushort AtEthernetType = 0x0666;
        private const int MinPayloadSizeInBytes = 46;
        /// <summary>
        /// SendCommand rejects longer commands; characters equal bytes under the ASCII encoding it
        /// uses.
        /// </summary>
        private const int MaxPayloadSizeInBytes = 1500;

        private Task _processMessagesTask;
        private CancellationTokenSource _cts;

        /// <summary>
        /// The underlying packet capture device.
        /// </summary>
        private readonly PcapDevice _device;
        /// <summary>
        /// The last hardware address the interface lists; the constructor throws if there is none.
        /// </summary>
        private readonly PhysicalAddress _macAddress;
        private readonly IPAddress _ipAddress = IPAddress.None;

        /// <summary>
        /// AtBaseClient waits out the whole timeout for commands sent to this all-ones address
        /// instead of stopping at a reply.
        /// </summary>
        public static readonly PhysicalAddress BroadcastAddress = new PhysicalAddress(
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

        /// <summary>
        /// A constructed adapter always has both a hardware address and an IPv4 address, or the
        /// constructor throws.
        /// </summary>
        internal NetworkAdapter(PcapDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));

            foreach (PcapAddress deviceAddress in _device.Interface.Addresses)
            {
                if (deviceAddress.Addr.type == Sockaddr.AddressTypes.HARDWARE)
                {
                    _macAddress = deviceAddress.Addr.hardwareAddress;
                }
            }

            if (_macAddress == null)
            {
                throw new ArgumentException($"{nameof(device)} must have a MAC address.", nameof(device));
            }

            if (!TryGetDeviceIPAddress(device, out _ipAddress))
            {
                throw new ArgumentException($"{nameof(device)} must have an IP address.", nameof(device));
            }
        }

        internal void BeginCommunication()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            lock (_accessLock)
            {
                // Configure first connection made to the adapter.
                if (_numberOfOpenCommunications == 0)
                {
                    // Register for packets.
                    _device.OnPacketArrival += OnPacketCaptured;
                    _device.OnCaptureStopped += OnCaptureStopped;

                    // Create cancellation source and signal.
                    _cts = new CancellationTokenSource();
                    // Starts reset; with inlining of awaiters off, Set on the capture thread does
                    // not run the processing loop's continuation inline.
                    _signalPacketsToProcess = new AsyncManualResetEvent(false, false);

                    // Start processing messages.
                    _processMessagesTask = ProcessMessages();

                    // If Open throws InvalidOperationException the count is still 0, so Cleanup
                    // undoes the subscriptions and loop and the count is never incremented.
                    // Example: two clients calling in turn move the count 0, 1, 2, and only the
                    // first opens the device.
                    try
                    {
                        Open();
                    }
                    catch (InvalidOperationException)
                    {
                        if (_numberOfOpenCommunications == 0)
                        {
                            Cleanup();
                        }

                        throw;
                    }
                }

                ++_numberOfOpenCommunications;
            }
        }

        internal void EndCommunication()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            lock (_accessLock)
            {
                // More EndCommunication than BeginCommunication calls throw instead of driving the
                // count negative.
                if (_numberOfOpenCommunications <= 0)
                {
                    throw new InvalidOperationException($"Only call {nameof(EndCommunication)} after calling {nameof(BeginCommunication)}.");
                }

                --_numberOfOpenCommunications;

                if (_numberOfOpenCommunications == 0)
                {
                    Cleanup();
                }
            }
        }

        public override string ToString()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            return $"{_device.Interface.FriendlyName} ({_ipAddress})";
        }

        public string GetDeviceName()
        {
            return _device.Name;
        }

        internal PhysicalAddress GetMacAddress()
        {
            return _macAddress;
        }

        /// <summary>
        /// Forwards the capture-stopped notice as AtClosedReceived; AtBaseClient ends a pending
        /// wait with InternalError on it.
        /// </summary>
        private void OnCaptureStopped(object sender, CaptureStoppedEventStatus status)
            => OnAtClosed(new AtClosedEventArgs(this, status));

        /// <summary>
        /// Stops a running capture first, bounded by the configured StopCaptureTimeout, then
        /// closes; returns false and does nothing when the device is not open.
        /// </summary>
        private bool Close()
        {
            if (_device.Opened)
            {
                if (_device.Started)
                {
                    _device.StopCaptureTimeout = Properties.Settings.Default.StopCaptureTimeout;
                    _device.StopCapture();
                }

                _device.Close();

                return true;
            }

            return false;
        }

        internal void SendCommand(PhysicalAddress source, PhysicalAddress destination, string command)
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"{nameof(command)} is null, empty or whitespace.");
            }

            // Ensure getting our desired behavior.
            if (command.Length > MaxPayloadSizeInBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(command));
            }

            // Its exception fallback throws on characters outside ASCII instead of replacing them
            // with '?', and that exception becomes ArgumentOutOfRangeException below.
            Encoding encoder = Encoding.GetEncoding(Encoding.ASCII.CodePage, new EncoderExceptionFallback(), new DecoderExceptionFallback());

            // The header carries the given source and destination MACs and AtEthernetType; the
            // payload is the encoded command.
            try
            {
                ((IInjectionDevice)_device).SendPacket(new EthernetPacket(source, destination, (EthernetType)AtEthernetType)
                {
                    PayloadData = encoder.GetBytes(command)
                });
            }
            catch (EncoderFallbackException)
            {
                throw new ArgumentOutOfRangeException(nameof(command));
            }
        }

        /// <summary>
        /// Runs on the capture thread, so it only filters and queues; decoding and event delivery
        /// happen in the ProcessMessages loop.
        /// </summary>
        private void OnPacketCaptured(object sender, PacketCapture e)
        {
            EthernetPacket packet = e.GetPacket().GetPacket() as EthernetPacket;
            // Only accept AT packets addressed to this adapter.
            if (packet != null && (ushort)packet.Type == AtEthernetType)
            {
                // Frames for the broadcast address or other MACs are dropped, so only frames sent
                // to this adapter reach clients.
                if (packet.DestinationHardwareAddress.Equals(_macAddress))
                {
                    lock (_queueLock)
                    {
                        _packetQueue.Enqueue(packet);
                        _signalPacketsToProcess.Set();
                    }
                }
            }
        }

        private void ProcessPacket(EthernetPacket eth)
        {
            // A frame without payload still raises an event, carrying an empty message.
            string receivedMessage = string.Empty;

            if (eth.PayloadData != null)
            {
                // Message.
                StringBuilder stringBuilder = new StringBuilder(eth.PayloadData.Length);

                // Each byte becomes the char of the same value and the first zero byte ends the
                // text, so trailing zeros such as frame padding are dropped. Example: bytes 'O',
                // 'K', 0, 0 give "OK".
                foreach (byte by in eth.PayloadData)
                {
                    if (by == 0)
                    {
                        break;
                    }
                    else
                    {
                        stringBuilder.Append((char)by);
                    }
                }

                receivedMessage = stringBuilder.ToString();
            }

            AtMessageReceivedEventArgs messageReceived = new AtMessageReceivedEventArgs(this, eth.SourceHardwareAddress, eth.DestinationHardwareAddress, receivedMessage);
            OnAtMessage(messageReceived);
        }

        private async Task ProcessMessages()
        {
            // Runs until Cleanup cancels _cts; each pass waits for the signal and drains the
            // queue, and the token is also checked per packet, so a cancel mid-drain leaves the
            // remaining packets unraised.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // The loop goes on off the caller's context, so Cleanup's Wait on that thread
                    // cannot block it.
                    await _signalPacketsToProcess.WaitAsync(_cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Dequeue outside the lock to minimize the wait time for the lock.
                while (_packetQueue.TryDequeue(out EthernetPacket packet) && !_cts.IsCancellationRequested)
                {
                    try
                    {
                        ProcessPacket(packet);
                    }
                    catch (Exception)
                    {
                        // A subscriber's exception drops only this message; later packets are
                        // still delivered.
                    }
                }

                lock (_queueLock)
                {
                    // Resetting under _queueLock only after seeing an empty queue means a
                    // concurrent enqueue is either seen here or sets the signal after this reset,
                    // so the next WaitAsync returns at once.
                    if (_packetQueue.IsEmpty)
                    {
                        _signalPacketsToProcess.Reset();
                    }
                }
            }
        }

        private static IList<NetworkAdapter> GetNetworkAdaptersInternal()
        {
            return CaptureDeviceList.Instance.Where(item =>
            {
                PcapDevice pcapDevice = item as PcapDevice;
                // Only PcapDevice entries with an IPv4 address become adapters.
                return pcapDevice != null && TryGetDeviceIPAddress(pcapDevice, out _);
            }).Select(item =>
            {
                return new NetworkAdapter((PcapDevice)item);
            }).ToList();
        }

        /// <summary>
        /// Returns the first IPv4 address the interface lists, skipping IPv6 entries, or
        /// IPAddress.None with false when there is none.
        /// </summary>
        private static bool TryGetDeviceIPAddress(PcapDevice device, out IPAddress address)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            foreach (PcapAddress deviceAddress in device.Interface.Addresses)
            {
                if (deviceAddress.Addr.type == Sockaddr.AddressTypes.AF_INET_AF_INET6 && deviceAddress.Addr.sa_family == 2)
                {   // AF_INET = 2 means IPv4 address.
                    address = deviceAddress.Addr.ipAddress;
                    return true;
                }
            }

            address = IPAddress.None;
            return false;
        }

        internal static IList<NetworkAdapter> GetNetworkAdapters()
        {
            return _networkAdapters.Value;
        }

        /// <summary>
        /// Raises the <see cref="AtMessageReceived"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnAtMessage(AtMessageReceivedEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            EventHandler<AtMessageReceivedEventArgs> atMessageReceived = AtMessageReceived;
            atMessageReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="AtClosedReceived"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnAtClosed(AtClosedEventArgs e)
        {
            EventHandler<AtClosedEventArgs> atClosedReceived = AtClosedReceived;
            atClosedReceived?.Invoke(this, e);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NetworkAdapter);
        }

        public bool Equals(NetworkAdapter other)
        {
            if (other == null)
            {
                return false;
            }

            // Two adapters are equal when they wrap the same PcapDevice under that type's default
            // equality.
            return EqualityComparer<PcapDevice>.Default.Equals(_device, other._device);
        }

        public override int GetHashCode()
        {
            return -104729 + EqualityComparer<PhysicalAddress>.Default.GetHashCode(_macAddress);
        }

        private void Cleanup()
        {
            // The session fields are null when nothing is running, so Cleanup after a failed
            // start, a finished session or on Dispose returns early.
            if (_device == null ||
                _cts == null ||
                _signalPacketsToProcess == null ||
                _processMessagesTask == null)
            {
                return;
            }

            // Unregister for packets.
            _device.OnPacketArrival -= OnPacketCaptured;
            _device.OnCaptureStopped -= OnCaptureStopped;

            // Capture is stopped before the loop is cancelled, so no new frames are queued while
            // it winds down.
            Close();

            _cts.Cancel();
            // Wait for all messages to be processed before continuing.
            _processMessagesTask.Wait();
            _processMessagesTask.Dispose();
            // Nulling the session fields lets a later BeginCommunication start a fresh session.
            _processMessagesTask = null;
            _cts.Dispose();
            _cts = null;
            _signalPacketsToProcess = null;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The finalizer passes false, which skips Cleanup so no managed objects are touched then;
        /// BeginCommunication, EndCommunication, SendCommand and ToString throw
        /// ObjectDisposedException once disposedValue is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects).
                    Cleanup();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Finalizer.
        ~NetworkAdapter()
        {
            Dispose(false);
        }
        #endregion
    }
}
