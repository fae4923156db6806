/*
 * Wraps a ScanListViewModel, built from the dialog service and error handler it is given, and
 * exposes that list and its selected module to the view. The settings command does no work of its
 * own: it broadcasts a ConfigureSettings notification through the MVVM Light default messenger,
 * and recipients registered for that token take it from there. After Dispose the scan list is
 * disposed, the command reports it cannot run, and running it anyway throws
 * ObjectDisposedException.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using TORRELIO.Common;
using TORRELIO.Common.Wpf.Input;
using Torrelio.IPConfig.UI.Components.Services;
using Torrelio.IPConfig.UI.Components.ViewModel;
using Torrelio.Net.Module;

namespace Torrelio.IPConfig.ViewModel
{
    public class ModuleScanViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        private readonly ScanListViewModel scanListViewModel;

        private bool disposedValue = false; // To detect redundant calls

        #endregion

        #region Properties

        public ScanListViewModel ScanListViewModel
        {
            get { return scanListViewModel; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Both services are required; a null either way fails here before anything is created.
        /// </summary>
        public ModuleScanViewModel(IDialogService dialogService, IAsyncCommandErrorHandler asyncCommandErrorHandler)
        {
            if (dialogService == null) throw new ArgumentNullException("dialogService");
            if (asyncCommandErrorHandler == null) throw new ArgumentNullException("asyncCommandErrorHandler");

            scanListViewModel = new ScanListViewModel(dialogService, asyncCommandErrorHandler);
            SettingsCommand = new AsyncCommand(SettingsCommandExecute, SettingsCommandCanExecute, asyncCommandErrorHandler);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// The flag makes any second call a no-op, so the scan list is disposed only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    scanListViewModel.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Commands

        #region SelectedModule

        public IModule SelectedModule
        {
            // Returns null when nothing is selected in the scan list.
            get { return ScanListViewModel.SelectedModule?.Module; }
        }

        #endregion

        #region SettingsCommand

        public ICommand SettingsCommand { get; }

        #region SettingsCommandExecute

        private bool SettingsCommandCanExecute()
        {
            return !disposedValue;
        }

        private Task SettingsCommandExecute()
        {
            // This check still applies if the command is run directly without checking CanExecute
            // first.
            if (disposedValue) throw new ObjectDisposedException(GetType().FullName);
            // The same constant is used as the message text and as the messenger token, so only
            // recipients registered with that token receive it.
            Messenger.Default.Send(new NotificationMessage(this, Torrelio.IPConfig.Messages.Notification.ConfigureSettings), Torrelio.IPConfig.Messages.Notification.ConfigureSettings);

            // All the work is the synchronous send, so the task is returned already complete.
            return Task.CompletedTask;
        }

        #endregion

        #endregion

        #endregion
    }
}
