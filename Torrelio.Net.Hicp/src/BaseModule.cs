using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Torrelio.Net.Module;

namespace Torrelio.Net.Hicp
{
    /// <summary>
    /// General Module properties and methods (also for testing purposes).
    /// </summary>
    public abstract class BaseModule : IModule, INetworkIPv4, IEquatable<BaseModule>
    {
        private const int DhcpDisabled = 0;

        private PasswordSecureObject _newAuthentication;
        private bool _newPasswordAssigned;

        /// <summary>
        /// Mac Id.
        /// </summary>
        public abstract PhysicalAddress MacId { get; }

        /// <summary>
        /// Gets or sets the authentication.
        /// </summary>
        public object Authentication { get; set; }

        /// <summary>
        /// Gets a new authentication.
        /// </summary>
        public PasswordSecureObject NewAuthentication
        {
            get => _newAuthentication;
            set => SetNewAuthentication(value);
        }

        /// <summary>
        /// Gets value indicating whether the module has new assigned password.
        /// </summary>
        protected bool NewPasswordAssigned
        {
            get => _newPasswordAssigned;
            set => _newPasswordAssigned = value;
        }

        /// <summary>
        /// Gets a value indicating whether the authentication property is supported.
        /// </summary>
        public bool IsAuthenticationRequiredSupported => true;

        /// <summary>
        /// Gets a value indicating whether is the authentication required for the module.
        /// </summary>
        public abstract bool IsAuthenticationRequired { get; }

        /// <summary>
        /// Gets description.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Gets versions.
        /// </summary>
        public abstract IReadOnlyList<VersionInfo> Versions { get; }

        /// <summary>
        /// Gets a value indicating whether DNS can be used.
        /// </summary>
        public abstract bool IsDnsSupported { get; }

        /// <summary>
        /// Gets or sets a value indicating whether DHCP mode is enabled.
        /// </summary>
        public abstract bool IsDhcpMode { get; set; }

        /// <summary>
        /// Gets or sets IP Address.
        /// </summary>
        public abstract IPAddress IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the primary DNS server address.
        /// </summary>
        public abstract IPAddress PrimaryDnsServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the secondary DNS server address.
        /// </summary>
        public abstract IPAddress SecondaryDnsServerAddress { get; set; }

        /// <summary>
        /// Gets or sets hostname.
        /// </summary>
        public abstract string Hostname { get; set; }

        /// <summary>
        /// Gets a value indicating whether hostname can be set.
        /// </summary>
        public abstract bool IsHostnameSupported { get; }

        /// <summary>
        /// Gets or sets subnet mask.
        /// </summary>
        public abstract IPAddress SubnetMask { get; set; }

        /// <summary>
        /// Gets or sets default gateway.
        /// </summary>
        public abstract IPAddress DefaultGateway { get; set; }

        /// <summary>
        /// Raised only for responses addressed to this module; SendCommandReceiveResponse attaches
        /// a handler here for the length of one command.
        /// </summary>
        private protected event EventHandler<ResponseEventArgs> ModuleResponseReceived;

        /// <summary>
        /// Discards the modified configuration.
        /// </summary>
        public abstract void DiscardModifiedConfiguration();

        /// <summary>
        /// Checks equality of Module object.
        /// </summary>
        /// <param name="other">Object of type Module.</param>
        /// <returns>True if objects are equals, false otherwise.</returns>
        public abstract bool Equals(BaseModule other);

        internal BaseModule(HicpWrapper wrapper)
        {
            if (wrapper == null)
            {
                throw new ArgumentNullException(nameof(wrapper));
            }

            // Every instance subscribes to the shared wrapper and never unsubscribes, so the
            // wrapper keeps each module alive and raises ResponseReceived on all of them.
            wrapper.ResponseReceived += ResponseReceived;
        }

