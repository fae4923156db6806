using Torrelio.Net.Module;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Torrelio.Net.Hicp
{
    /// <summary>
    /// Legacy HICP module, found by a discovery reply without the SHICP key. Discovered values stay
    /// fixed; the settable properties edit a pending copy that ApplyConfiguration sends. It is
    /// addressed by its MAC and does not answer a wink.
    /// </summary>
    public class HicpModule : BaseModule, IWinkService, IConfigurable
    {
        private readonly uint _id;
        private readonly string _fieldbusType = string.Empty;
        private readonly IReadOnlyList<VersionInfo> _versions;
        private readonly IPAddress _ipAddress;
        private readonly IPAddress _subnet;
        private readonly IPAddress _gateway;
        private readonly IPAddress _dnsPrimary;
        private readonly IPAddress _dnsSecondary;
        private readonly bool _dhcp;
        private readonly string _hostname = string.Empty;
        private readonly PhysicalAddress _macId;
        private IPAddress _newIpAddress;
        private IPAddress _newSubnet;
        private IPAddress _newGateway;
        private IPAddress _newDnsPrimary;
        private IPAddress _newDnsSecondary;
        private string _newHostname = string.Empty;
        private bool _newDhcp;

        /// <summary>
        /// Gets a value indicating whether the module can wink; every HICP module can.
        /// </summary>
        public bool IsWinkable => true;

        /// <summary>
        /// Gets a value indicating whether the module answers a wink; HICP modules do not.
        /// </summary>
        public bool IsRespondingToWink => false;

        /// <summary>
        /// Gets the fieldbus type the module reported.
        /// </summary>
        public override string Description => _fieldbusType;

        /// <summary>
        /// Gets the versions: "Module", "Kernel" and "Protocol", those the module reported.
        /// </summary>
        public override IReadOnlyList<VersionInfo> Versions => _versions;

        /// <summary>
        /// Gets a value indicating whether DNS can be used.
        /// </summary>
        public override bool IsDnsSupported => true;

        /// <summary>
        /// Gets or sets a value indicating whether DHCP mode is enabled.
        /// </summary>
        public override bool IsDhcpMode { get => _newDhcp; set => _newDhcp = value; }

        /// <summary>
        /// Gets or sets IP Address.
        /// </summary>
        public override IPAddress IpAddress { get => _newIpAddress; set => _newIpAddress = value; }

        /// <summary>
        /// Gets or sets the primary DNS server address.
        /// </summary>
        public override IPAddress PrimaryDnsServerAddress { get => _newDnsPrimary; set => _newDnsPrimary = value; }

        /// <summary>
        /// Gets or sets the secondary DNS server address.
        /// </summary>
        public override IPAddress SecondaryDnsServerAddress { get => _newDnsSecondary; set => _newDnsSecondary = value; }

        /// <summary>
        /// Gets or sets hostname.
        /// </summary>
        public override string Hostname { get => _newHostname; set => _newHostname = value; }

        /// <summary>
        /// Gets a value indicating whether hostname can be set.
        /// </summary>
        public override bool IsHostnameSupported => true;

        /// <summary>
        /// Mac Id.
        /// </summary>
        public override PhysicalAddress MacId => _macId;

        /// <summary>
        /// Gets or sets default gateway.
        /// </summary>
        public override IPAddress DefaultGateway { get => _newGateway; set => _newGateway = value; }

        /// <summary>
        /// Gets or sets subnet mask.
        /// </summary>
        public override IPAddress SubnetMask { get => _newSubnet; set => _newSubnet = value; }

        /// <summary>
        /// Gets a value indicating whether the module has a password; asks the native layer each
        /// time and throws HicpException if the password state cannot be read.
        /// </summary>
        public override bool IsAuthenticationRequired => UsesPassword(_id);

        /// <summary>
        /// Reads everything from the discovery reply for this id. A missing fieldbus type,
        /// hostname, DHCP state or version key is accepted; any other failure throws HicpException.
        /// </summary>
        internal HicpModule(HicpWrapper wrapper, uint id)
            : base(wrapper)
        {
            _id = id;
            var result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyFieldbusType, id, 128, out _fieldbusType);
            ThrowUnlessFoundOrMissing(result);

            GetAddresses(_id, out _ipAddress, out _subnet, out _gateway, out _dnsPrimary, out _dnsSecondary);
            ThrowUnlessFoundOrMissing(UsesDhcp(_id, out _dhcp));

            result = NativeMethods.ShicpGetModuleMac(new UIntPtr(_id), out var mac);
            if (result != HicpResult.Success)
            {
                throw new HicpException(result);
            }
            _macId = new PhysicalAddress(mac.MacId);

            result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyHostname, _id, 128, out _hostname);
            ThrowUnlessFoundOrMissing(result);

            var versions = new List<VersionInfo>();
            AddVersion(versions, "Module", ShicpDiscoverResponseKey.KeyModuleVersionHigh, ShicpDiscoverResponseKey.KeyModuleVersionLow, ShicpDiscoverResponseKey.KeyModuleVersionBuild);
            AddVersion(versions, "Kernel", ShicpDiscoverResponseKey.KeyKernelVersionHigh, ShicpDiscoverResponseKey.KeyKernelVersionLow, ShicpDiscoverResponseKey.KeyKernelVersionBuild);
            AddVersion(versions, "Protocol", ShicpDiscoverResponseKey.KeyProtocolVersionHigh, ShicpDiscoverResponseKey.KeyProtocolVersionLow, null);
            _versions = versions.AsReadOnly();

            DiscardModifiedProperties();
        }

        private static void ThrowUnlessFoundOrMissing(HicpResult result)
        {
            if (result != HicpResult.Success && result != HicpResult.KeyNotFoundError)
            {
                throw new HicpException(result);
            }
        }

        /// <summary>
        /// Adds "high.low" or "high.low.build" under the name when the module reported high and low.
        /// </summary>
        private void AddVersion(List<VersionInfo> versions, string name, ShicpDiscoverResponseKey highKey, ShicpDiscoverResponseKey lowKey, ShicpDiscoverResponseKey? buildKey)
        {
            var result = NativeMethods.GetPayload(highKey, _id, out byte high);
            ThrowUnlessFoundOrMissing(result);
            if (result != HicpResult.Success)
            {
                return;
            }

            result = NativeMethods.GetPayload(lowKey, _id, out byte low);
            ThrowUnlessFoundOrMissing(result);
            if (result != HicpResult.Success)
            {
                return;
            }

            var label = $"{high}.{low}";
            if (buildKey.HasValue)
            {
                result = NativeMethods.GetPayload(buildKey.Value, _id, out uint build, true);
                ThrowUnlessFoundOrMissing(result);
                if (result == HicpResult.Success)
                {
                    label += $".{build}";
                }
            }

            versions.Add(new VersionInfo(name, label));
        }

        private static bool UsesPassword(uint moduleId)
        {
            var result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyPasswordState, moduleId, out byte passwordState);
            if (result == HicpResult.Success)
            {
                return passwordState != NoPassword;
            }
            throw new HicpException(result);
        }

        /// <summary>
        /// Gets the password to send: empty for a module without one, null when the module has one
        /// but Authentication is not set.
        /// </summary>
        private string GetPassword()
        {
            if (!UsesPassword(_id))
            {
                return string.Empty;
            }

            if (Authentication == null)
            {
                return null;
            }

            PasswordSecureObject secureObj = (Authentication as PasswordSecureObject) ?? throw new InvalidOperationException("Unsupported authentication object type");
            return secureObj.PasswordAsString;
        }

        /// <summary>
        /// Sends the wink and returns once it is sent, since the module does not answer; a module
        /// with a password and no Authentication gives AuthenticationError without sending.
        /// </summary>
        public Task<ModuleOperationResult> Wink(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            var password = GetPassword();
            var result = HicpResult.AuthenticationError;
            if (password != null)
            {
                var mac = new HicpMacId { MacId = _macId.GetAddressBytes() };
                result = NativeMethods.HicpSendWink(ref mac, password);
            }

            return Task.FromResult(result == HicpResult.Success ? ModuleOperationResult.Success : HicpResultToModuleOperationResult(result));
        }

        /// <summary>
        /// Sends the pending configuration and waits for the module's answer.
        /// </summary>
        public Task<ModuleOperationResult> ApplyConfiguration(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            Func<HicpResult> sendCommand = () => { return SendConfigureCommand(); };
            return Task.FromResult(SendCommandReceiveResponse(sendCommand, ResponseMessage.ConfigurationReceived, timeout));
        }

        /// <summary>
        /// The request always carries the full configuration, unchanged values included; the new
        /// password only after one was assigned.
        /// </summary>
        private HicpResult SendConfigureCommand()
        {
            var password = GetPassword();
            if (password == null)
            {
                return HicpResult.AuthenticationError;
            }

            var request = new HicpConfigureRequest
            {
                abMacId = _macId.GetAddressBytes(),
                abPassword = password,
                fSetNewPassword = NewPasswordAssigned,
                abNewPassword = NewPasswordAssigned ? NewAuthentication?.PasswordAsString ?? string.Empty : string.Empty,
                lIpNumber = ConvertIPAddressToUInt32(_newIpAddress),
                lSubnetMask = ConvertIPAddressToUInt32(_newSubnet),
                lDefGw = ConvertIPAddressToUInt32(_newGateway),
                bDhcpState = _newDhcp ? DhcpEnable : DhcpDisable,
                abHostName = _newHostname ?? string.Empty,
                lDNS1 = ConvertIPAddressToUInt32(_newDnsPrimary),
                lDNS2 = ConvertIPAddressToUInt32(_newDnsSecondary),
            };
            return NativeMethods.HicpSendConfigure(ref request);
        }

        /// <summary>
        /// Discards the modified configuration.
        /// </summary>
        public override void DiscardModifiedConfiguration()
        {
            DiscardModifiedProperties();
        }

        private void DiscardModifiedProperties()
        {
            _newIpAddress = _ipAddress;
            _newSubnet = _subnet;
            _newGateway = _gateway;
            _newDnsPrimary = _dnsPrimary;
            _newDnsSecondary = _dnsSecondary;
            _newHostname = _hostname;
            _newDhcp = _dhcp;
            NewPasswordAssigned = false;
        }

        /// <summary>
        /// Checks equality with another object.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as BaseModule);
        }

        /// <summary>
        /// Modules are equal when their MAC addresses match, whatever the id or settings.
        /// </summary>
        public override bool Equals(BaseModule other)
        {
            return other is HicpModule hicpModule && _macId.Equals(hicpModule.MacId);
        }

        /// <summary>
        /// Gets a hash code built from the MAC alone.
        /// </summary>
        public override int GetHashCode()
        {
            return 1181594163 + _macId.GetHashCode();
        }

        private const byte NoPassword = 0;
        private const byte DhcpEnable = 1;
        private const byte DhcpDisable = 0;
    }
}
