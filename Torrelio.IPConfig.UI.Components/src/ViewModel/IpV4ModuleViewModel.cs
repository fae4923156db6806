/*
 * Exposes the IPv4 settings of one network module for binding. Every property reads from the
 * wrapped module and writes straight through to it, and each setter raises a change notification
 * only when the value differs. The DNS addresses show as null when the module lacks DNS support.
 * The DHCP flag can be locked against changes through IsDhcpModeIsSettable.
 */
using Torrelio.IPConfig.UI.Components.Model;
using GalaSoft.MvvmLight;
using Torrelio.Net.Module;
using System;
using System.Linq;
using System.Net;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class IpV4ModuleViewModel : ModuleBaseViewModel
    {
        private readonly INetworkIPv4 networkIPv4Module;

        public bool IsDnsSupported => this.networkIPv4Module.IsDnsSupported;

        public bool IsDhcpMode {
            get { return this.networkIPv4Module.IsDhcpMode; }

            // The settable check runs only when the value would change, so writing the current
            // mode back never throws, even while the flag is locked.
            set {
                if (this.networkIPv4Module.IsDhcpMode != value) {
                    if (!this.IsDhcpModeIsSettable) {
                        throw new InvalidOperationException("Cannot set the DHCP mode when IsDhcpModeIsSettable is false.");
                    }

                    this.networkIPv4Module.IsDhcpMode = value;
                    this.RaisePropertyChanged(nameof(this.IsDhcpMode));
                }
            }
        }

        public IPAddress IpAddress
        {
            get { return this.networkIPv4Module.IpAddress; }

            set
            {
                // IPAddress does not overload ==, so this compares references. An equal address in
                // a new instance still writes to the module and raises the notification, and the
                // same holds for the subnet mask, the gateway and the DNS addresses.
                if (this.networkIPv4Module.IpAddress != value)
                {
                    this.networkIPv4Module.IpAddress = value;
                    this.RaisePropertyChanged(nameof(this.IpAddress));
                }
            }
        }

        public long IpAddressAsNumber => this.IpAddress.GetAddressBytes().Aggregate(0L, (accumulated, item) => accumulated * 256 + item, accumulated => accumulated);

        public IPAddress SubnetMask
        {
            get { return this.networkIPv4Module.SubnetMask; }

            set
            {
                if (this.networkIPv4Module.SubnetMask != value)
                {
                    this.networkIPv4Module.SubnetMask = value;
                    this.RaisePropertyChanged(nameof(this.SubnetMask));
                }
            }
        }

        public string Hostname
        {
            get { return this.networkIPv4Module.Hostname; }

            set
            {
                if (this.networkIPv4Module.Hostname != value)
                {
                    this.networkIPv4Module.Hostname = value;
                    this.RaisePropertyChanged(nameof(this.Hostname));
                }
            }
        }

        public IPAddress DefaultGateway
        {
            get { return this.networkIPv4Module.DefaultGateway; }

            set
            {
                if (this.networkIPv4Module.DefaultGateway != value)
                {
                    this.networkIPv4Module.DefaultGateway = value;
                    this.RaisePropertyChanged(nameof(this.DefaultGateway));
                }
            }
        }

        public IPAddress PrimaryDnsServerAddress
        {
            get
            {
                if (!this.IsDnsSupported) {
                    return null;
                }

                return this.networkIPv4Module.PrimaryDnsServerAddress;
            }

            set
            {
                // When DNS is unsupported, a null assignment is accepted and ignored, so a binding
                // that pushes back the null it read does not throw. Any real address raises
                // NotSupportedException.
                if (!this.IsDnsSupported) {
                    if (value != null) {
                        throw new NotSupportedException("Cannot assign a non-null value when DNS isn't supported.");
                    }

                    return;
                }

                if (this.networkIPv4Module.PrimaryDnsServerAddress != value)
                {
                    this.networkIPv4Module.PrimaryDnsServerAddress = value;
                    this.RaisePropertyChanged(nameof(this.PrimaryDnsServerAddress));
                }
            }
        }

        /// <summary>
        /// Follows the same rules as the primary address: null when unsupported, and only null may
        /// be assigned then.
        /// </summary>
        public IPAddress SecondaryDnsServerAddress
        {
            get
            {
                if (!this.IsDnsSupported) {
                    return null;
                }

                return this.networkIPv4Module.SecondaryDnsServerAddress;
            }

            set
            {
                if (!this.IsDnsSupported) {
                    if (value != null) {
                        throw new NotSupportedException("Cannot assign a non-null value when DNS isn't supported.");
                    }

                    return;
                }

                if (this.networkIPv4Module.SecondaryDnsServerAddress != value)
                {
                    this.networkIPv4Module.SecondaryDnsServerAddress = value;
                    this.RaisePropertyChanged(nameof(this.SecondaryDnsServerAddress));
                }
            }
        }

        /// <summary>
        /// Captured once in the constructor rather than read from the module on each access.
        /// </summary>
        public string MacId { get; }

        /// <summary>
        /// Whether the network IP settings IsDhcpMode flag is settable or not.
        /// </summary>
        public bool IsDhcpModeIsSettable { get; set; } = true;

        /// <summary>
        /// The base constructor rejects a null module before this body runs, so networkIPv4Module
        /// is never null afterwards.
        /// </summary>
        public IpV4ModuleViewModel(INetworkIPv4 module) : base(module)
        {
            this.networkIPv4Module = module;
            this.MacId = this.networkIPv4Module.GetModuleMacAddressString();
        }
    }
}
