/*
 * Finds modules on chosen network adapters by broadcasting an "AT" command on each adapter and
 * raising ModuleDetected for every source that replies with exactly one "OK". GetNetworkInterfaces
 * and ScanAsync match operating-system interfaces to adapters by hardware address. ScanAsync runs
 * one DoScan per matched adapter at the same time. DoScan attaches ModuleResponseReceived to that
 * adapter's client, and the handler builds the module in the background before raising the event.
 */
using System.Linq;
using Torrelio.Net.Module;

namespace Torrelio.Net.At
{
    /// <summary>
    /// Holds the replies from one responding module and that module's hardware address; the
    /// constructor rejects null for either.
    /// </summary>
    public class AtModuleCommandResponseEventArgs
    {
        public AtModuleCommandResponseEventArgs(System.Collections.Generic.IReadOnlyList<string> messages,
            System.Net.NetworkInformation.PhysicalAddress source)
        {
            Messages = messages ?? throw new System.ArgumentNullException(nameof(messages));
            Source = source ?? throw new System.ArgumentNullException(nameof(source));
        }

        public System.Collections.Generic.IReadOnlyList<string> Messages { get; }
        public System.Net.NetworkInformation.PhysicalAddress Source { get; }
    }

    public sealed class AtScanner
    {
        public event System.EventHandler<ModuleDetectedEventArgs<IModule>> ModuleDetected;

        public AtScanner()
        {
        }

        /// <summary>
        /// Checks dependencies by listing adapters once; a DllNotFoundException is reported as the
        /// named dependency being missing.
        /// </summary>
        public static bool DependenciesAreInstalled(out string missingDependency)
        {
            try
            {
                new AtScanner().GetNetworkInterfaces();
            }
            catch (System.DllNotFoundException)
            {
                missingDependency = "WinPCap";
                return false;
            }

            missingDependency = null;
            return true;
        }

        public System.Collections.Generic.IEnumerable<System.Net.NetworkInformation.NetworkInterface>
            GetNetworkInterfaces()
        {
            // Materialized once so the adapter list is not enumerated again for each interface
            // tested in the Where below.
            var supportedAdapters = GetNetworkAdapters().ToList();

            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => supportedAdapters.Any(adapter => adapter.GetMacAddress().Equals(item.GetPhysicalAddress())));

        }

        public async System.Threading.Tasks.Task<(ModuleOperationResult, AtMessages)[]> ScanAsync(
            System.Collections.Generic.IEnumerable<System.Net.NetworkInformation.NetworkInterface> networkInterfaces,
            System.Threading.CancellationToken cancellationToken)
        {
            if (networkInterfaces == null)
            {
                throw new System.ArgumentNullException(nameof(networkInterfaces));
            }

            // Only adapters whose MAC equals some given interface's address are scanned, and
            // interfaces with no such adapter are ignored. The array holds one result per scanned
            // adapter, and is empty when nothing matches.
            return await System.Threading.Tasks.Task.WhenAll(GetNetworkAdapters().Where(item =>
                networkInterfaces.Any(adapter =>
                                                 adapter.GetPhysicalAddress().Equals(item.GetMacAddress()))).Select(item =>
                    DoScan(item, cancellationToken))).ConfigureAwait(false);
        }

        private System.Collections.Generic.IEnumerable<NetworkAdapter> GetNetworkAdapters()
        {
            return NetworkAdapter.GetNetworkAdapters();
        }

        private async System.Threading.Tasks.Task<(ModuleOperationResult, AtMessages)> DoScan(
            NetworkAdapter networkAdapter, System.Threading.CancellationToken cancellationToken)
        {
            AtBroadcastClient client = new AtBroadcastClient(networkAdapter);
            // Subscribed before the command is sent, so replies that arrive during the scan window
            // reach the handler.
            client.ModuleResponseReceived += ModuleResponseReceived;
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    return await client.SendCommand("AT",
                            Properties.Settings.Default.MaxScanTime, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (System.OperationCanceledException)
                {
                    // Cancellation becomes an Unknown result with no messages, so Task.WhenAll in
                    // ScanAsync still completes instead of faulting.
                    return (ModuleOperationResult.Unknown, null);
                }
            }).ConfigureAwait(false);
        }

        private static readonly object _scanStartedLock = new object();

        private void OnModuleDetected(ModuleDetectedEventArgs<IModule> e)
        {
            ModuleDetected?.Invoke(this, e);
        }

        private void ModuleResponseReceived(object sender, AtModuleCommandResponseEventArgs e)
        {
            // Any other reply, including several messages, is ignored. The work below is started
            // without being awaited, so ModuleDetected fires on a pool thread after this handler
            // returns.
            if (e.Messages.Count == 1 && (e.Messages[0] == "OK"))
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Runs before the module is created, on the adapter of the client that
                        // received the reply.
                        NetworkAdapterAccess.UnlockAddressForSinglecastCommands(
                            ((AtBaseClient)sender).NetworkAdapter, e.Source);

                        var moduleDetectedEventArgs = new ModuleDetectedEventArgs<IModule>(await AtModule
                            .CreateAsync(((AtBaseClient)sender).NetworkAdapter, e.Source));
                        OnModuleDetected(moduleDetectedEventArgs);

                    });
        }
    }
}
