/*
 * Checks HicpScanner, and the ShicpModule and HicpModule objects it raises, against devices that
 * HicpDevices plays on loopback. The tests cover discovery, configuration, discard, wink, restart,
 * ping, mass restart, and how failures map to ModuleOperationResult values. HicpDevicesFixture
 * starts six devices once for the whole collection. Tests name each device by its last two MAC
 * bytes, both to find its module in a scan and to read the device's own state through the indexer.
 * Every test creates its own scanner and finds modules through Scan, which waits for the wanted
 * MACs and then pauses before any command is sent.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.DeviceStandIn;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;
using Xunit;

namespace Torrelio.Net.Tests
{
    /// <summary>
    /// The native HICP library has one global state: every test that uses it is in this collection,
    /// so none runs beside another. The fixture plays the modules on loopback for all of them.
    /// </summary>
    [CollectionDefinition("Hicp")]
    public class HicpCollection : ICollectionFixture<HicpDevicesFixture>
    {
    }

    /// <summary>
    /// Plays the modules; their MACs start with a prefix of this run, so that another run on the
    /// same machine, whose devices also hear the broadcasts, never answers for them.
    /// </summary>
    public sealed class HicpDevicesFixture : IDisposable
    {
        /// <summary>
        /// The last two bytes of each device's MAC, in hyphenated form. Mac adds the run prefix.
        /// </summary>
        public const string Gateway = "0a-01";
        public const string Protected = "0a-02";
        public const string Legacy = "0a-03";
        public const string ShicpToConfigure = "0a-04";
        public const string HicpToConfigure = "0a-05";
        public const string LegacyProtected = "0a-06";

        /// <summary>
        /// "02-", then the first three bytes of a new Guid as hyphenated hex, then a hyphen. With
        /// bytes 12-34-56, Gateway becomes 02-12-34-56-0a-01.
        /// </summary>
        private readonly string _prefix = "02-" + BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 3) + "-";
        private readonly IDisposable _devices;

        public HicpDevicesFixture()
        {
            // A spec starting with shicp makes the scan raise a ShicpModule, and one starting with
            // hicp makes it raise a HicpModule, as StartScan checks. Protected's hostmax=8 and
            // wink=0 are used by later tests.
            _devices = HicpDevices.Start(new[]
            {
                "shicp;mac=" + Mac(Gateway) + ";desc=Gateway;version=2.05;ip=10.0.0.1;mask=255.255.255.0;gw=10.0.0.254;dns1=10.0.0.53;dns2=10.0.0.54;dhcp=0;host=gw-a",
                "shicp;mac=" + Mac(Protected) + ";desc=IO;version=1.0;wink=0;password=secret;dhcp=1;host=io;hostmax=8",
                "hicp;mac=" + Mac(Legacy) + ";fieldbus=PROFINET IO;version=3.1.7;kernel=1.4.2;ip=10.0.0.3;mask=255.0.0.0;gw=10.0.0.1;dhcp=1;host=legacy",
                "shicp;mac=" + Mac(ShicpToConfigure) + ";desc=S;ip=10.0.0.4;host=s",
                "hicp;mac=" + Mac(HicpToConfigure) + ";fieldbus=F;ip=10.0.0.5;host=h",
                "hicp;mac=" + Mac(LegacyProtected) + ";fieldbus=F;ip=10.0.0.6;host=lp;password=secret",
            }.Select(ModuleSpec.Parse).ToList());
        }

        /// <summary>
        /// Gets the full MAC of the module named by its last two bytes.
        /// </summary>
        public string Mac(string lastBytes) => _prefix + lastBytes;

        /// <summary>
        /// Casts the object that Start returned to HicpDevices to reach one device's recorded
        /// state: its settings, winks and restarts.
        /// </summary>
        public HicpDevice this[string lastBytes] => ((HicpDevices)_devices)[Mac(lastBytes)];

        public void Dispose() => _devices.Dispose();
    }

    [Collection("Hicp")]
    public class HicpTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        private readonly HicpDevicesFixture _devices;

        public HicpTests(HicpDevicesFixture devices)
        {
            _devices = devices;
        }

        /// <summary>
        /// Scans on every adapter the scanner offers until all the given modules answered.
        /// </summary>
        internal static ConcurrentDictionary<PhysicalAddress, BaseModule> Scan(HicpScanner scanner, params string[] macs)
        {
            // Keyed by MAC, so a module that answers again replaces its earlier entry.
            var found = new ConcurrentDictionary<PhysicalAddress, BaseModule>();
            var allFound = new ManualResetEventSlim();
            EventHandler<ModuleDetectedEventArgs<IModule>> handler = (_, e) =>
            {
                var module = (BaseModule)e.DetectedModule;
                found[module.MacId] = module;
                // Set once every wanted MAC is present. Other modules that answer are stored too.
                if (macs.All(mac => found.ContainsKey(PhysicalAddress.Parse(mac))))
                {
                    allFound.Set();
                }
            };
            scanner.ModuleDetected += handler;
            // Scans on every interface the scanner lists, which in these tests is loopback alone.
            Assert.Equal(HicpResult.Success, scanner.StartScan(scanner.GetNetworkInterfaces().ToList()));
            // The result of the wait is not checked. If a module never answers, the caller fails
            // when it looks up the MAC; Find does so with a KeyNotFoundException.
            allFound.Wait(Timeout);
            // Unsubscribed so that the handler does not stay on a scanner the test keeps using.
            scanner.ModuleDetected -= handler;
            // A new module hears its own discovery reply on the receive thread right after
            // ModuleDetected; a command sent before that would take that reply for its answer.
            Thread.Sleep(100);
            return found;
        }

        /// <summary>
        /// Scans for one MAC and asserts that the module found is a T.
        /// </summary>
        internal static T Find<T>(HicpScanner scanner, string mac)
            where T : BaseModule
            => Assert.IsAssignableFrom<T>(Scan(scanner, mac)[PhysicalAddress.Parse(mac)]);

        [Fact]
        public void GetNetworkInterfaces_ListsTheLoopbackAdapter()
        {
            using (var scanner = new HicpScanner())
            {
                // Only the loopback adapter is offered.
                var adapter = Assert.Single(scanner.GetNetworkInterfaces());
                Assert.Equal(NetworkInterfaceType.Loopback, adapter.NetworkInterfaceType);
            }
        }

        [Fact]
        public void StartScan_RaisesEachModuleWithWhatItReported()
        {
            using (var scanner = new HicpScanner())
            {
                var found = Scan(scanner, _devices.Mac(HicpDevicesFixture.Gateway), _devices.Mac(HicpDevicesFixture.Protected), _devices.Mac(HicpDevicesFixture.Legacy));

                var gateway = Assert.IsType<ShicpModule>(found[PhysicalAddress.Parse(_devices.Mac(HicpDevicesFixture.Gateway))]);
                Assert.Equal("Gateway", gateway.Description);
                Assert.Equal("2.05", Assert.Single(gateway.Versions).Label);
                Assert.Equal(
                    new[] { "10.0.0.1", "255.255.255.0", "10.0.0.254", "10.0.0.53", "10.0.0.54" },
                    new[] { gateway.IpAddress, gateway.SubnetMask, gateway.DefaultGateway, gateway.PrimaryDnsServerAddress, gateway.SecondaryDnsServerAddress }.Select(a => a.ToString()));
                Assert.Equal("gw-a", gateway.Hostname);
                Assert.False(gateway.IsDhcpMode);
                Assert.False(gateway.IsAuthenticationRequired);
                // The gateway spec has no wink key, yet the module reports that it can wink. The
                // IO device's wink=0 turns winking off.
                Assert.True(gateway.IsWinkable);

                var io = Assert.IsType<ShicpModule>(found[PhysicalAddress.Parse(_devices.Mac(HicpDevicesFixture.Protected))]);
                // A password in the spec makes the module report that authentication is required.
                Assert.True(io.IsAuthenticationRequired);
                Assert.True(io.IsDhcpMode);
                Assert.False(io.IsWinkable);

                var legacy = Assert.IsType<HicpModule>(found[PhysicalAddress.Parse(_devices.Mac(HicpDevicesFixture.Legacy))]);
                // For an HICP device, the fieldbus name becomes the description and the spec's
                // version is the version named Module.
                Assert.Equal("PROFINET IO", legacy.Description);
                Assert.Equal("3.1.7", legacy.Versions.Single(v => v.Name == "Module").Label);
                Assert.Equal(IPAddress.Parse("10.0.0.3"), legacy.IpAddress);
                Assert.Equal(IPAddress.Parse("255.0.0.0"), legacy.SubnetMask);
                Assert.Equal("legacy", legacy.Hostname);
                Assert.True(legacy.IsDhcpMode);
                Assert.False(legacy.IsAuthenticationRequired);
            }
        }

        [Theory]
        [InlineData(HicpDevicesFixture.ShicpToConfigure)]
        [InlineData(HicpDevicesFixture.HicpToConfigure)]
        public async Task ApplyConfiguration_DeviceHoldsTheNewValues(string mac)
        {
            using (var scanner = new HicpScanner())
            {
                // Both theory cases change every setting, including a new password given through
                // NewAuthentication. Each case uses its own device, so the two cases do not affect
                // each other.
                var module = Find<BaseModule>(scanner, _devices.Mac(mac));
                module.IpAddress = IPAddress.Parse("10.1.0.7");
                module.SubnetMask = IPAddress.Parse("255.255.0.0");
                module.DefaultGateway = IPAddress.Parse("10.1.0.1");
                module.PrimaryDnsServerAddress = IPAddress.Parse("10.1.0.2");
                module.SecondaryDnsServerAddress = IPAddress.Parse("10.1.0.3");
                module.Hostname = "renamed";
                module.IsDhcpMode = true;
                module.NewAuthentication = new PasswordSecureObject("new");

                // These devices have no password yet, so the apply needs no Authentication.
                Assert.Equal(ModuleOperationResult.Success, await ((IConfigurable)module).ApplyConfiguration(Timeout));

                // A second scan shows what the device now reports.
                var again = Find<BaseModule>(scanner, _devices.Mac(mac));
                Assert.Equal(
                    new[] { "10.1.0.7", "255.255.0.0", "10.1.0.1", "10.1.0.2", "10.1.0.3" },
                    new[] { again.IpAddress, again.SubnetMask, again.DefaultGateway, again.PrimaryDnsServerAddress, again.SecondaryDnsServerAddress }.Select(a => a.ToString()));
                Assert.Equal("renamed", again.Hostname);
                Assert.True(again.IsDhcpMode);
                // The new password now protects the device, and the device stores it exactly as
                // given.
                Assert.True(again.IsAuthenticationRequired);
                Assert.Equal("new", _devices[mac].Get("password"));
            }
        }

        [Fact]
        public void DiscardModifiedConfiguration_RestoresTheDiscoveredValues()
        {
            using (var scanner = new HicpScanner())
            {
                var module = Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Gateway));
                module.IpAddress = IPAddress.Parse("10.9.9.9");
                module.Hostname = "changed";
                module.IsDhcpMode = true;

                // Restores the values found by discovery. Nothing is sent to the device.
                module.DiscardModifiedConfiguration();

                Assert.Equal(IPAddress.Parse("10.0.0.1"), module.IpAddress);
                Assert.Equal("gw-a", module.Hostname);
                Assert.False(module.IsDhcpMode);
            }
        }

        [Theory]
        [InlineData(HicpDevicesFixture.Gateway)]
        [InlineData(HicpDevicesFixture.Legacy)]
        public async Task Wink_MakesTheDeviceWink(string mac)
        {
            using (var scanner = new HicpScanner())
            {
                var module = (IWinkService)Find<BaseModule>(scanner, _devices.Mac(mac));
                // The device counts its winks across tests, so the count is read before winking.
                var before = _devices[mac].Winks;

                Assert.Equal(ModuleOperationResult.Success, await module.Wink(Timeout));
                // Polled for up to Timeout, since the device may count the wink after the reply
                // reaches the module.
                Assert.True(SpinWait.SpinUntil(() => _devices[mac].Winks == before + 1, Timeout));
            }
        }

        [Fact]
        public async Task Wink_ModuleWithoutWink_ThrowsNotSupportedException()
        {
            using (var scanner = new HicpScanner())
            {
                var module = Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Protected));
                // The IO device's spec sets wink=0, so Wink throws instead of returning a result.
                await Assert.ThrowsAsync<NotSupportedException>(() => module.Wink(Timeout));
            }
        }

        [Theory]
        [InlineData(RestartMode.Default, "now")]
        [InlineData(RestartMode.Delayed, "delayed")]
        public async Task Restart_DeviceRestartsInTheGivenMode(RestartMode mode, string deviceMode)
        {
            using (var scanner = new HicpScanner())
            {
                var module = Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Gateway));
                // Other tests also restart the gateway, so only the increase in its restart count
                // is checked.
                var before = _devices[HicpDevicesFixture.Gateway].Restarts;

                Assert.Equal(ModuleOperationResult.Success, await module.Restart(mode, Timeout));
                Assert.Equal(before + 1, _devices[HicpDevicesFixture.Gateway].Restarts);
                // Default makes the device restart now, and Delayed makes it restart in delayed
                // mode.
                Assert.Equal(deviceMode, _devices[HicpDevicesFixture.Gateway].RestartMode);
            }
        }

        [Fact]
        public async Task Ping_DeviceAnswers()
        {
            using (var scanner = new HicpScanner())
            {
                var module = Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Gateway));
                Assert.Equal(ModuleOperationResult.Success, await module.Ping(Timeout));
            }
        }

        [Fact]
        public void SendMassRestart_RestartsEveryShicpDevice()
        {
            using (var scanner = new HicpScanner())
            {
                // The scan confirms the gateway answers before its restart count is read. The mass
                // restart itself addresses no single module.
                Scan(scanner, _devices.Mac(HicpDevicesFixture.Gateway));
                var before = _devices[HicpDevicesFixture.Gateway].Restarts;

                Assert.Equal(HicpResult.Success, scanner.SendMassRestart());
                // Only the gateway's count is checked, polled until it grows by one within
                // Timeout.
                Assert.True(SpinWait.SpinUntil(() => _devices[HicpDevicesFixture.Gateway].Restarts == before + 1, Timeout));
            }
        }
    }

    /// <summary>
    /// How BaseModule turns a device's reply, its silence or a failed send into a result.
    /// </summary>
    [Collection("Hicp")]
    public class HicpResultTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        private readonly HicpDevicesFixture _devices;

        public HicpResultTests(HicpDevicesFixture devices)
        {
            _devices = devices;
        }

        [Theory]
        [InlineData(HicpDevicesFixture.Protected, null)]
        [InlineData(HicpDevicesFixture.Protected, "wrong")]
        [InlineData(HicpDevicesFixture.LegacyProtected, null)]
        [InlineData(HicpDevicesFixture.LegacyProtected, "wrong")]
        public async Task ApplyConfiguration_MissingOrWrongPassword_IsAuthenticationErrorAndChangesNothing(string mac, string password)
        {
            using (var scanner = new HicpScanner())
            {
                // Both the SHICP and the HICP protected devices are tried with no password and
                // with a wrong one.
                var module = HicpTests.Find<BaseModule>(scanner, _devices.Mac(mac));
                var hostname = module.Hostname;
                module.Hostname = "intruder";
                module.Authentication = password == null ? null : new PasswordSecureObject(password);

                // Each attempt fails as AuthenticationRejected, and the device still holds its old
                // hostname.
                Assert.Equal(ModuleOperationResult.AuthenticationRejected, await ((IConfigurable)module).ApplyConfiguration(Timeout));
                Assert.Equal(hostname, _devices[mac].Get("host"));
            }
        }

        [Fact]
        public async Task ApplyConfiguration_ValueTheDeviceRefuses_IsOperationError()
        {
            using (var scanner = new HicpScanner())
            {
                var module = HicpTests.Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Protected));
                var hostname = module.Hostname;
                module.Authentication = new PasswordSecureObject("secret");
                // The Protected spec limits hostnames with hostmax=8. This hostname has 13
                // characters, so the device refuses it even with the right password.
                module.Hostname = "much-too-long";

                // A refused value maps to Rejected, not to an authentication error, and the device
                // keeps its hostname.
                Assert.Equal(ModuleOperationResult.Rejected, await module.ApplyConfiguration(Timeout));
                Assert.Equal(hostname, _devices[HicpDevicesFixture.Protected].Get("host"));
            }
        }

        [Fact]
        public async Task ApplyConfiguration_DeviceGone_IsTimeout()
        {
            // A seventh MAC under the run prefix, used by no fixture device.
            const string mac = "0a-07";
            using (var scanner = new HicpScanner())
            {
                BaseModule module;
                // The device runs only inside this using. The module is found while the device
                // runs and is kept after it stops.
                using (HicpDevices.Start(new[] { ModuleSpec.Parse("shicp;mac=" + _devices.Mac(mac)) }))
                {
                    module = HicpTests.Find<ShicpModule>(scanner, _devices.Mac(mac));
                }

                // No device answers, so the apply ends with Timeout after the short 300 ms wait.
                Assert.Equal(ModuleOperationResult.Timeout, await ((IConfigurable)module).ApplyConfiguration(TimeSpan.FromMilliseconds(300)));
            }
        }

        [Fact]
        public async Task ApplyConfiguration_AfterTheScannerIsDisposed_FailsWithoutWaiting()
        {
            ShicpModule module;
            using (var scanner = new HicpScanner())
            {
                // The module is found while the scanner exists. The scanner is disposed at the end
                // of the using, before the apply.
                module = HicpTests.Find<ShicpModule>(scanner, _devices.Mac(HicpDevicesFixture.Gateway));
            }

            var started = DateTime.UtcNow;
            // With the scanner gone, the apply returns Failed before the three-second timeout
            // would have passed.
            Assert.Equal(ModuleOperationResult.Failed, await module.ApplyConfiguration(Timeout));
            Assert.True(DateTime.UtcNow - started < Timeout);
        }
    }
}
