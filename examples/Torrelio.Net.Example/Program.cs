// Scans for HICP and SHICP modules on the loopback interface and prints each module found; given a
// MAC, a hostname and, for a module with a password, its password, it applies that hostname to that
// module. It also scans for AT modules on the loopback interface (raw frames: run it as root) and
// prints them. Start the device stand-in first (see README):
//   dotnet run --project examples/Torrelio.Net.Example -- [MAC HOSTNAME [PASSWORD]]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Torrelio.Net.At;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;

namespace Torrelio.Net.Example
{
    public static class Program
    {
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);

        public static async Task<int> Main(string[] args)
        {
            using (var scanner = new HicpScanner())
            {
                var modules = ScanHicp(scanner);
                await ScanAtAsync();
                if (args.Length < 2)
                {
                    return 0;
                }

                var module = modules.FirstOrDefault(m => m.MacId.Equals(PhysicalAddress.Parse(args[0])));
                if (module == null)
                {
                    await Console.Error.WriteLineAsync($"No HICP module with MAC {args[0]} answered.");
                    return 1;
                }

                module.Hostname = args[1];
                module.Authentication = args.Length > 2 ? new PasswordSecureObject(args[2]) : null;
                var result = await ((IConfigurable)module).ApplyConfiguration(CommandTimeout);
                await Console.Out.WriteLineAsync($"Hostname of {args[0]} set to '{args[1]}': {result}");
                return result == ModuleOperationResult.Success ? 0 : 1;
            }
        }

        /// <summary>
        /// Scans on the loopback adapter, prints each module that answers and returns them.
        /// </summary>
        private static BaseModule[] ScanHicp(HicpScanner scanner)
        {
            var found = new ConcurrentDictionary<PhysicalAddress, BaseModule>();
            scanner.ModuleDetected += (sender, e) => found[((BaseModule)e.DetectedModule).MacId] = (BaseModule)e.DetectedModule;
            var loopback = scanner.GetNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).ToList();
            var result = scanner.StartScan(loopback);
            if (result != HicpResult.Success)
            {
                Console.Error.WriteLine($"HICP scan failed: {result}");
                return new BaseModule[0];
            }

            Thread.Sleep(ScanTime);
            var modules = found.Values.OrderBy(m => m.MacId.ToString()).ToArray();
            Console.WriteLine($"{modules.Length} HICP module(s) on loopback:");
            foreach (var m in modules)
            {
                Console.WriteLine($"  {m.GetType().Name} {BitConverter.ToString(m.MacId.GetAddressBytes())} '{m.Description}' {string.Join(", ", m.Versions.Select(v => v.Name + " " + v.Label))}");
                Console.WriteLine($"    IP {m.IpAddress}, mask {m.SubnetMask}, gateway {m.DefaultGateway}, DNS {m.PrimaryDnsServerAddress} / {m.SecondaryDnsServerAddress}, DHCP {(m.IsDhcpMode ? "on" : "off")}, hostname '{m.Hostname}', password {(m.IsAuthenticationRequired ? "yes" : "no")}");
            }

            return modules;
        }

        /// <summary>
        /// Scans for AT modules on the loopback adapter and prints each one found.
        /// </summary>
        private static async Task ScanAtAsync()
        {
            if (!AtScanner.DependenciesAreInstalled(out var missing))
            {
                await Console.Error.WriteLineAsync($"AT scan skipped: {missing} is missing.");
                return;
            }

            var found = new ConcurrentDictionary<PhysicalAddress, AtModule>();
            var scanner = new AtScanner();
            scanner.ModuleDetected += (sender, e) => found[((AtModule)e.DetectedModule).MacId] = (AtModule)e.DetectedModule;
            var loopback = scanner.GetNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).ToList();
            try
            {
                await scanner.ScanAsync(loopback, CancellationToken.None);
            }
            catch (InvalidOperationException e)
            {
                await Console.Error.WriteLineAsync($"AT scan failed (capture needs root): {e.Message}");
                return;
            }

            var modules = found.Values.OrderBy(m => m.MacId.ToString()).ToArray();
            Console.WriteLine($"{modules.Length} AT module(s) on loopback:");
            foreach (var m in modules)
            {
                Console.WriteLine($"  {BitConverter.ToString(m.MacId.GetAddressBytes())} '{m.Description}' {string.Join(", ", (m.Versions ?? new VersionInfo[0]).Select(v => v.Name + " " + v.Label))}");
                Console.WriteLine($"    IP {m.IpAddress}, mask {m.SubnetMask}, gateway {m.DefaultGateway}, DHCP {(m.IsDhcpMode ? "on" : "off")}, DHCP server {m.DhcpServerMode}, hostname '{m.Hostname}'");
            }
        }
    }
}
