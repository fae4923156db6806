/*
 * Exposes a ScanSettings model to the settings view, forwarding reads and writes and raising
 * PropertyChanged only when a setter actually changes the model value.
 */
using GalaSoft.MvvmLight;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class ScanSettingsViewModel : ViewModelBase
    {
        private readonly ScanSettings scanSettings;

        public IList<NetworkInterface> AllNetworkInterfaces => scanSettings.AllNetworkInterfaces;

        public NetworkInterface SelectedNetworkInterface
        {
            get => scanSettings.SelectedNetworkInterface;
            set
            {
                // Comparing first avoids a PropertyChanged event when the view writes back the
                // same value.
                if (scanSettings.SelectedNetworkInterface != value)
                {
                    scanSettings.SelectedNetworkInterface = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool ScanOnAllNetworkInterfaces
        {
            get => scanSettings.ScanOnAllNetworkInterfaces;
            set
            {
                if (scanSettings.ScanOnAllNetworkInterfaces != value)
                {
                    scanSettings.ScanOnAllNetworkInterfaces = value;
                    RaisePropertyChanged();
                }
            }
        }

        public ScanSettingsViewModel(ScanSettings scanSettings)
        {
            this.scanSettings = scanSettings ?? throw new ArgumentNullException(nameof(scanSettings));

            // A restored selection may be a different object from the entries in
            // AllNetworkInterfaces. The interface with the same physical (MAC) address replaces
            // it, so the selection becomes one of the listed objects. If no listed interface
            // matches, the old selection is kept.
            if (this.scanSettings.SelectedNetworkInterface != null)
            {
                var macAddressToMatch = this.scanSettings.SelectedNetworkInterface.GetPhysicalAddress();
                var networkInterfaceWithSameAddress = AllNetworkInterfaces.FirstOrDefault(item => macAddressToMatch.Equals(item.GetPhysicalAddress()));
                if (networkInterfaceWithSameAddress != null)
                {
                    this.scanSettings.SelectedNetworkInterface = networkInterfaceWithSameAddress;
                }
            }
        }
    }
}
