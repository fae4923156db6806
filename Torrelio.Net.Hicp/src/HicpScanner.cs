/*
 * Connects callers to the shared native discovery wrapper. Adapters that the native library
 * reports are matched to operating-system network interfaces by physical address. StartScan
 * registers each chosen adapter's IPv4 address as a dotted string into numbered native slots and
 * then broadcasts a discover. Native responses that carry a detected module are raised again as
 * ModuleDetected with this scanner as sender. Construction subscribes and starts the native side,
 * and disposal unsubscribes and stops it.
 */
namespace Torrelio.Net.Hicp
{
    using Torrelio.Net.Module;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    /// <summary>
    /// Raises ModuleDetected for each device that answers a discovery. Every instance shares the
    /// one HicpWrapper; construction starts it and disposal stops it and stops listening to it.
    /// </summary>
    public sealed class HicpScanner : IDisposable
    {
        private HicpWrapper _wrapper;
        private bool disposedValue;

        public event EventHandler<ModuleDetectedEventArgs<IModule>> ModuleDetected;

        public HicpScanner()
        {
            this._wrapper = HicpWrapper.Instance;
            this._wrapper.ResponseReceived += new EventHandler<ResponseEventArgs>(this.ResponseReceived);
            this._wrapper.Start();
        }

        /// <summary>
        /// This is an iterator, so the disposed check and the native NIC count query run only when
        /// enumeration begins, not when the method is called. Native adapters are yielded by index
        /// from 0 to count minus 1.
        /// </summary>
        private IEnumerable<NetworkAdapter> GetNetworkAdapters()
        {
            HicpResult result;
            uint nicCount;
            if (this.disposedValue)
            {
                throw new ObjectDisposedException(base.GetType().FullName);
            }
            result = NativeMethods.HicpGetNumberOfNics(out nicCount);
            if (result == HicpResult.Success)
            {
                uint index = 0;
                while (index < nicCount)
                {
                    yield return new NetworkAdapter(index);
                    index++;
                }
            }
            else
            {
                throw new HicpException(result);
            }
        }

        public IEnumerable<NetworkInterface> GetNetworkInterfaces()
        {
            // ToList runs the native query once, here, so a disposed scanner or a native failure
            // throws now. It also means the Any below does not query the native side again for
            // every operating-system interface.
            IEnumerable<NetworkAdapter> supportedAdapters = this.GetNetworkAdapters().ToList<NetworkAdapter>();
            // The returned query is deferred, so the interface list is read each time the caller
            // enumerates it.
            return from item in NetworkInterface.GetAllNetworkInterfaces()
                   where supportedAdapters.Any(delegate (NetworkAdapter adapter) {
                       return adapter.MacIdentity.Equals(item.GetPhysicalAddress());
                   })
                   select item;
        }

        public HicpResult StartScan(IList<NetworkInterface> networkInterfacesToScan)
        {
            // Each matched adapter takes the next slot: the first gets slot 0, the second slot 1.
            // The order follows the native adapter index, not the order of the caller's list.
            uint slot = 0;
            if (this.disposedValue)
            {
                throw new ObjectDisposedException(this._wrapper.GetType().FullName);
            }
            if (networkInterfacesToScan == null)
            {
                throw new ArgumentNullException("networkInterfacesToScan");
            }
            // Interfaces in the list that have no native adapter are skipped. With an empty list,
            // no devices are set but a discover is still sent.
            foreach (NetworkAdapter adapter in from item in this.GetNetworkAdapters()
                                                where networkInterfacesToScan.Any<NetworkInterface>(delegate (NetworkInterface networkInterface) {
                                                    return networkInterface.GetPhysicalAddress().Equals(item.MacIdentity);
                                                })
                                                select item)
            {
                string ipAddress = string.Join<int>(".", from item in adapter.IP.GetAddressBytes() select (int)item);
                // If a later slot fails, the exception is thrown after earlier slots have already
                // been set.
                if (!NativeMethods.HicpSetNetworkDevice(slot++, ipAddress))
                {
                    throw new InvalidOperationException("Failed to enable the network adapter " + adapter.Description + ".");
                }
            }
            return this._wrapper.StartScan(IntPtr.Zero);
        }

        public HicpResult SendMassRestart()
        {
            if (this.disposedValue)
            {
                throw new ObjectDisposedException(this._wrapper.GetType().FullName);
            }
            return NativeMethods.ShicpSendMassRestart();
        }

        /// <summary>
        /// Only responses that carry a module are passed on. Every other response kind is dropped
        /// here.
        /// </summary>
        private void ResponseReceived(object sender, ResponseEventArgs e)
        {
            ResponseModuleDetectedEventArgs args;
            if ((args = e as ResponseModuleDetectedEventArgs) != null)
            {
                OnModuleDetected(new ModuleDetectedEventArgs<IModule>(args.DetectedModule));
            }
        }

        private void OnModuleDetected(ModuleDetectedEventArgs<IModule> e)
        {
            ModuleDetected?.Invoke(this, e);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // A new delegate over the same target and method compares equal to the subscribed
                // one, so this removes the original handler.
                this._wrapper.ResponseReceived -= new EventHandler<ResponseEventArgs>(this.ResponseReceived);
                this._wrapper.Stop();
                this.disposedValue = true;
            }
        }

        ~HicpScanner()
        {
            // Finalization runs the same cleanup, detaching from the shared wrapper and stopping
            // it.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the interface. It returns IPAddress.None if
        /// the interface is not up, lacks IPv4, or has no IPv4 unicast address.
        /// </summary>
        private static IPAddress GetIpAddress(NetworkInterface nic)
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                return IPAddress.None;
            }
            if (!nic.Supports(NetworkInterfaceComponent.IPv4))
            {
                return IPAddress.None;
            }
            UnicastIPAddressInformationCollection supportedIPs = nic.GetIPProperties().UnicastAddresses;
            return (supportedIPs?.FirstOrDefault(delegate (UnicastIPAddressInformation item) {
                return item.Address.AddressFamily == AddressFamily.InterNetwork;
            })?.Address ?? IPAddress.None);
        }

    }
}