        private void ResponseReceived(object sender, ResponseEventArgs e)
        {
            // Responses from the wrapper cover every device; only those whose source MAC equals
            // this module's MacId are forwarded, so one module never reacts to another device's
            // reply.
            if (e.ResponseSource.Equals(MacId))
            {
                ModuleResponseReceived?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Gets the required configuration.
        /// </summary>
        /// <exception cref="HicpException">
        ///  The HiCP library was not initialized.
        /// or The IP payload could not be read.
        /// </exception>
        protected void GetAddresses(uint moduleId,
            out IPAddress ip,
            out IPAddress subnet,
            out IPAddress gateway,
            out IPAddress dnsPrimary,
            out IPAddress dnsSecondary)
        {
            ip = GetAddress(ShicpDiscoverResponseKey.KeyIpAddress, moduleId);
            subnet = GetAddress(ShicpDiscoverResponseKey.KeySubnet, moduleId);
            gateway = GetAddress(ShicpDiscoverResponseKey.KeyGateway, moduleId);
            dnsPrimary = GetAddress(ShicpDiscoverResponseKey.KeyPrimaryDns, moduleId);
            dnsSecondary = GetAddress(ShicpDiscoverResponseKey.KeySecondaryDns, moduleId);
        }

        /// <summary>
        /// Only the five address keys are accepted; any other key throws. Returns null when the
        /// payload cannot be read, so each address from GetAddresses may be null.
        /// </summary>
        private static IPAddress GetAddress(ShicpDiscoverResponseKey key, uint moduleId)
        {
            uint outPayload = 0;
            switch (key)
            {
                case ShicpDiscoverResponseKey.KeyIpAddress:
                case ShicpDiscoverResponseKey.KeyPrimaryDns:
                case ShicpDiscoverResponseKey.KeySecondaryDns:
                case ShicpDiscoverResponseKey.KeySubnet:
                case ShicpDiscoverResponseKey.KeyGateway:
                    if (NativeMethods.GetPayload(key, moduleId, out outPayload, false) ==
                        HicpResult.Success)
                    {
                        // The native payload is passed straight to IPAddress, which takes the
                        // value in network byte order as stored in memory.
                        return new IPAddress(outPayload);
                    }

                    break;
                default:
                    throw new ArgumentException($"The key '{key}' is invalid.");
            }

            return null;
        }

        /// <summary>
        /// Indicates whether DHCP mode should be using.
        /// </summary>
        /// <param name="moduleId">Module Id.</param>
        /// <param name="dhcpMode">
        /// Value is True if DHCP mode should be using, false otherwise.
        /// Can be changed by other method if the result is fail.
        /// </param>
        /// <returns>HICP result.</returns>
        /// <exception cref="HicpException">
        ///  The HiCP library was not initialized.
        /// or The DHCP payload could not be read.
        /// </exception>
        protected HicpResult UsesDhcp(uint moduleId, out bool dhcpMode)
        {
            // Preset so the out value is defined when GetPayload fails with any other result.
            dhcpMode = false;
            var result = NativeMethods.GetPayload(
                ShicpDiscoverResponseKey.KeyDhcp,
                moduleId,
                out byte dhcpState);

            // KeyNotFoundError is treated like Ok, so a device that does not report DHCP state is
            // read as DHCP disabled if the payload stays zero; the raw result is still returned so
            // callers can tell.
            if (result == HicpResult.Success || result == HicpResult.KeyNotFoundError)
            {
                dhcpMode = dhcpState != DhcpDisabled;
            }

            return result;
        }

        /// <summary>
        /// Converts IP address to a 4 byte number.
        /// </summary>
        /// <param name="address">IP address.</param>
        /// <returns>Address as a 4 byte number.</returns>
        protected uint ConvertIPAddressToUInt32(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            var byteArray = address.GetAddressBytes();
            if (BitConverter.IsLittleEndian)
            {
                // The byte order of the IP address is reversed on little endian systems
                Array.Reverse(byteArray, 0, byteArray.Length);
            }

            return BitConverter.ToUInt32(byteArray, 0);
        }

        private void SetNewAuthentication(PasswordSecureObject authObject)
        {
            _newAuthentication = authObject;
            // The flag stays set even when null is assigned, so callers can tell an explicit clear
            // from no assignment.
            NewPasswordAssigned = true;
        }

        /// <summary>
        /// Sends one command and blocks until this module answers or the timeout expires. The
        /// handler is attached before the send so a reply that arrives while the send is still
        /// running is not lost.
        /// </summary>
        private protected ModuleOperationResult SendCommandReceiveResponse(Func<HicpResult> sendCommandFunction, ResponseMessage successResponse, TimeSpan timeout)
        {
            using (var responseReceivedSignal = new ManualResetEvent(false))
            {
                var operationResult = ModuleOperationResult.Failed;
                // Any response from this module ends the wait, not just successResponse; a
                // different reply is mapped to an error result instead of being ignored.
                EventHandler<ResponseEventArgs> responseReceivedHandler = (_, e) =>
                {
                    operationResult = e.ResponseMessage == successResponse ?
                        ModuleOperationResult.Success :
                        UnexpectedResponseMessageToModuleOperationResult(e.ResponseMessage);
                    responseReceivedSignal.Set();
                };

                ModuleResponseReceived += responseReceivedHandler;
                var result = sendCommandFunction.Invoke();
                // A failed send returns at once without waiting, since no reply is expected.
                if (result != HicpResult.Success)
                {
                    operationResult = HicpResultToModuleOperationResult(result);
                }
                else if (responseReceivedSignal.WaitOne(timeout) == false)
                {
                    operationResult = ModuleOperationResult.Timeout;
                }

                // Detaching before the event is disposed keeps a late reply from calling Set on a
                // disposed handle. A reply arriving after the timeout can still overwrite
                // operationResult before this line, but the Timeout value is returned either way
                // if it came after the read below.
                ModuleResponseReceived -= responseReceivedHandler;

                return operationResult;
            }
        }

        /// <summary>
        /// Only AuthenticationError keeps its own meaning; every other library failure, including
        /// values not listed, becomes OtherError.
        /// </summary>
        private protected static ModuleOperationResult HicpResultToModuleOperationResult(HicpResult hicpResult)
        {
            switch (hicpResult)
            {
                case HicpResult.NotStartedError:
                    return ModuleOperationResult.Failed;
                case HicpResult.SocketError:
                    return ModuleOperationResult.Failed;
                case HicpResult.NoDevicesError:
                    return ModuleOperationResult.Failed;
                case HicpResult.KeyNotFoundError:
                    return ModuleOperationResult.Failed;
                case HicpResult.WrongTypeOfKeyError:
                    return ModuleOperationResult.Failed;
                case HicpResult.TooLongStringError:
                    return ModuleOperationResult.Failed;
                case HicpResult.AuthenticationError:
                    return ModuleOperationResult.AuthenticationRejected;
                case HicpResult.UnknownError:
                    return ModuleOperationResult.Failed;
            }

            return ModuleOperationResult.Failed;
        }

        /// <summary>
        /// Maps a reply other than the expected success message. Rejections and too-long values are
        /// operation errors, authentication replies keep their meaning, and everything else,
        /// including unlisted values, is OtherError.
        /// </summary>
        private static ModuleOperationResult UnexpectedResponseMessageToModuleOperationResult(
            ResponseMessage responseMessage)
        {
            switch (responseMessage)
            {
                case ResponseMessage.ModuleDetected:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.ConfigurationReceived:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.RequestRejected:
                    return ModuleOperationResult.Rejected;
                case ResponseMessage.AuthenticationFailed:
                    return ModuleOperationResult.AuthenticationRejected;
                case ResponseMessage.AuthenticationRequired:
                    return ModuleOperationResult.AuthenticationRequired;
                case ResponseMessage.UnsupportedMessage:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.WinkReceived:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.RestartReceived:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.PingReceived:
                    return ModuleOperationResult.Failed;
                case ResponseMessage.HostNameTooLong:
                    return ModuleOperationResult.Rejected;
                case ResponseMessage.PasswordTooLong:
                    return ModuleOperationResult.Rejected;
                case ResponseMessage.ConfigurationRejected:
                    return ModuleOperationResult.Rejected;
                case ResponseMessage.InternalError:
                    return ModuleOperationResult.Failed;
            }

            return ModuleOperationResult.Failed;
        }
    }
}
