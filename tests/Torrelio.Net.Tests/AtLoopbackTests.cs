/*
 * Runs five AT modules as devices that AtDevices plays on the loopback adapter, then checks
 * scanning, configuration, login, raw commands and radio control against them. AtLoopbackFixture
 * starts the devices and subscribes to ModuleDetected. It scans lo once and waits for the five
 * modules before any test runs. Tests take the detected AtModule objects through Module, and load
 * a fresh copy with Reload to see what a device really holds. Devices keep their changes across
 * tests, and each module that a test changes is used by that test alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.DeviceStandIn;
using Torrelio.Net.At;
using Torrelio.Net.Module;
using Xunit;

namespace Torrelio.Net.Tests
{
    /// <summary>
    /// The tests that send AT frames on lo to the device stand-in (capture needs root). They run
    /// alone, after the others, so that no other test holds up the capture threads.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class AtLoopbackCollection : ICollectionFixture<AtLoopbackFixture>
    {
        /// <summary>
        /// Ties the test class below to this collection through its Collection attribute.
        /// </summary>
        public const string Name = "AT frames on lo";
    }

    /// <summary>
    /// Plays the AT modules below on lo and scans for them once, on lo only. Their MACs start with
    /// a prefix of this run, so that modules another run plays on lo at the same time are passed
    /// over.
    /// </summary>
    public sealed class AtLoopbackFixture : IDisposable
    {
        /// <summary>
        /// The last two bytes of each module's MAC, as hex. Mac joins them to Prefix.
        /// </summary>
        public const string Gateway = "0A01";
        public const string DhcpClient = "0A02";
        public const string Configurable = "0A03";
        public const string Locked = "0A04";
        public const string Radio = "0A05";

        /// <summary>
        /// The first four bytes of every MAC in this run: "02", four hex digits from a random
        /// number between 0 and FFFF, then "00". If Next returns 0x1A2B, Gateway becomes
        /// 021A2B000A01. The leading 02 marks a locally administered address.
        /// </summary>
        private static readonly string Prefix = "02" + new Random().Next(0x10000).ToString("X4") + "00";

        /// <summary>
        /// One spec per module, in the form ModuleSpec.Parse reads. The tests later expect these
        /// values back, such as the gateway's two leases and its hostname gw-a.
        /// </summary>
        private static readonly string[] Modules =
        {
            "at;mac=" + Prefix + Gateway + ";name=Test Gateway;versions=Firmware:2.1.0,Hardware:B;ip=10.1.0.5;mask=255.255.0.0;gw=10.1.0.1;hostname=gw-a;dhcpserver=1;leases=10.1.0.100/02AA00000001/3600 10.1.0.101/02AA00000002/7200;radio=2;interfaces=Ethernet,WLAN",
            "at;mac=" + Prefix + DhcpClient + ";name=Client;dhcp=1;dynip=10.2.0.7;dynmask=255.255.255.0;dyngw=10.2.0.1",
            "at;mac=" + Prefix + Configurable + ";name=Config;ip=10.3.0.5;mask=255.255.255.0;gw=10.3.0.1;hostname=cfg",
            "at;mac=" + Prefix + Locked + ";name=Locked;ip=10.4.0.5;mask=255.255.255.0;gw=10.4.0.1;hostname=locked;password=secret",
            "at;mac=" + Prefix + Radio + ";name=Radio;radio=3",
        };

        private readonly IDisposable _devices;

        public AtLoopbackFixture()
        {
            // The devices start before the scan so that they can answer it. Disposing the returned
            // object in Dispose stops them.
            _devices = AtDevices.Start(Modules.Select(ModuleSpec.Parse).ToList());
            Scanner = new AtScanner();
            // Only loopback interfaces are scanned. The first test expects exactly one.
            Loopback = Scanner.GetNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).ToList();
            // The handler is subscribed before ScanAsync so that no detection is missed. Modules
            // whose MAC lacks this run's Prefix are dropped. The list is locked because
            // DetectedCount reads it from the waiting loop below.
            Scanner.ModuleDetected += (sender, e) =>
            {
                var module = (AtModule)e.DetectedModule;
                lock (Detected)
                {
                    if (module.MacId.ToString().StartsWith(Prefix, StringComparison.Ordinal))
                    {
                        Detected.Add(module);
                    }
                }
            };
            // Blocks until the scan finishes, since a constructor cannot await.
            ScanResults = Scanner.ScanAsync(Loopback, CancellationToken.None).GetAwaiter().GetResult();
            // Detections may still arrive after ScanAsync returns, so this waits in 100 ms steps,
            // at most 50 times (5 seconds), until all five modules are listed. If some never
            // arrive, the constructor still returns and Module throws later.
            for (var wait = 0; wait < 50 && DetectedCount < Modules.Length; wait++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The timeout passed to every device operation in these tests.
        /// </summary>
        public static TimeSpan Timeout => TimeSpan.FromSeconds(5);

        public AtScanner Scanner { get; }

        public IList<NetworkInterface> Loopback { get; }

        /// <summary>
        /// One entry per scanned interface: the overall result and the reply lines collected per
        /// MAC.
        /// </summary>
        public (ModuleOperationResult, AtMessages)[] ScanResults { get; }

        public List<AtModule> Detected { get; } = new List<AtModule>();

        private int DetectedCount
        {
            get { lock (Detected) { return Detected.Count; } }
        }

        /// <summary>
        /// Looks up the adapter named lo on each use. Single throws unless exactly one such adapter
        /// exists.
        /// </summary>
        internal static NetworkAdapter LoopbackAdapter => NetworkAdapter.GetNetworkAdapters().Single(a => a.GetDeviceName() == "lo");

        public static PhysicalAddress Mac(string lastBytes) => PhysicalAddress.Parse(Prefix + lastBytes);

        /// <summary>
        /// Single throws if the module was not detected or was detected twice.
        /// </summary>
        public AtModule Module(string lastBytes)
        {
            lock (Detected)
            {
                return Detected.Single(m => m.MacId.Equals(Mac(lastBytes)));
            }
        }

        /// <summary>
        /// Loads the module afresh from the device, as a scan does.
        /// </summary>
        public static Task<AtModule> Reload(AtModule module) => AtModule.CreateAsync(LoopbackAdapter, module.ModuleAddress);

        public void Dispose() => _devices.Dispose();
    }

    [Collection(AtLoopbackCollection.Name)]
    public class AtLoopbackTests
    {
        private readonly AtLoopbackFixture _fixture;

        public AtLoopbackTests(AtLoopbackFixture fixture) => _fixture = fixture;

        [Fact]
        public void DependenciesAreInstalled_LibpcapInstalled_AreFoundAndLoopbackIsOffered()
        {
            Assert.True(AtScanner.DependenciesAreInstalled(out var missing));
            Assert.Null(missing);
            // Only lo passes the fixture's loopback filter.
            Assert.Single(_fixture.Loopback);
        }

        [Fact]
        public void ScanAsync_ModulesOnLoopback_RaisesEachModuleWithItsLoadedConfiguration()
        {
            // Loopback holds one interface, so the scan gave one result. Each module answered the
            // scan's command with the single line OK.
            var (_, messages) = Assert.Single(_fixture.ScanResults);
            foreach (var mac in new[] { AtLoopbackFixture.Gateway, AtLoopbackFixture.DhcpClient, AtLoopbackFixture.Configurable, AtLoopbackFixture.Locked, AtLoopbackFixture.Radio })
            {
                Assert.Equal(new[] { "OK" }, messages.Messages[AtLoopbackFixture.Mac(mac)]);
            }

            // All five modules passed the prefix filter, and no module from another run did.
            Assert.Equal(5, _fixture.Detected.Count);

            var gateway = _fixture.Module(AtLoopbackFixture.Gateway);
            Assert.Equal("Test Gateway", gateway.Description);
            Assert.Equal(new[] { "Firmware=2.1.0", "Hardware=B" }, gateway.Versions.Select(v => v.Name + "=" + v.Label));
            Assert.Equal(IPAddress.Parse("10.1.0.5"), gateway.IpAddress);
            Assert.Equal(IPAddress.Parse("255.255.0.0"), gateway.SubnetMask);
            Assert.Equal(IPAddress.Parse("10.1.0.1"), gateway.DefaultGateway);
            Assert.Equal("gw-a", gateway.Hostname);
            // The gateway spec has no dhcp key, so it is in static mode. Its dhcpserver=1 reads
            // back as Enabled.
            Assert.False(gateway.IsDhcpMode);
            Assert.Equal(DhcpServerMode.Enabled, gateway.DhcpServerMode);

            // In DHCP client mode the leased addresses are shown.
            var client = _fixture.Module(AtLoopbackFixture.DhcpClient);
            Assert.True(client.IsDhcpMode);
            Assert.Equal(IPAddress.Parse("10.2.0.7"), client.IpAddress);
            Assert.Equal(IPAddress.Parse("10.2.0.1"), client.DefaultGateway);
            Assert.Equal("Client", client.Description);
        }

        [Fact]
        public async Task ApplyConfiguration_ChangedValues_ChangesTheDeviceAndDiscardRestoresTheLoadedValues()
        {
            var module = _fixture.Module(AtLoopbackFixture.Configurable);
            module.IpAddress = IPAddress.Parse("10.3.0.9");
            module.Hostname = "discarded";
            // Discard returns the changed properties to the values loaded by the scan. Nothing is
            // sent to the device.
            module.DiscardModifiedConfiguration();
            Assert.Equal(IPAddress.Parse("10.3.0.5"), module.IpAddress);
            Assert.Equal("cfg", module.Hostname);

            // Every setting changes, so the apply covers the addresses, the hostname, DHCP client
            // mode and DHCP server mode.
            module.IpAddress = IPAddress.Parse("10.3.0.9");
            module.SubnetMask = IPAddress.Parse("255.255.0.0");
            module.DefaultGateway = IPAddress.Parse("10.3.0.2");
            module.Hostname = "cfg-new";
            module.IsDhcpMode = true;
            module.DhcpServerMode = DhcpServerMode.Relayed;
            // Stored persistently, so the module is restarted and comes back with the new values.
            Assert.Equal(ModuleOperationResult.Success, await module.ApplyConfiguration(AtLoopbackFixture.Timeout));

            // A fresh load shows what the device now holds, not what this object was set to.
            var reloaded = await AtLoopbackFixture.Reload(module);
            Assert.Equal("cfg-new", reloaded.Hostname);
            Assert.True(reloaded.IsDhcpMode);
            Assert.Equal(DhcpServerMode.Relayed, reloaded.DhcpServerMode);
            // The reloaded module is in DHCP client mode, where the scan test shows leased
            // addresses are reported. So the stored static address, mask and gateway are read with
            // the raw query. lines[0] is the reply line before OK.
            var (result, lines) = await module.SendCommand("AT*ANIP?", AtLoopbackFixture.Timeout);
            Assert.Equal(ModuleOperationResult.Success, result);
            Assert.Equal("*ANIP:10.3.0.9,255.255.0.0,10.3.0.2", lines[0]);
        }

        [Fact]
        public async Task Changes_ProtectedModule_RunInsideALoginAndAWrongPasswordFails()
        {
            var module = _fixture.Module(AtLoopbackFixture.Locked);
            // Keeps the change out of persistent storage. The same hostname change is then tried
            // under three authentications.
            module.StorePersistently = false;
            module.Hostname = "opened";
            // No password and a wrong password both fail with ChecksumError. A fresh load shows
            // the device keeps its hostname locked.
            foreach (var wrong in new[] { null, new PasswordSecureObject("wrong") })
            {
                module.Authentication = wrong;
                Assert.Equal(ModuleOperationResult.ChecksumError, await module.ApplyConfiguration(AtLoopbackFixture.Timeout));
                Assert.Equal("locked", (await AtLoopbackFixture.Reload(module)).Hostname);
            }

            module.Authentication = new PasswordSecureObject("secret");
            // The password from the device's spec lets the same change through.
            Assert.Equal(ModuleOperationResult.Success, await module.ApplyConfiguration(AtLoopbackFixture.Timeout));
            Assert.Equal("opened", (await AtLoopbackFixture.Reload(module)).Hostname);

            // A new password replaces the old one on the device and in the module.
            Assert.Equal(ModuleOperationResult.Success, await module.SetPassword(new PasswordSecureObject("newer"), AtLoopbackFixture.Timeout));
            Assert.Equal("newer", ((PasswordSecureObject)module.Authentication).PasswordAsString);
            // The new password, now held in Authentication, is accepted by the device.
            Assert.Equal(ModuleOperationResult.Success, await module.SetRadioMode(AtRadioMode.AllOff, AtLoopbackFixture.Timeout));
            // The old password is put back, and the device now rejects it.
            module.Authentication = new PasswordSecureObject("secret");
            Assert.Equal(ModuleOperationResult.ChecksumError, await module.SetRadioMode(AtRadioMode.WlanEnabled, AtLoopbackFixture.Timeout));
        }

        [Fact]
        public async Task ModuleCommands_Gateway_ReadTheDevice()
        {
            var module = _fixture.Module(AtLoopbackFixture.Gateway);
            var timeout = AtLoopbackFixture.Timeout;

            // Loaded again under a new address object, it is still the same module.
            Assert.Equal(module, await AtModule.CreateAsync(AtLoopbackFixture.LoopbackAdapter, AtLoopbackFixture.Mac(AtLoopbackFixture.Gateway)));

            // SendCommand returns every reply line, including the final OK.
            var (sendResult, lines) = await module.SendCommand("AT*ANHN?", timeout);
            Assert.Equal(ModuleOperationResult.Success, sendResult);
            Assert.Equal(new[] { "*ANHN:gw-a", "OK" }, lines);

            // The rows come from the leases in the gateway spec: address, client identity and
            // lease time in seconds.
            var (tableResult, table) = await module.GetDhcpTable(timeout);
            Assert.Equal(ModuleOperationResult.Success, tableResult);
            Assert.Equal(new[] { "10.1.0.100 02AA00000001 3600", "10.1.0.101 02AA00000002 7200" }, table.Select(row => $"{row.Address} {row.ClientIdentity} {row.LeaseTimeInSeconds}"));

            var (commandsResult, commands) = await module.GetAvailableCommands(timeout);
            Assert.Equal(ModuleOperationResult.Success, commandsResult);
            Assert.Contains("AT*ANIP?", commands);
            Assert.Contains("ATS1015=", commands);
            // Sends the command through the static helper, which returns at the first response.
            // That response already lists AT*ANIP?.
            var (firstResponseResult, firstResponse) = await AtCommand.SendCommandWaitForFirstResponse(module, AtCommand.SupportedCommands, timeout, null);
            Assert.Equal(ModuleOperationResult.Success, firstResponseResult);
            Assert.Contains("AT*ANIP?", firstResponse);

            var (interfacesResult, interfaces) = await module.GetSupportedCommunicationInterfaces(timeout);
            Assert.Equal(ModuleOperationResult.Success, interfacesResult);
            Assert.Equal(new[] { "Ethernet", "WLAN" }, interfaces);

            // The gateway spec's radio=2 reads back as WlanEnabled.
            Assert.Equal((ModuleOperationResult.Success, AtRadioMode.WlanEnabled), await module.GetRadioMode(timeout));
        }

        [Fact]
        public async Task SendCommand_MessageSubscriberThrows_LaterRepliesAreStillDelivered()
        {
            var module = _fixture.Module(AtLoopbackFixture.Gateway);
            // Throws on every AT message the loopback adapter passes on.
            EventHandler<AtMessageReceivedEventArgs> throwing = (sender, e) => throw new InvalidOperationException();
            AtLoopbackFixture.LoopbackAdapter.AtMessageReceived += throwing;
            try
            {
                // The throwing subscriber comes first, so this reply never reaches the command.
                Assert.Equal(ModuleOperationResult.Timeout, (await module.SendCommand("AT*ANHN?", TimeSpan.FromSeconds(1))).operationResult);
            }
            finally
            {
                // Removed in finally so that a failed assert does not leave it on the shared
                // adapter for later tests.
                AtLoopbackFixture.LoopbackAdapter.AtMessageReceived -= throwing;
            }

            // With the subscriber gone, the same query succeeds. The earlier exception did not
            // stop the adapter from delivering replies.
            Assert.Equal(ModuleOperationResult.Success, (await module.SendCommand("AT*ANHN?", AtLoopbackFixture.Timeout)).operationResult);
        }

        [Fact]
        public async Task SetRadioModeRestartAndFactoryReset_RadioModule_ChangeTheDevice()
        {
            var module = _fixture.Module(AtLoopbackFixture.Radio);
            var timeout = AtLoopbackFixture.Timeout;

            // The mode set here is read back from the same device.
            Assert.Equal(ModuleOperationResult.Success, await module.SetRadioMode(AtRadioMode.BluetoothEnabled, timeout));
            Assert.Equal((ModuleOperationResult.Success, AtRadioMode.BluetoothEnabled), await module.GetRadioMode(timeout));

            Assert.Equal(ModuleOperationResult.Success, await module.Restart(RestartMode.Standard, timeout));
            // Restart(Delayed) throws NotSupportedException instead of returning a result.
            await Assert.ThrowsAsync<NotSupportedException>(() => module.Restart(RestartMode.Delayed, timeout));

            Assert.Equal(ModuleOperationResult.Success, await module.FactoryReset(timeout));
            // The factory reset replaces the Bluetooth mode set above with
            // WlanAndBluetoothEnabled.
            Assert.Equal((ModuleOperationResult.Success, AtRadioMode.WlanAndBluetoothEnabled), await module.GetRadioMode(timeout));
        }
    }
}
