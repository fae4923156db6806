/*
 * Represents one discovered module, built from the native discovery payloads for its id, and
 * exposes wink, restart, ping and network configuration for it. The constructor reads those
 * payloads once into readonly fields and then copies them into a set of _new fields. The public
 * network properties read and write the _new fields, and DiscardModifiedConfiguration copies the
 * discovered values back over them. Wink, Restart, ApplyConfiguration and Ping each wrap a private
 * sender in a delegate and pass it to SendCommandReceiveResponse with the reply code they expect.
 * Equality and hashing depend only on the MAC address.
 */
using Torrelio.Net.Module;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Torrelio.Net.Hicp
{
    public class ShicpModule : BaseModule, IWinkService, IRestartService, IConfigurable, IPingService
    {
        /// <summary>
        /// Discovered values; set only in the constructor and later restored into the _new fields
        /// by DiscardModifiedProperties.
        /// </summary>
        private readonly string _name;
        private readonly uint _id;
        private readonly IReadOnlyList<VersionInfo> _versions;
        private readonly IPAddress _ipAddress;
        private readonly IPAddress _subnet;
        private readonly IPAddress _gateway;
        private readonly IPAddress _dnsPrimary;
        private readonly IPAddress _dnsSecondary;
        private readonly bool _dhcp;
        private readonly string _hostname = string.Empty;
        private readonly PhysicalAddress _macId;
        /// <summary>
        /// Staged values: the overridden network properties read and write these, and
        /// SendConfigureCommand sends them.
        /// </summary>
        private IPAddress _newIpAddress;
        private IPAddress _newSubnet;
        private IPAddress _newGateway;
        private IPAddress _newDnsPrimary;
        private IPAddress _newDnsSecondary;
        private string _newHostname = string.Empty;
        private bool _newDhcp;

        /// <summary>
        /// Set in the constructor from the supported-message list; when it is false, Wink throws
        /// NotSupportedException.
        /// </summary>
        public bool IsWinkable { get; private set; }

        // currently HICP module is always responding
        public bool IsRespondingToWink
        {
            get
            {
                return true;
            }
        }

        public override string Description { get { return _name; } }

        public uint Id { get { return _id; } }

        public override IReadOnlyList<VersionInfo> Versions
        {
            get
            {
                return _versions;
            }
        }

        public override bool IsDnsSupported { get { return true; } }

        /// <summary>
        /// These setters only stage a value; nothing reaches the module until ApplyConfiguration
        /// sends the staged set.
        /// </summary>
        public override bool IsDhcpMode { get => _newDhcp; set => _newDhcp = value; }

        public override IPAddress IpAddress { get => _newIpAddress; set => _newIpAddress = value;}

        public override IPAddress PrimaryDnsServerAddress { get => _newDnsPrimary; set => _newDnsPrimary = value; }

        public override IPAddress SecondaryDnsServerAddress { get => _newDnsSecondary; set => _newDnsSecondary = value; }

        public override string Hostname { get => _newHostname; set => _newHostname = value; }

        public override bool IsHostnameSupported { get { return true; } }

        public override PhysicalAddress MacId
        {
            get
            {
                return _macId;
            }
        }

        public override IPAddress DefaultGateway { get => _newGateway; set => _newGateway = value; }

        public override IPAddress SubnetMask { get => _newSubnet; set => _newSubnet = value; }

        public override bool IsAuthenticationRequired
        {
            get
            {
                // The discovery payload is queried on every read, so reading this property can
                // throw HicpException if the lookup fails.
                return UsesAuthentication(_id);
            }
        }

        /// <summary>
        /// The supported-message list is required. A description or hostname lookup that returns
        /// KeyNotFoundError is tolerated. Any other failed lookup throws HicpException carrying
        /// that result.
        /// </summary>
        internal ShicpModule(HicpWrapper wrapper, uint id)
            : base(wrapper)
        {
            if (wrapper == null)
            {
                throw new ArgumentNullException("wrapper");
            }

            _id = id;
            HicpResult result;

            IList<byte> supportedMessages;
            result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeySupportedMessage, id, out supportedMessages);
            if (result != HicpResult.Success)
            {
                throw new HicpException(result);
            }

            // Example: a supported-message list of {0, 3, 4} contains 3 (Wink), so IsWinkable is
            // true.
            IsWinkable = supportedMessages.Any(item => item == (byte)MessageType.Wink);

            result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyModuleDescription, id, 128, out _name);

            
            // Only Success and KeyNotFoundError continue; any other description result reaches the
            // throw at the end.
            if (result == HicpResult.Success || result == HicpResult.KeyNotFoundError)
            {
                // Fills the five discovered address fields through out parameters.
                GetAddresses(_id, out _ipAddress, out _subnet, out _gateway, out _dnsPrimary, out _dnsSecondary);

                result = UsesDhcp(_id, out _dhcp);
                if (result != HicpResult.Success)
                {
                    throw new HicpException(result);
                }
                HicpMacId mac;
                // The six bytes filled in here become the PhysicalAddress that Equals and
                // GetHashCode use.
                result = NativeMethods.ShicpGetModuleMac(new UIntPtr(_id), out mac);
                if (result != HicpResult.Success)
                {
                    throw new HicpException(result);
                }
                _macId = new PhysicalAddress(mac.MacId);

                result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyHostname, _id, 128, out _hostname); 

                if (result == HicpResult.Success || result == HicpResult.KeyNotFoundError)
                {
                    // Versions are read last, after the hostname lookup has passed.
                    result = GetVersionInfo(out _versions);

                    if (result == HicpResult.Success || result == HicpResult.KeyNotFoundError)
                    {
                        // Seeds the _new fields from the discovered ones, so the properties start
                        // at the module's current settings with no new password pending.
                        DiscardModifiedProperties();
                        return;
                    }
                }
                // Reached when the hostname or version lookup returned something other than
                // Success or KeyNotFoundError.
                throw new HicpException(result);
            }
            throw new HicpException(result);
        }     

        /// <summary>
        /// Any nonzero KeyAuth byte means a password is needed, so 0 gives false and 1 gives true;
        /// a failed lookup throws HicpException.
        /// </summary>
        private static bool UsesAuthentication(uint moduleId)
        {
            HicpResult result;
            byte needsAuthentication;
            result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyAuth, moduleId, out needsAuthentication);
            if (result == HicpResult.Success)
            {
                return needsAuthentication != NoAuthentication;
            }
            throw new HicpException(result);
        }

        /// <summary>
        /// The command runs synchronously on the calling thread, and the task returned is already
        /// completed. A negative timeout throws ArgumentOutOfRangeException, while TimeSpan.Zero is
        /// accepted.
        /// </summary>
        public Task<ModuleOperationResult> Wink(TimeSpan timeout)
        {
            if (!IsWinkable)
            {
                throw new NotSupportedException();
            }

            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            Func<HicpResult> sendCommand = () => { return SendWinkImpl(); };
            ResponseMessage expectedResponse = ResponseMessage.WinkReceived;

            return Task.FromResult<ModuleOperationResult>(SendCommandReceiveResponse(sendCommand, expectedResponse, timeout));
        }

        /// <summary>
        /// If the module needs a password and Authentication is null, it returns
        /// AuthenticationError without sending. An Authentication that is not a
        /// PasswordSecureObject throws InvalidOperationException.
        /// </summary>
        private HicpResult SendWinkImpl()
        {
            ShicpRequest shicpRequest;
            // Timeout and user value are left at zero in every ShicpRequest this class builds.
            shicpRequest.myRequestTimeOut = 0;
            shicpRequest.myUserValue = IntPtr.Zero;

            shicpRequest.myPassword = string.Empty;
            if (UsesAuthentication(_id))
            {
                if (Authentication != null)
                {
                    PasswordSecureObject secureObj = (Authentication as PasswordSecureObject) ?? throw new InvalidOperationException("Unsupported authentication object type");
                    shicpRequest.myPassword = secureObj.PasswordAsString;
                }
                else
                {
                    return HicpResult.AuthenticationError;
                }
            }

            return NativeMethods.ShicpSendWink(new UIntPtr(_id), ShicpWinkMode.Default, ref shicpRequest);
        }

        /// <summary>
        /// Runs synchronously like Wink; a negative timeout throws before anything is sent.
        /// </summary>
        public Task<ModuleOperationResult> Restart(RestartMode mode, TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            // The mode is captured here and mapped only when SendCommandReceiveResponse runs the
            // delegate.
            Func<HicpResult> sendCommand = () => { return SendRestartCommand(mode); };
            ResponseMessage expectedResponse = ResponseMessage.RestartReceived;

            return Task.FromResult<ModuleOperationResult>(SendCommandReceiveResponse(sendCommand, expectedResponse, timeout));
        }

        private HicpResult SendRestartCommand(RestartMode mode)
        {
            ShicpRequest shicpRequest;
            shicpRequest.myRequestTimeOut = 0;
            shicpRequest.myUserValue = IntPtr.Zero;

            shicpRequest.myPassword = string.Empty;
            if (UsesAuthentication(_id))
            {
                if (Authentication != null)
                {
                    PasswordSecureObject secureObj = (Authentication as PasswordSecureObject) ?? throw new InvalidOperationException("Unsupported authentication object type");
                    shicpRequest.myPassword = secureObj.PasswordAsString;
                }
                else
                {
                    return HicpResult.AuthenticationError;
                }
            }

            ShicpRestartMode shicpMode;
            // RestartMode.Default maps to Now and Delayed maps to Delayed; any other mode throws
            // InvalidOperationException before the native call.
            switch (mode)
            {
                case RestartMode.Default: shicpMode = ShicpRestartMode.Now; break;
                case RestartMode.Delayed: shicpMode = ShicpRestartMode.Delayed; break;
                default: throw new InvalidOperationException(string.Format("Unsupported restart mode '{0}'.", mode));
            }

            return NativeMethods.ShicpSendRestart(new UIntPtr(_id), shicpMode, ref shicpRequest);
        }

        /// <summary>
        /// Sends the staged _new values, not the discovered ones, and does not reset the staged
        /// values afterwards.
        /// </summary>
        public Task<ModuleOperationResult> ApplyConfiguration(TimeSpan timeout)
        {

            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            Func<HicpResult> sendCommand = () => { return SendConfigureCommand(); };
            ResponseMessage expectedResponse = ResponseMessage.ConfigurationReceived;

            return Task.FromResult<ModuleOperationResult>(SendCommandReceiveResponse(sendCommand, expectedResponse, timeout));
        }

        private HicpResult SendConfigureCommand()
        {
            ShicpRequest shicpRequest;
            shicpRequest.myPassword = string.Empty;
            HicpResult result;
            // The password is resolved before the native request is created, so a missing
            // Authentication returns AuthenticationError without creating a request.
            if (UsesAuthentication(_id))
            {
                if (Authentication != null)
                {
                    PasswordSecureObject secureObj = (Authentication as PasswordSecureObject) ?? throw new InvalidOperationException("Unsupported authentication object type");
                    shicpRequest.myPassword = secureObj.PasswordAsString;
                }
                else
                {
                    return HicpResult.AuthenticationError;
                }
            }

            shicpRequest.myRequestTimeOut = 0;
            shicpRequest.myUserValue = IntPtr.Zero;

            // Each later step runs only while result is still Success. The first failing call's
            // code is returned, and the remaining keys and the send are skipped.
            result = NativeMethods.ShicpCreateConfigureRequest(new UIntPtr(_id));
            if (result == HicpResult.Success)
            {                
                // SetPayload names no module, so these calls come after the configure request for
                // _id has been created.
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyIpAddress, ConvertIPAddressToUInt32(_newIpAddress));
            }

            if (result == HicpResult.Success)
            {      
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeySubnet, ConvertIPAddressToUInt32(_newSubnet));
            }

            if (result == HicpResult.Success)
            {                
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyGateway, ConvertIPAddressToUInt32(_newGateway));
            }

            if (result == HicpResult.Success)
            {
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyPrimaryDns, ConvertIPAddressToUInt32(_newDnsPrimary));
            }

            if (result == HicpResult.Success)
            {
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeySecondaryDns, ConvertIPAddressToUInt32(_newDnsSecondary));
            }

            // The password key is added only when a new password has been assigned and not
            // discarded since.
            if (result == HicpResult.Success && NewPasswordAssigned)
            {
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyPassword, NewAuthentication.PasswordAsString);
            }
            
            if (result == HicpResult.Success)
            {
                // The hostname is always sent, even when it is unchanged.
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyHostname, _newHostname);
            }

            if (result == HicpResult.Success)
            {
                // Sends byte 1 for DHCP on and byte 0 for DHCP off.
                result = NativeMethods.SetPayload(ShicpConfigureRequestKey.ConfigureKeyDhcp, (_newDhcp ? DhcpEnable : DhcpDisable));
            }

            if (result == HicpResult.Success)
            {
                // Reached only after every payload was set successfully.
                result = NativeMethods.ShicpSendConfigure(ref shicpRequest);
            }
            return result;
        }

        public override void DiscardModifiedConfiguration()
        {
            DiscardModifiedProperties();            
        }

        /// <summary>
        /// Resets every staged value and clears NewPasswordAssigned. After this, the next
        /// ApplyConfiguration sends the discovered settings with no password change.
        /// </summary>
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

        public Task<ModuleOperationResult> Ping(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            Func<HicpResult> sendCommand = () => { return SendPingCommand(timeout); };
            ResponseMessage expectedResponse = ResponseMessage.PingReceived;

            return Task.FromResult<ModuleOperationResult>(SendCommandReceiveResponse(sendCommand, expectedResponse, timeout));
        }

        /// <summary>
        /// Static, and sends neither a module id nor a password. Convert.ToUInt32 rounds
        /// TotalSeconds to the nearest whole number, with halves going to even: 1.4 s gives 1, 2.5
        /// s gives 2 and 0.4 s gives 0. More than UInt32.MaxValue seconds throws OverflowException.
        /// </summary>
        private static HicpResult SendPingCommand(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            return NativeMethods.ShicpSendPing(Convert.ToUInt32(timeout.TotalSeconds));
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a BaseModule becomes null here and compares unequal.
            return Equals(obj as BaseModule);
        }

        /// <summary>
        /// Two ShicpModule instances with equal MACs are equal whatever their ids; a BaseModule of
        /// any other type is unequal.
        /// </summary>
        public override bool Equals(BaseModule other)
        {
            ShicpModule shicpModule = other as ShicpModule;
            if (shicpModule != null)
            {
                return _macId.Equals(shicpModule.MacId);
            }

            return false;
        }

        /// <summary>
        /// Built from the MAC alone, so equal modules give equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return 369300387 + _macId.GetHashCode();
        }

        /// <summary>
        /// On Success the list holds one entry named "version". On any other result it is empty,
        /// and that result is returned for the caller to judge.
        /// </summary>
        private HicpResult GetVersionInfo(out IReadOnlyList<VersionInfo> versions)
        {
            List<VersionInfo> verInfo = new List<VersionInfo>();

            string moduleVersion = string.Empty;
            HicpResult result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyModuleVersion, Id, 128, out moduleVersion);
            if (result == HicpResult.Success)
            {
                if (result != HicpResult.KeyNotFoundError)
                {
                    verInfo.Add(new VersionInfo("version", moduleVersion));

                }
            }

            versions = verInfo.AsReadOnly();

            return result;
        }

        /// <summary>
        /// KeyAuth byte for no password, and the DHCP payload bytes sent by SendConfigureCommand.
        /// </summary>
        private const int NoAuthentication = 0;
        private const byte DhcpEnable = 1;
        private const byte DhcpDisable = 0;
    }
}
