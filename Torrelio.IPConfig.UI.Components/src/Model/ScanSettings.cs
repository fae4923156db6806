/*
 * Holds the network interface to scan on and whether to scan on all of them, and writes each
 * change to application settings. The constructor takes the interfaces from the HICP scanner,
 * removes duplicates using a comparer keyed on physical address, and sorts them by description. It
 * then restores the previous selection by matching the saved physical address. Setters raise
 * PropertyChanged only on real changes, and a selected interface must be in the list.
 */
using Torrelio.Net.Hicp;
using TORRELIO.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;

namespace Torrelio.IPConfig.UI.Components.Model
{
    public class ScanSettings : INotifyPropertyChanged
    {
        private NetworkInterface selectedNetworkInterface;
        private bool scanOnAllNetworkInterfaces;
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        #endregion
        public IList<NetworkInterface> AllNetworkInterfaces { get; }
        public NetworkInterface SelectedNetworkInterface
        {
            get { return this.selectedNetworkInterface; }
            set
            {
                if (this.selectedNetworkInterface != value)
                {
                    // Membership is judged by physical address, not by reference, so a new
                    // NetworkInterface object for a listed adapter is accepted. Null is allowed
                    // and clears the selection.
                    if(value != null && AllNetworkInterfaces.Any((item) => { return item.GetPhysicalAddress().Equals(value.GetPhysicalAddress()); }) != true)
                        throw new InvalidOperationException("The selected interface " + value.Description + " is not present in the list of all network interfaces.");

                    this.selectedNetworkInterface = value;
                    // PhysicalAddress.ToString writes hex digits without separators, such as
                    // 001122334455, which PhysicalAddress.Parse in the constructor reads back. A
                    // null selection stores an empty string.
                    Properties.Settings.Default.ScanSetting_SelectedNetworkInterface_PhysicalAddress = value?.GetPhysicalAddress()?.ToString() ?? String.Empty;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedNetworkInterface)));
                }
            }
        }
        public bool ScanOnAllNetworkInterfaces
        {
            get { return this.scanOnAllNetworkInterfaces; }
            set
            {
                if(this.scanOnAllNetworkInterfaces != value)
                {
                    this.scanOnAllNetworkInterfaces = value;
                    Properties.Settings.Default.ScanSetting_ScanOnAllNetworkInterfaces = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ScanOnAllNetworkInterfaces)));
                }
            }
        }

        public ScanSettings(HicpScanner hicpScanner)
        {
            if (hicpScanner == null)
                throw new ArgumentNullException(nameof(hicpScanner));

            // Distinct keeps the first interface for each key. The result is a read-only list, so
            // callers cannot add interfaces the selection check would then accept.
            AllNetworkInterfaces = hicpScanner.GetNetworkInterfaces().Distinct(Equality<NetworkInterface>.CreateComparer((item) => { return item.GetPhysicalAddress(); })).OrderBy((item) => { return item.Description; }).ToList().AsReadOnly();

            // An empty saved address leaves the selection null.
            if (!String.IsNullOrEmpty(Properties.Settings.Default.ScanSetting_SelectedNetworkInterface_PhysicalAddress))
            {
                // PhysicalAddress.Parse throws FormatException on a malformed saved string, and
                // that exception leaves the constructor.
                var physicalAddressOfNetworkInterface = PhysicalAddress.Parse(Properties.Settings.Default.ScanSetting_SelectedNetworkInterface_PhysicalAddress);
                // If the saved adapter is no longer present, the selection stays null.
                this.selectedNetworkInterface = AllNetworkInterfaces.FirstOrDefault((item) => { return physicalAddressOfNetworkInterface.Equals(item.GetPhysicalAddress()); });
            }
            // With no restored selection, scanning on all interfaces is forced on whatever the
            // saved flag says. The fields are set directly, so neither the settings nor
            // PropertyChanged are touched during construction.
            this.scanOnAllNetworkInterfaces = this.selectedNetworkInterface == null || Properties.Settings.Default.ScanSetting_ScanOnAllNetworkInterfaces;
        }
    }
}
