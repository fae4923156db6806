/*
 * Represents one module that is reached through a network adapter by AT text commands. It loads
 * the module's network settings into editable properties and writes changed ones back. CreateAsync
 * builds the instance, then reads the IP addresses, product name, versions, hostname, DHCP modes
 * and MAC address under one adapter lock, and finally copies the loaded values into the _org
 * snapshot fields. ApplyConfiguration compares the properties with those snapshots and sends only
 * the changed groups. It updates each snapshot when its group succeeds and restarts the module
 * when StorePersistently is set. Public operations take an adapter lock keyed on the module's
 * address and route commands through SendCommandWithOptionalLogin. The private getters and setters
 * expect their caller to already hold that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.Module;
using Properties = Torrelio.Net.At.Properties;

namespace Torrelio.Net.At
{
    /// <summary>
    /// Equality and hashing depend only on the module address held by the client. Two instances for
    /// the same module therefore compare equal even when their loaded or edited settings differ.
    /// </summary>
    public sealed class AtModule
        : IModule
        , IEquatable<AtModule>
        , INetworkIPv4
        , IRestartService
        , IConfigurable
    {
        /// <summary>
        /// Constant that GetHashCode adds to the module address hash, so the hash code still
        /// follows the address alone.
        /// </summary>
        private const int HashCodeSeed = 103681;
        /// <summary>
        /// Limit in characters that AssignAuthentication and SetPassword check before storing or
        /// sending a password. A 16-character password is accepted and a 17-character one throws
        /// ArgumentException.
        /// </summary>
        private const int MaximumPasswordLength = 16;
        /// <summary>
        /// Inclusive bounds that SetDhcpStartOffset enforces. An offset of 0, or any value from 248
        /// to 255, is rejected with ArgumentOutOfRangeException before anything is sent.
        /// </summary>
        private const byte MinDhcpStartOffset = 1;
        private const byte MaxDhcpStartOffset = 247;

        /// <summary>
        /// Timeout used by the two-argument CreateAsync overload. It is read from application
        /// settings once, when the type is initialized.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = Properties.Settings.Default.DefaultAtCommandTimeout;

        /// <summary>
        /// Holds the adapter and the module's physical address. Its Destination serves as the
        /// identity for adapter locking, equality and hashing.
        /// </summary>
        private AtSinglecastClient _client;
        /// <summary>
        /// Snapshot of the client DHCP flag as last read from, or successfully written to, the
        /// module. It and the other _org fields are what ApplyConfiguration compares against and
        /// what DiscardModifiedConfiguration copies back.
        /// </summary>
        private bool _orgDhcpMode;
        private DhcpServerMode _orgDhcpServerMode;
        /// <summary>
        /// Password used by SendCommandWithOptionalLogin. When it is null, commands are sent
        /// without logging in. It is assigned only through AssignAuthentication, so the length
        /// check always runs.
        /// </summary>
        private PasswordSecureObject _authentication;
        /// <summary>
        /// Holds IPAddress.None until LoadConfiguration replaces all the _org fields with the
        /// loaded values.
        /// </summary>
        private IPAddress _orgIpAddress = IPAddress.None;
        private IPAddress _orgGateway = IPAddress.None;
        private IPAddress _orgSubnetMask = IPAddress.None;
        private string _orgHostname = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether or not the new configuration will be saved in the module's flash (non-volatile) memory.
        /// </summary>
        public bool StorePersistently { get; set; } = true;
        /// <summary>
        /// Validates the arguments and creates the client, but sends nothing to the module. The
        /// instance has no configuration until LoadConfiguration has run, which is why creation
        /// goes through CreateAsync. A negative timeout is rejected and a zero timeout is accepted.
        /// </summary>
        private AtModule(NetworkAdapter networkAdapter, PhysicalAddress moduleAddress, TimeSpan timeout)
        {
            if (networkAdapter == null)
            {
                throw new ArgumentNullException(nameof(networkAdapter));
            }

            if (moduleAddress == null)
            {
                throw new ArgumentNullException(nameof(moduleAddress));
            }

            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            _client = new AtSinglecastClient(networkAdapter, moduleAddress);
        }

        /// <summary>
        /// Delegates to the three-argument overload with DefaultTimeout.
        /// </summary>
        internal static async Task<AtModule> CreateAsync(NetworkAdapter networkAdapter, PhysicalAddress moduleAddress)
        {
            return await CreateAsync(networkAdapter, moduleAddress, DefaultTimeout);
        }

        /// <summary>
        /// Runs construction and LoadConfiguration on a thread-pool task. Any exception from
        /// argument checks or loading surfaces from the awaited task, such as the
        /// InvalidOperationException thrown when the IP or DHCP query fails, and in that case no
        /// instance is returned. The same timeout bounds the wait for the lock and is also passed
        /// to every query during loading.
        /// </summary>
        internal static async Task<AtModule> CreateAsync(NetworkAdapter networkAdapter, PhysicalAddress moduleAddress, TimeSpan timeout)
        {
            return await Task.Run(async () =>
            {
                var instance = new AtModule(networkAdapter, moduleAddress, timeout);
                await instance.LoadConfiguration(timeout);
                return instance;
            });
        }

        /// <summary>
        /// Gets the description as defined by the module, if any.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets a value indicating whether authentication must be used when attempting to access the module.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        /// <seealso cref="IsAuthenticationRequiredSupported"/>
        bool IModule.IsAuthenticationRequired
        {
            // This is an explicit interface implementation, so it can only be reached through an
            // IModule reference and it throws on every read.
            get { throw new NotSupportedException("AT modules do not support indicating whether authentication is required or not."); }
        }

        /// <summary>
        /// Gets a value indicating whether support for whether using authentication is implemented or not.
        /// </summary>
        public bool IsAuthenticationRequiredSupported => false;

        /// <summary>
        /// Gets the versions of the firmware and hardware (if any).
        /// </summary>
        public IReadOnlyList<VersionInfo> Versions { get; private set; }

        /// <summary>
        /// Gets a value indicating whether Domain Name System (DNS) server addresses are supported or not.
        /// </summary>
        /// <value>Always returns false.</value>
        /// <seealso cref="INetworkIPv4.PrimaryDnsServerAddress"/>
        /// <seealso cref="INetworkIPv4.SecondaryDnsServerAddress"/>
        public bool IsDnsSupported => false;

        /// <summary>
        /// Gets or sets a value indicating whether or not DHCP should be used.
        /// </summary>
        public bool IsDhcpMode { get; set; }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        public IPAddress IpAddress { get; set; }

        /// <summary>
        /// The primary DNS server's IP address, or <see langword="null"/> if not defined.
        /// </summary>
        /// <remarks>AT modules does not currently support DNS.</remarks>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        /// <seealso cref="IsDnsSupported"/>
        /// <seealso cref="INetworkIPv4.SecondaryDnsServerAddress"/>
        IPAddress INetworkIPv4.PrimaryDnsServerAddress
        {
            // Both accessors throw, and they can only be reached through an INetworkIPv4
            // reference.
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The secondary DNS server's IP address, or <see langword="null"/> if not defined.
        /// </summary>
        /// <remarks>AT modules does not currently support DNS.</remarks>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        /// <seealso cref="IsDnsSupported"/>
        /// <seealso cref="INetworkIPv4.PrimaryDnsServerAddress"/>
        IPAddress INetworkIPv4.SecondaryDnsServerAddress
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The module's hostname, or <see langword="null"/> if not defined.
        /// </summary>
        /// <remarks>Hostnames that are not compliant with RFC 952 and RFC 1101 may be changed by AT modules.</remarks>
        public string Hostname { get; set; }

        /// <summary>
        /// Gets a value indicating whether a hostname can be defined for the module.
        /// </summary>
        /// <seealso cref="Hostname"/>
        public bool IsHostnameSupported => true;

        /// <summary>
        /// The module's subnet mask, or <see langword="null"/> if not defined.
        /// </summary>
        public IPAddress SubnetMask { get; set; }

        /// <summary>
        /// The module's default gateway IP address, or <see langword="null"/> if not defined.
        /// </summary>
        public IPAddress DefaultGateway { get; set; }

        /// <summary>
        /// The module's MAC id.
        /// </summary>
        public PhysicalAddress MacId { get; private set; }

        /// <summary>
        /// Gets or sets the mode for the DHCP server on the module.
        /// </summary>
        public DhcpServerMode DhcpServerMode { get; set; }

        /// <summary>
        /// Gets or sets the authentication payload used when authentication to the module is required.
        /// </summary>
        /// <exception cref="ArgumentException">The authentication payload cannot be stored. This can be caused by the payload length exceeding 16 characters.</exception>
        /// <exception cref="NotSupportedException">Thrown when assigning an object that is not supported.</exception>
        public object Authentication
        {
            // Returns the stored PasswordSecureObject, or null when no password is assigned.
            get { return _authentication; }
            set
            {
                // A null value clears the password. A PasswordSecureObject is length-checked and
                // stored. Any other type throws NotSupportedException and leaves the current value
                // unchanged. This setter only changes local state; SetPassword is what changes the
                // password on the module.
                switch (value)
                {
                    case null:
                        AssignAuthentication(null);
                        break;

                    case PasswordSecureObject passwordSecureObject:
                        AssignAuthentication(passwordSecureObject);
                        break;

                    default:
                        throw new NotSupportedException($"AT modules does not support using {value.GetType().FullName} objects for authentication.");
                }
            }
        }

        /// <summary>
        /// The address the client sends to. Equals and GetHashCode compare and hash this value.
        /// </summary>
        internal PhysicalAddress ModuleAddress => _client.Destination;

        /// <summary>
        /// Determines whether the specified <see cref="object">Object</see> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object">Object</see> to compare with this instance.</param>
        /// <returns>Value indicating whether or not the specified <see cref="AtModule"/> is equal to this instance.</returns>
        public override bool Equals(object obj) => Equals(obj as AtModule);

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode() => HashCodeSeed + EqualityComparer<PhysicalAddress>.Default.GetHashCode(ModuleAddress);

        /// <summary>
        /// Determines whether the specified <see cref="AtModule">AtModule</see> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="AtModule">AtModule</see> to compare with this instance.</param>
        /// <returns>Value indicating whether or not the specified <see cref="AtModule"/> is equal to this instance.</returns>
        public bool Equals(AtModule other) => other != null && EqualityComparer<PhysicalAddress>.Default.Equals(ModuleAddress, other.ModuleAddress);

        /// <summary>
        /// Validates the command and timeout, then waits for the adapter lock, with the timeout
        /// also cancelling that wait. The client receives only the time that remains. For example,
        /// with a 5 s timeout and a lock obtained after 1.2 s, the client gets 3.8 s. If the wait
        /// uses up the whole budget, the method returns Timeout with null responses and nothing is
        /// sent.
        /// </summary>
        public async Task<(ModuleOperationResult operationResult, IList<string> responses)> SendCommand(string command, TimeSpan timeout)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException("The command is empty, null or whitespace.");
            }

            ThrowExceptionOnNegativeTimeout(timeout);

            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            // The cancellation source limits only the wait for the lock. Its token is not passed
            // on to the send, which is bounded by the remaining timeout instead.
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination, cancellationTokenSource.Token))
            {
                stopWatch.Stop();
                timeout -= stopWatch.Elapsed;
                if (timeout.TotalMilliseconds <= 0)
                {
                    return (ModuleOperationResult.Timeout, null);
                }

                // ReSharper disable once MethodSupportsCancellation
                return await _client.SendCommandReceiveResponse(command, timeout, networkAdapterLock).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// For callers that already hold the adapter lock. Because there is no lock wait, the full
        /// timeout goes to the client.
        /// </summary>
        internal async Task<(ModuleOperationResult, IList<string>)> SendCommand(string command, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException("The command is empty, null or whitespace.");
            }

            ThrowExceptionOnNegativeTimeout(timeout);

            return await _client.SendCommandReceiveResponse(command, timeout, networkAdapterLock).ConfigureAwait(false);
        }

        /// <summary>
        /// Discards any modified values loaded from the device, returning to the original values.
        /// </summary>
        public void DiscardModifiedConfiguration()
        {
            // Restores all six editable properties from the snapshots. StorePersistently and
            // Authentication are left untouched. After this call, ApplyConfiguration finds no
            // changed group but still restarts the module if StorePersistently is true.
            IpAddress = _orgIpAddress;
            IsDhcpMode = _orgDhcpMode;
            Hostname = _orgHostname;
            SubnetMask = _orgSubnetMask;
            DhcpServerMode = _orgDhcpServerMode;
            DefaultGateway = _orgGateway;
        }

        /// <summary>
        /// Applies the changes to the physical device and, if <see cref="StorePersistently"/> is <see langword="true"/>, restarts the device.
        /// </summary>
        /// <param name="timeout">The maximum <see cref="TimeSpan">time</see> allowed for the operation to complete.</param>
        /// <returns><see cref="ModuleOperationResult"/> containing the result of the operation.</returns>
        /// <exception cref="OperationCanceledException">The process took longer than <see param="timeout"/> to complete.</exception>
        public async Task<ModuleOperationResult> ApplyConfiguration(TimeSpan timeout)
        {
            // The timeout is checked before the thread-pool task starts, so a negative value
            // throws synchronously from the caller's await.
            ThrowExceptionOnNegativeTimeout(timeout);

            return await Task.Run(async () =>
            {
                // One lock covers the whole sequence, including the restart and the wait for the
                // module to come back online. No other locked command to the same module can
                // interleave with it.
                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination,
                           cancellationTokenSource.Token))
                {
                    // Logs in once around all groups. The setters inside call
                    // SendCommandWithOptionalLogin again, and each of those nested calls logs in
                    // and out only if the module's login query reports that it is not logged in.
                    // Each command inside receives the full timeout; the lock wait is not
                    // subtracted here, unlike in SendCommand.
                    return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
                    {
                        var result = ModuleOperationResult.Success;

                        // Changes are detected by reference comparison, so assigning a new
                        // IPAddress object with the same value counts as a change. All three
                        // addresses are always sent together. SetIpAddresses throws for a null
                        // value or IPAddress.None; the exception passes through
                        // SendCommandWithOptionalLogin, whose finally block still logs out.
                        if (!ReferenceEquals(_orgIpAddress, IpAddress) || !ReferenceEquals(_orgGateway, DefaultGateway) || !ReferenceEquals(_orgSubnetMask, SubnetMask))
                        {
                            result = await SetIpAddresses(IpAddress, SubnetMask, DefaultGateway, receiveTimeout, adapterLock);
                            if (result == ModuleOperationResult.Success)
                            {
                                // Snapshots are updated per group. If a later group fails, the
                                // earlier groups stay recorded as applied, and a repeated call
                                // resends only what is still different.
                                _orgIpAddress = IpAddress;
                                _orgGateway = DefaultGateway;
                                _orgSubnetMask = SubnetMask;
                            }
                            else
                            {
                                return result;
                            }
                        }

                        // Hostnames are compared by string value, so only an actual text change
                        // triggers SetHostname.
                        if (_orgHostname != Hostname)
                        {
                            result = await SetHostname(Hostname, receiveTimeout, adapterLock);
                            if (result == ModuleOperationResult.Success)
                            {
                                _orgHostname = Hostname;
                            }
                            else
                            {
                                return result;
                            }
                        }

                        // The client DHCP flag and the DHCP server mode go out in one command, so
                        // a change to either resends both.
                        if (_orgDhcpMode != IsDhcpMode || _orgDhcpServerMode != DhcpServerMode)
                        {
                            result = await SetDhcpModes(IsDhcpMode, DhcpServerMode, receiveTimeout, adapterLock);
                            if (result == ModuleOperationResult.Success)
                            {
                                _orgDhcpMode = IsDhcpMode;
                                _orgDhcpServerMode = DhcpServerMode;
                            }
                            else
                            {
                                return result;
                            }
                        }

                        // Result can only be Success at this point, because every failure has
                        // already returned. The restart therefore runs whenever StorePersistently
                        // is true, even if no group changed.
                        if (result == ModuleOperationResult.Success && StorePersistently)
                        {
                            // Reuses the held lock. Restart sends the reboot and then waits for
                            // the module to answer again, and only after that does the outer login
                            // wrapper log out.
                            return await Restart(RestartMode.Standard, receiveTimeout, adapterLock);
                        }

                        return result;
                    }, timeout, networkAdapterLock).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes a null lock so that the private overload acquires one and releases it itself.
        /// </summary>
        public async Task<ModuleOperationResult> Restart(RestartMode mode, TimeSpan timeout)
        {
            return await Restart(mode, timeout, null);
        }

        /// <summary>
        /// Accepts only RestartMode.Standard. When no lock is given, it acquires one and disposes
        /// only that lock, so a lock passed in by the caller stays owned by the caller. The
        /// stopwatch measures the lock wait; when a lock is passed in, the elapsed time is close to
        /// zero and nearly the full timeout remains.
        /// </summary>
        private async Task<ModuleOperationResult> Restart(RestartMode mode, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            if (mode != RestartMode.Standard)
            {
                throw new NotSupportedException("Supports only default restart mode.");
            }

            ThrowExceptionOnNegativeTimeout(timeout);

            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            var networkAdapterLockCreated = false;
            if (networkAdapterLock == null)
            {
                // The cancellation source is disposed as soon as the lock is obtained, because it
                // only limits the acquisition.
                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                {
                    networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination, cancellationTokenSource.Token);
                    networkAdapterLockCreated = true;
                }
            }

            try
            {
                stopWatch.Stop();
                timeout -= stopWatch.Elapsed;
                if (timeout.TotalMilliseconds <= 0)
                {
                    return ModuleOperationResult.Timeout;
                }

                var result = await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
                {
                    // Only the first response's result is used. Its fields are discarded.
                    var (operationResult, _) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.Reboot, receiveTimeout, adapterLock);
                    return operationResult;
                }, timeout, networkAdapterLock);

                if (result == ModuleOperationResult.Success)
                {
                    // The wait uses its own timeout from application settings, not what is left of
                    // the timeout argument. A successful restart can therefore take longer than
                    // the timeout passed in.
                    result = await WaitForDeviceOnline(Properties.Settings.Default.WaitOnRestartTimeout, networkAdapterLock);
                }

                return result;
            }
            finally
            {
                if (networkAdapterLockCreated)
                {
                    networkAdapterLock.Dispose();
                }
            }
        }

        /// <summary>
        /// The lock is held only for the query, and the rows are parsed after it is released. The
        /// full timeout goes to the query without subtracting the lock wait. On any non-success
        /// result the list is null. On success with no matching lines the list is empty.
        /// </summary>
        public async Task<(ModuleOperationResult, IReadOnlyList<AtDhcpTableRow>)> GetDhcpTable(TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var resultList = default(IReadOnlyList<AtDhcpTableRow>);
            ModuleOperationResult operationResult;
            IList<string> strings;
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination, cancellationTokenSource.Token))
            {
                (operationResult, strings) = await AtCommand.SendCommandWaitForResponse(this, AtCommand.DhcpTableQuery, timeout, networkAdapterLock);
            }

            if (operationResult == ModuleOperationResult.Success)
            {
                var list = new List<AtDhcpTableRow>();

                foreach (var item in strings)
                {
                    // Skips the final result lines. Of the remaining lines, only those whose key
                    // equals AtCommand.DhcpTable become rows; any other key is ignored.
                    if (!AtCommand.TryExtractMessageResult(item, out _))
                    {
                        var (key, value) = AtCommand.ExtractCommandValue(item);

                        // ReSharper disable once InvertIf
                        if (key == AtCommand.DhcpTable)
                        {
                            var values = AtCommand.ExtractCommaSeparatedValues(value);

                            list.Add(new AtDhcpTableRow(values));
                        }
                    }
                }

                resultList = list.AsReadOnly();
            }

            return (operationResult, resultList);
        }

        /// <summary>
        /// Follows the same lock and remaining-time pattern as SetRadioMode. Unlike Restart, it
        /// returns as soon as the module answers and does not wait for it to come back online.
        /// </summary>
        public async Task<ModuleOperationResult> FactoryReset(TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination,
                       cancellationTokenSource.Token))
            {
                stopWatch.Stop();
                timeout -= stopWatch.Elapsed;
                if (timeout.TotalMilliseconds <= 0)
                {
                    return ModuleOperationResult.Timeout;
                }

                return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
                {
                    var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.FactoryReset, receiveTimeout, adapterLock);
                    return result;
                }, timeout, networkAdapterLock);
            }
        }

        /// <summary>
        /// Passes no lock and sends no login. A non-success result yields an empty list, not null.
        /// </summary>
        public async Task<(ModuleOperationResult, IList<string>)> GetAvailableCommands(TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var listOfSupportedCommands = new List<string>();
            var (result, strings) = await AtCommand.SendCommandWaitForResponse(this, AtCommand.SupportedCommands, timeout, null);

            if (result == ModuleOperationResult.Success)
            {
                // Each non-result line may hold several commands separated by CRLF, and empty
                // pieces are dropped. For example, "A\r\n\r\nB" contributes "A" and "B".
                listOfSupportedCommands.AddRange(strings.Where(message => !AtCommand.TryExtractMessageResult(message, out _)).SelectMany(message => message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)));
            }

            return (result, listOfSupportedCommands);
        }

        /// <summary>
        /// Passes no lock and sends no login. Each non-result line contributes only its value part.
        /// A non-success result still returns an empty read-only list rather than null.
        /// </summary>
        public async Task<(ModuleOperationResult, IReadOnlyList<string>)> GetSupportedCommunicationInterfaces(TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var extractedInterfaces = new List<string>();
            var (result, strings) = await AtCommand.SendCommandWaitForResponse(this, AtCommand.SupportedInterfacesQuery, timeout, null);

            if (result == ModuleOperationResult.Success)
            {
                extractedInterfaces = strings.Where(message => !AtCommand.TryExtractMessageResult(message, out _)).Select(item => AtCommand.ExtractCommandValue(item).messageValue).ToList();
            }

            return (result, extractedInterfaces.AsReadOnly());
        }

        /// <summary>
        /// Reads the first field as an integer and casts it to AtRadioMode without checking that
        /// the value is defined. A failed query, like an unparsable field, is reported as
        /// UnknownResult with AllOff. An empty field list makes TryParseInteger throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public async Task<(ModuleOperationResult, AtRadioMode)> GetRadioMode(TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var mode = AtRadioMode.AllOff;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.RadioModeQuery, timeout, null);

            // ReSharper disable once InvertIf
            if (result == ModuleOperationResult.Success)
            {
                if (TryParseInteger(strings, 0, out var value))
                {
                    mode = (AtRadioMode)value;

                    return (result, mode);
                }
            }

            return (ModuleOperationResult.UnknownResult, mode);
        }

        /// <summary>
        /// The lock wait is subtracted from the timeout, and the rest goes to the login wrapper.
        /// </summary>
        public async Task<ModuleOperationResult> SetRadioMode(AtRadioMode mode, TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination,
                       cancellationTokenSource.Token))
            {
                stopWatch.Stop();
                timeout -= stopWatch.Elapsed;
                if (timeout.TotalMilliseconds <= 0)
                {
                    return ModuleOperationResult.Timeout;
                }

                return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
                {
                    // The "D" format writes the enum as its number, so a mode whose value is 3 is
                    // sent as the SetRadioMode prefix followed by "3".
                    var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, $"{AtCommand.SetRadioMode}{mode:D}", receiveTimeout, adapterLock);
                    return result;
                }, timeout, networkAdapterLock);
            }
        }

        /// <summary>
        /// The caller must hold the lock, and a password must be assigned. The password text is
        /// appended directly after the SetLogin prefix with no separator.
        /// </summary>
        internal async Task<ModuleOperationResult> Login(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            if (Authentication == null)
            {
                throw new InvalidOperationException("Authentication is null.");
            }

            ThrowExceptionOnNegativeTimeout(timeout);

            var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.SetLogin + _authentication.PasswordAsString, timeout, networkAdapterLock);
            return result;
        }

        /// <summary>
        /// Treats the first field as logged in only when it equals AtCommand.ValueTrue; any other
        /// number means not logged in. A failed query or an unparsable field returns UnknownResult
        /// with false, which makes SendCommandWithOptionalLogin stop before sending its command.
        /// </summary>
        internal async Task<(ModuleOperationResult, bool)> IsLoggedIn(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            var isLoggedIn = false;

            ThrowExceptionOnNegativeTimeout(timeout);

            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.LoginQuery, timeout, networkAdapterLock);
            // ReSharper disable once InvertIf
            if (result == ModuleOperationResult.Success)
            {
                if (TryParseInteger(strings, 0, out var value))
                {
                    isLoggedIn = value == AtCommand.ValueTrue;

                    return (result, isLoggedIn);
                }
            }

            return (ModuleOperationResult.UnknownResult, isLoggedIn);
        }

        /// <summary>
        /// The caller must hold the lock. Only the result of the first response is returned.
        /// </summary>
        internal async Task<ModuleOperationResult> Logout(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.Logout, timeout, networkAdapterLock);
            return result;
        }

        /// <summary>
        /// The length is checked before the lock is taken. A null authObj sends an empty password.
        /// The local password is replaced only after the module accepts the command. Until then,
        /// the login and logout around this command still use the previous password.
        /// </summary>
        public async Task<ModuleOperationResult> SetPassword(PasswordSecureObject authObj, TimeSpan timeout)
        {
            ThrowExceptionOnNegativeTimeout(timeout);
            if (authObj != null && authObj.PasswordAsString.Length > MaximumPasswordLength)
            {
                throw new ArgumentException($"{nameof(authObj)} contains a password longer than {MaximumPasswordLength} characters.");
            }

            // The fields are the SetPassword prefix, the password, a comma and the persistence
            // flag. For example, "abc" becomes the prefix followed by "abc," and then ValueTrue or
            // ValueFalse.
            const string FormatPasswordCommand = "{0}{1},{2}";
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination, cancellationTokenSource.Token))
            {
                stopWatch.Stop();
                timeout -= stopWatch.Elapsed;
                if (timeout.TotalMilliseconds <= 0)
                {
                    return ModuleOperationResult.Timeout;
                }

                var result = await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
                {
                    var (operationResult, _) = await AtCommand.SendCommandWaitForFirstResponse(this, string.Format(FormatPasswordCommand, AtCommand.SetPassword, authObj != null ? authObj.PasswordAsString : string.Empty, StorePersistently ? AtCommand.ValueTrue : AtCommand.ValueFalse), receiveTimeout, adapterLock);
                    return operationResult;
                }, timeout, networkAdapterLock);

                if (result == ModuleOperationResult.Success)
                {
                    AssignAuthentication(authObj);
                }

                return result;
            }
        }

        /// <summary>
        /// Waits a fixed delay from settings, then probes the module with MAC queries until one
        /// succeeds or the elapsed time reaches the timeout. The elapsed time includes the initial
        /// delay. The check comes after each probe, so at least one probe always runs and the last
        /// one can end past the deadline. For example, with a 30 s timeout, a 5 s delay and failed
        /// probes that each take 2 s, probes end at 7, 9 and so on up to 31 s, which is 13
        /// attempts.
        /// </summary>
        private async Task<ModuleOperationResult> WaitForDeviceOnline(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            if (timeout.TotalMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            try
            {
                await Task.Delay(Properties.Settings.Default.WaitBeforeTryToAccessDevice);
                do
                {
                    if (await TryToAccessDeviceAsync(Properties.Settings.Default.TimeoutTryToAccessDevice, networkAdapterLock) == ModuleOperationResult.Success)
                    {
                        return ModuleOperationResult.Success;
                    }
                }
                while (timer.ElapsedMilliseconds < timeout.TotalMilliseconds);

                return ModuleOperationResult.Timeout;
            }
            finally
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Uses the MAC query purely as a reachability check and discards the address it returns.
        /// </summary>
        private async Task<ModuleOperationResult> TryToAccessDeviceAsync(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            var (operationResult, _) = await GetMacAddress(timeout, networkAdapterLock);
            return operationResult;
        }

        /// <summary>
        /// When no password is set, the function runs directly and no logout is attempted.
        /// Otherwise the login state is queried first, and a failed query returns before anything
        /// is sent. If the module is not logged in, this call logs in and then logs out in the
        /// finally block, so a session that was already open stays open. Each step receives the
        /// same full timeout, so the whole call can take up to four timeouts.
        /// </summary>
        private async Task<ModuleOperationResult> SendCommandWithOptionalLogin(Func<TimeSpan, NetworkAdapterLock, Task<ModuleOperationResult>> sendCommandFunction, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            var result = ModuleOperationResult.UnknownResult;
            var wasLoggedIn = false;
            if (Authentication != null)
            {
                (result, wasLoggedIn) = await IsLoggedIn(timeout, networkAdapterLock);
                if (result != ModuleOperationResult.Success)
                {
                    return result;
                }

                if (_authentication != null && !wasLoggedIn)
                {
                    result = await Login(timeout, networkAdapterLock);
                    if (result != ModuleOperationResult.Success)
                    {
                        return result;
                    }
                }
            }

            var logoutResult = ModuleOperationResult.Success;

            try
            {
                // If the function throws, the finally block still logs out, and the exception
                // propagates with the logout result discarded.
                result = await sendCommandFunction(timeout, networkAdapterLock);
            }
            finally
            {
                if (_authentication != null && !wasLoggedIn)
                {
                    logoutResult = await Logout(timeout, networkAdapterLock);
                }
            }

            // A failure from the command takes precedence. Otherwise the logout result is
            // returned, so a successful command followed by a logout that times out reports
            // Timeout.
            return result != ModuleOperationResult.Success ? result : logoutResult;
        }

        /// <summary>
        /// Shared by the Authentication setter and SetPassword. It throws before assigning, so a
        /// password that is too long leaves the previous value in place.
        /// </summary>
        private void AssignAuthentication(PasswordSecureObject passwordSecureObject)
        {
            if (passwordSecureObject != null && passwordSecureObject.PasswordAsString.Length > MaximumPasswordLength)
            {
                throw new ArgumentException($"{nameof(passwordSecureObject)} contains a password longer than {MaximumPasswordLength} characters.");
            }

            _authentication = passwordSecureObject;
        }

        /// <summary>
        /// Sends the client DHCP flag, the server mode as a number and the persistence flag,
        /// separated by commas.
        /// </summary>
        private async Task<ModuleOperationResult> SetDhcpModes(bool dhcpOnClient, DhcpServerMode dhcpServerMode, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
            {
                var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, $"{AtCommand.SetDhcpMode}{(dhcpOnClient ? AtCommand.ValueTrue : AtCommand.ValueFalse)},{dhcpServerMode:D},{(StorePersistently ? AtCommand.ValueTrue : AtCommand.ValueFalse)}", receiveTimeout, adapterLock);
                return result;
            }, timeout, networkAdapterLock);
        }

        /// <summary>
        /// Field 0 is the client DHCP flag and field 1 is the server mode, and both must parse for
        /// Success. Any failure, including a failed query, returns UnknownResult with false and
        /// Disabled. A reply with only one field makes TryParseInteger throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private async Task<(ModuleOperationResult, bool, DhcpServerMode)> GetDhcpModes(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var dhcpServerMode = DhcpServerMode.Disabled;
            var dhcpOnClient = false;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.DhcpModeQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                if (TryParseInteger(strings, 0, out var value))
                {
                    dhcpOnClient = value == AtCommand.ValueTrue;
                    if (TryParseInteger(strings, 1, out value))
                    {
                        dhcpServerMode = (DhcpServerMode)value;
                        return (result, dhcpOnClient, dhcpServerMode);
                    }
                }
            }

            return (ModuleOperationResult.UnknownResult, dhcpOnClient, dhcpServerMode);
        }

        /// <summary>
        /// The timeout is checked first, then the offset range, and both checks happen before any
        /// login or send.
        /// </summary>
        private async Task<ModuleOperationResult> SetDhcpStartOffset(byte dhcpStartOffset, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            if (dhcpStartOffset < MinDhcpStartOffset || dhcpStartOffset > MaxDhcpStartOffset)
            {
                throw new ArgumentOutOfRangeException(nameof(dhcpStartOffset));
            }

            return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
            {
                var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, $"{AtCommand.SetDhcpStart}{dhcpStartOffset},{(StorePersistently ? AtCommand.ValueTrue : AtCommand.ValueFalse)}", receiveTimeout, adapterLock);
                return result;
            }, timeout, networkAdapterLock);
        }

        /// <summary>
        /// Unlike most getters here, it returns the query's own failure code unchanged. Only a
        /// successful reply that is not exactly one byte-sized field becomes UnknownResult; for
        /// example, "300" fails byte parsing. byte.TryParse leaves the offset at 0 on failure.
        /// </summary>
        private async Task<(ModuleOperationResult, byte)> GetDhcpStartOffset(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            byte dhcpStartOffset = 0;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.DhcpStartQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                if (strings.Count == 1 && byte.TryParse(strings[0], out dhcpStartOffset))
                {
                    return (result, dhcpStartOffset);
                }
            }
            else
            {
                return (result, dhcpStartOffset);
            }

            return (ModuleOperationResult.UnknownResult, dhcpStartOffset);
        }

        /// <summary>
        /// The name is inserted as is, and a null name becomes an empty field through string
        /// interpolation.
        /// </summary>
        private async Task<ModuleOperationResult> SetHostname(string name, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
            {
                var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, $"{AtCommand.SetHostname}{name},{(StorePersistently ? AtCommand.ValueTrue : AtCommand.ValueFalse)}", receiveTimeout, adapterLock);
                return result;
            }, timeout, networkAdapterLock);
        }

        /// <summary>
        /// The query's result is returned unchanged. A successful reply with other than exactly one
        /// field still reports Success, with an empty name, which LoadConfiguration then stores as
        /// the hostname.
        /// </summary>
        private async Task<(ModuleOperationResult, string)> GetHostname(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var name = string.Empty;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.HostnameQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                if (strings.Count == 1)
                {
                    name = strings[0];
                }
            }

            return (result, name);
        }

        /// <summary>
        /// A successful reply must hold exactly one field; otherwise IOException is thrown, and
        /// LoadConfiguration does not catch it. Failure codes are returned as is, so
        /// LoadConfiguration can substitute a default name for UnknownResult.
        /// </summary>
        private async Task<(ModuleOperationResult, string)> GetProductName(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            var name = string.Empty;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.ProductNameQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                if (strings.Count == 1)
                {
                    name = strings[0];
                }
                else
                {
                    throw new System.IO.IOException($"Unexpected number of product names: Expected 1, received {strings.Count}.");
                }
            }

            return (result, name);
        }

        /// <summary>
        /// Throws when the list is null or the position is past its end, instead of returning
        /// false. The initial -1 is always overwritten by int.TryParse, which produces 0 when
        /// parsing fails.
        /// </summary>
        private bool TryParseInteger(IList<string> values, int position, out int value)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            value = -1;
            if (position < values.Count)
            {
                return int.TryParse(values[position], out value);
            }

            throw new ArgumentOutOfRangeException(nameof(position), "Invalid index.");
        }

        /// <summary>
        /// Zero passes this check. Negative values throw ArgumentOutOfRangeException.
        /// </summary>
        private void ThrowExceptionOnNegativeTimeout(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
        }

        /// <summary>
        /// Runs every query under one lock, in a fixed order. Static addresses, DHCP modes and the
        /// MAC address are required and throw InvalidOperationException on failure. Versions and
        /// hostname are optional and keep their defaults when their queries fail. The static
        /// addresses are read first and then replaced by the leased ones when the module is a DHCP
        /// client.
        /// </summary>
        private async Task LoadConfiguration(TimeSpan timeout)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            using (var networkAdapterLock = await NetworkAdapterAccess.CreateNetworkAdapterLockAsync(_client.NetworkAdapter, _client.Destination, cancellationTokenSource.Token))
            {
                var (staticIpResult, staticIpAddress, staticSubnetMask, staticGateway) = await GetStaticIpAddresses(timeout, networkAdapterLock);
                if (staticIpResult != ModuleOperationResult.Success)
                {
                    throw new InvalidOperationException("Failed to get the IP address from the module.");
                }

                // The subnet mask and gateway may be IPAddress.None here, because
                // GetStaticIpAddresses substitutes it for missing or unparsable fields.
                IpAddress = staticIpAddress;
                SubnetMask = staticSubnetMask;
                DefaultGateway = staticGateway;
                var (productNameResult, productName) = await GetProductName(timeout, networkAdapterLock);
                switch (productNameResult)
                {
                    case ModuleOperationResult.Success:
                        Description = productName;
                        break;

                    // An UnknownResult from the product name query falls back to a default name
                    // from resources. Every other non-success code aborts creation.
                    case ModuleOperationResult.UnknownResult:
                        Description = Properties.Resources.AtModule_DefaultProductName;
                        break;

                    default:
                        throw new InvalidOperationException($"Failed to get the product name from the module. Error code: {productNameResult}.");
                }

                var (versionResult, versions) = await GetVersionInfo(timeout, networkAdapterLock);
                if (versionResult == ModuleOperationResult.Success)
                {
                    // Versions stays null when the version query fails.
                    Versions = versions;
                }

                var (hostnameResult, hostname) = await GetHostname(timeout, networkAdapterLock);
                if (hostnameResult == ModuleOperationResult.Success)
                {
                    Hostname = hostname;
                }

                var (dhcpModesResult, dhcpOnClient, dhcpServerMode) = await GetDhcpModes(timeout, networkAdapterLock);
                if (dhcpModesResult == ModuleOperationResult.Success)
                {
                    DhcpServerMode = dhcpServerMode;
                    IsDhcpMode = dhcpOnClient;
                    // In client DHCP mode, the leased addresses replace the static ones.
                    if (IsDhcpMode)
                    {
                        var (dynamicIpResult, ipAddress, subnetMask, defaultGateway) = await GetDynamicIpAddresses(timeout, networkAdapterLock);
                        if (dynamicIpResult == ModuleOperationResult.Success)
                        {
                            IpAddress = ipAddress;
                            // The two-argument Equals resolves to object.Equals, so this compares
                            // address values. IPAddress.None is turned into null for the gateway
                            // and the subnet mask.
                            DefaultGateway = Equals(defaultGateway, IPAddress.None) ? null : defaultGateway;
                            SubnetMask = Equals(subnetMask, IPAddress.None) ? null : subnetMask;
                        }
                        else
                        {
                            // If the status query fails, all three addresses become null rather
                            // than keeping the static values.
                            IpAddress = null;
                            DefaultGateway = null;
                            SubnetMask = null;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("Failed to get DHCP modes from the module.");
                }

                var (macResult, macAddress) = await GetMacAddress(timeout, networkAdapterLock);
                if (macResult != ModuleOperationResult.Success)
                {
                    throw new InvalidOperationException("Failed to get the physical address from the module.");
                }

                MacId = macAddress;
            }

            // The snapshot is taken only after every required query has succeeded.
            // DiscardModifiedConfiguration therefore returns exactly to the loaded values, and
            // ApplyConfiguration initially sees no change.
            UpdateOriginalConfiguration();
        }

        private void UpdateOriginalConfiguration()
        {
            // Stores the same references as the properties, which is what lets
            // ApplyConfiguration's reference comparisons detect unchanged addresses.
            _orgIpAddress = IpAddress;
            _orgDhcpMode = IsDhcpMode;
            _orgHostname = Hostname;
            _orgSubnetMask = SubnetMask;
            _orgDhcpServerMode = DhcpServerMode;
            _orgGateway = DefaultGateway;
        }

        /// <summary>
        /// Every non-result line must carry the Version command, or InvalidOperationException is
        /// thrown. Each key and value pair becomes a VersionInfo. The list is null when the query
        /// fails.
        /// </summary>
        private async Task<(ModuleOperationResult, IReadOnlyList<VersionInfo>)> GetVersionInfo(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            IReadOnlyList<VersionInfo> versionInfos = null;

            var versions = new List<VersionInfo>();
            var (result, strings) = await AtCommand.SendCommandWaitForResponse(this, AtCommand.VersionQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                foreach (var item in strings)
                {
                    if (!AtCommand.TryExtractMessageResult(item, out _))
                    {
                        var (command, key, value) = AtCommand.ExtractCommandKeyValue(item);
                        if (command == AtCommand.Version)
                        {
                            versions.Add(new VersionInfo(key, value));
                            continue;
                        }

                        throw new InvalidOperationException("Unexpected response to the version query.");
                    }
                }

                versionInfos = versions.AsReadOnly();
            }

            return (result, versionInfos);
        }

        private async Task<(ModuleOperationResult, IPAddress, IPAddress, IPAddress)> GetStaticIpAddresses(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            IPAddress ip = null;
            IPAddress subnet = null;
            IPAddress gateway = null;
            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.IpQuery, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                if (strings.Count <= 0 || !IPAddress.TryParse(strings[0], out ip))
                {
                    return (ModuleOperationResult.UnknownResult, ip, subnet, gateway);
                }

                if (strings.Count < 2 || !IPAddress.TryParse(strings[1], out subnet))
                {
                    subnet = IPAddress.None;
                }

                if (strings.Count < 3 || !IPAddress.TryParse(strings[2], out gateway))
                {
                    gateway = IPAddress.None;
                }

                return (result, ip, subnet, gateway);
            }

            return (ModuleOperationResult.UnknownResult, ip, subnet, gateway);
        }

        /// <summary>
        /// Reads every response line. Each result line sets the status, with OK mapping to Success
        /// and anything else to UnknownResult, and the last result line seen decides. Every other
        /// line must carry the Status command, or InvalidOperationException is thrown. If no result
        /// line arrives, UnknownResult is returned even when addresses were read.
        /// </summary>
        private async Task<(ModuleOperationResult, IPAddress, IPAddress, IPAddress)> GetDynamicIpAddresses(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            IPAddress ip = null;
            IPAddress subnet = null;
            IPAddress gateway = null;
            var (result, strings) = await AtCommand.SendCommandWaitForResponse(this, AtCommand.StatusVerboseQueryWithDynamicIpSuite, timeout, networkAdapterLock);
            if (result == ModuleOperationResult.Success)
            {
                var statusResult = ModuleOperationResult.UnknownResult;
                foreach (var item in strings)
                {
                    if (AtCommand.TryExtractMessageResult(item, out var messageResult))
                    {
                        statusResult = messageResult == AtMessageResult.OK ? ModuleOperationResult.Success : ModuleOperationResult.UnknownResult;
                        continue;
                    }

                    var (command, key, value) = AtCommand.ExtractCommandKeyValue(item);
                    if (command != AtCommand.Status)
                    {
                        throw new InvalidOperationException("Unexpected response to the AMSTAT=2 query.");
                    }

                    // An unparsable IP address ends the scan with UnknownResult. An unparsable
                    // gateway or subnet mask only falls back to IPAddress.None. Keys that never
                    // appear leave their address null.
                    if (key == AtCommand.DynamicIpAddressKey && !IPAddress.TryParse(value, out ip))
                    {
                        return (ModuleOperationResult.UnknownResult, ip, subnet, gateway);
                    }

                    if (key == AtCommand.DynamicGatewayAddressKey && !IPAddress.TryParse(value, out gateway))
                    {
                        gateway = IPAddress.None;
                    }

                    if (key == AtCommand.DynamicSubnetMaskAddressKey && !IPAddress.TryParse(value, out subnet))
                    {
                        subnet = IPAddress.None;
                    }
                }

                return (statusResult, ip, subnet, gateway);
            }

            return (ModuleOperationResult.UnknownResult, ip, subnet, gateway);
        }

        private async Task<ModuleOperationResult> SetIpAddresses(IPAddress ip, IPAddress subnet, IPAddress gateway, TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            ThrowExceptionOnNegativeTimeout(timeout);

            if (ip == null)
            {
                throw new ArgumentNullException(nameof(ip));
            }

            if (subnet == null)
            {
                throw new ArgumentNullException(nameof(subnet));
            }

            if (gateway == null)
            {
                throw new ArgumentNullException(nameof(gateway));
            }

            if (ReferenceEquals(ip, IPAddress.None))
            {
                throw new ArgumentException("The IP address must be specified.", nameof(ip));
            }

            if (ReferenceEquals(subnet, IPAddress.None))
            {
                throw new ArgumentException("The subnet mask must be specified.", nameof(subnet));
            }

            if (ReferenceEquals(gateway, IPAddress.None))
            {
                throw new ArgumentException("The default gateway must be specified.", nameof(gateway));
            }

            return await SendCommandWithOptionalLogin(async (receiveTimeout, adapterLock) =>
            {
                var (result, _) = await AtCommand.SendCommandWaitForFirstResponse(this, $"{AtCommand.SetIpAddresses}{ip},{subnet},{gateway},{(StorePersistently ? AtCommand.ValueTrue : AtCommand.ValueFalse)}", receiveTimeout, adapterLock);
                return result;
            }, timeout, networkAdapterLock);
        }

        /// <summary>
        /// A successful reply must hold exactly one field, which PhysicalAddress.Parse converts and
        /// which throws FormatException for text it cannot read. Any other reply, or a failed
        /// query, returns UnknownResult with PhysicalAddress.None. This query also serves as the
        /// reachability probe in WaitForDeviceOnline.
        /// </summary>
        private async Task<(ModuleOperationResult result, PhysicalAddress macAddress)> GetMacAddress(TimeSpan timeout, NetworkAdapterLock networkAdapterLock)
        {
            var physicalAddress = PhysicalAddress.None;

            ThrowExceptionOnNegativeTimeout(timeout);

            var (result, strings) = await AtCommand.SendCommandWaitForFirstResponse(this, AtCommand.EthernetMacQuery, timeout, networkAdapterLock);
            // ReSharper disable once InvertIf
            if (result == ModuleOperationResult.Success)
            {
                if (strings.Count == 1)
                {
                    physicalAddress = PhysicalAddress.Parse(strings[0]);
                    if (!ReferenceEquals(physicalAddress, PhysicalAddress.None))
                    {
                        return (ModuleOperationResult.Success, physicalAddress);
                    }
                }
            }

            return (ModuleOperationResult.UnknownResult, physicalAddress);
        }
    }
}
