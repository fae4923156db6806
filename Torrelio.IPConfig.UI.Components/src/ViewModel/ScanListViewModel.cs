/*
 * Holds the list of modules found by an HICP scan and the commands that start a scan and hand the
 * selected module on for configuration. A scan clears the list, starts the scanner on the
 * interfaces chosen in ScanSettings and announces the start through the messenger. Each
 * ModuleDetected event then adds a row view model, and all rows share one ModuleCommentContainer.
 * Because detections can arrive off the UI thread, every change to ScanListItems is made under
 * scanListItemsLock, the same lock registered with WPF. Once disposed, both commands report they
 * cannot execute and throw if run.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Torrelio.IPConfig.UI.Components.Messages;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Services;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;
using TORRELIO.Common.Wpf.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using static System.FormattableString;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class ScanListViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        private readonly IDialogService dialogService;

        private readonly IAsyncCommandErrorHandler asyncCommandErrorHandler;

        /// <summary>
        /// Backing field for NetworkInterfaceForScanning; Set raises PropertyChanged only when the
        /// value changes.
        /// </summary>
        private NetworkInterface networkInterfaceForScanning;

        /// <summary>
        /// Backing field for SelectedModule, which ConfigureModuleCommand requires to be non-null.
        /// </summary>
        private ModuleBaseViewModel selectedModule;

        private readonly object scanListItemsLock = new object();

        #endregion

        public ModuleCommentContainer ModuleCommentContainer { get; }

        private readonly HicpScanner hicpScanner;

        public HicpScanner HicpScanner => hicpScanner;

        public ScanSettings ScanSettings { get; }

        public NetworkInterface NetworkInterfaceForScanning
        {
            get => networkInterfaceForScanning;
            set => Set(ref networkInterfaceForScanning, value);
        }

        public ObservableCollection<ScanListViewItemViewModel> ScanListItems { get; }

        public ModuleBaseViewModel SelectedModule
        {
            get => selectedModule;
            set => Set(ref selectedModule, value);
        }

        public ScanListViewModel(IDialogService dialogService, IAsyncCommandErrorHandler asyncCommandErrorHandler)
        {
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            this.asyncCommandErrorHandler = asyncCommandErrorHandler ?? throw new ArgumentNullException(nameof(asyncCommandErrorHandler));

            ScanListItems = new ObservableCollection<ScanListViewItemViewModel>();

            // ModuleDetected may be raised off the UI thread. This lets WPF accept change
            // notifications for the collection from other threads; WPF and the changes below take
            // scanListItemsLock for each access.
            BindingOperations.EnableCollectionSynchronization (ScanListItems, scanListItemsLock);

            hicpScanner = new HicpScanner();

            HicpScanner.ModuleDetected += HicpScanner_ModuleDetected;

            ScanSettings = new ScanSettings(HicpScanner);

            ScanCommand = new AsyncCommand(ScanExecute, ScanCanExecute, asyncCommandErrorHandler);

            ConfigureModuleCommand = new AsyncCommand(ConfigureModuleCommandExecute, ConfigureModuleCommandCanExecute, asyncCommandErrorHandler);

            // The comment container is loaded last and handed to every row created in
            // AddDetectedModuleToList.
            ModuleCommentContainer = ModuleCommentContainer.Load();
        }

        #region IDisposable Support

        /// <summary>
        /// Set by the first Dispose call; later calls do nothing, and the command checks read it to
        /// refuse work after disposal.
        /// </summary>
        private bool disposedValue = false;

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    hicpScanner.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region ScanCommand

        public ICommand ScanCommand { get; }

        private bool ScanCanExecute()
        {
            // Enabled when a single chosen interface is set, or when scanning on all interfaces
            // and at least one exists; for example, ScanOnAllNetworkInterfaces false with no
            // selected interface leaves the command disabled.
            return !disposedValue && ((!ScanSettings.ScanOnAllNetworkInterfaces && ScanSettings.SelectedNetworkInterface != null)
                || (ScanSettings.ScanOnAllNetworkInterfaces && ScanSettings.AllNetworkInterfaces.Any()));
        }

        private async Task ScanExecute()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            lock (scanListItemsLock)
            {
                // Old rows are dropped before the scan starts so the list shows only modules from
                // this run; the lock matches the one used by detections and WPF.
                ScanListItems.Clear();
            }

            // Either the whole interface list or a one-element array holding the selected
            // interface.
            var networkInterfacesToActivateOn = ScanSettings.ScanOnAllNetworkInterfaces ? ScanSettings.AllNetworkInterfaces : new[] { ScanSettings.SelectedNetworkInterface };

            var scanStartResult = HicpScanner.StartScan(networkInterfacesToActivateOn);

            // ScanningStarted is sent whatever StartScan returned, so listeners always see it
            // first and, on a non-Success result, HicpScanStartFailed after it; each message uses
            // its own name as the token.
            Messenger.Default.Send(new NotificationMessage(this, Messages.Notification.ScanningStarted), Messages.Notification.ScanningStarted);

            if (scanStartResult != HicpResult.Success)
            {
                Messenger.Default.Send(new NotificationMessage(this, Messages.Notification.HicpScanStartFailed), Messages.Notification.HicpScanStartFailed);
            }
        }

        #endregion
        
        #region ConfigureModuleCommand

        public ICommand ConfigureModuleCommand { get; }

        private bool ConfigureModuleCommandCanExecute()
        {
            return !disposedValue && SelectedModule != null;
        }

        private Task ConfigureModuleCommandExecute()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // The selected row's module is broadcast in a ConfigureModule message for a receiver
            // to handle; the work is synchronous, so a completed task is returned.
            Messenger.Default.Send(new ConfigureModule(SelectedModule?.Module));
            return Task.CompletedTask;
        }

        #endregion ConfigureModuleCommand

        private void HicpScanner_ModuleDetected(object sender, ModuleDetectedEventArgs<IModule> e)
        {
            // May run on a scanner thread; AddDetectedModuleToList does the locking.
            AddDetectedModuleToList(e.DetectedModule);
        }

        private void AddDetectedModuleToList(IModule detectedModule)
        {
            // Rows need an IPv4 module, so any other module type throws NotSupportedException back
            // to the code raising the event and no row is added.
            if (!(detectedModule is INetworkIPv4))
            {
                throw new NotSupportedException(Invariant($"Only modules implementing {nameof(INetworkIPv4)} is currently supported."));
            }
            lock (scanListItemsLock)
            {
                ScanListItems.Add(new ScanListViewItemViewModel(dialogService, asyncCommandErrorHandler, (INetworkIPv4)detectedModule, ModuleCommentContainer));
            }
        }
    }
}
