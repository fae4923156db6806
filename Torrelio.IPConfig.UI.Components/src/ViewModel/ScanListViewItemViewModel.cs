/*
 * Represents one detected module as a row of the scan list. It adds four things to the IPv4 module
 * base: a version label, a user comment, a wink/password child view model and a command that opens
 * the module's web page. Comments live in a ModuleCommentContainer shared by all rows and keyed by
 * MAC ID, so a change raised by the container makes each row re-read its Comment. A
 * ConfigurationApplied message for the same module makes the row report Module as changed.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Torrelio.IPConfig.UI.Components.Messages;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Properties;
using Torrelio.IPConfig.UI.Components.Services;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;
using TORRELIO.Common.Wpf.Input;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class ScanListViewItemViewModel : IpV4ModuleViewModel
    {
        private readonly IDialogService dialogService;

        private readonly ModuleCommentContainer moduleCommentContainer;

        public WinkPasswordViewModel WinkPasswordViewModel { get; }

        public string Version
        {
            get
            {
                // SHICP modules report their first version's label, and HICP modules report the
                // label of the version named by HicpModuleVersionToGet; any other module, or no
                // match, yields an empty string.
                return (this.Module as ShicpModule)?.Versions?.FirstOrDefault()?.Label
                    ?? (this.Module as HicpModule)?.Versions?.FirstOrDefault(item => item.Name == HicpModuleVersionToGet)?.Label
                    ?? string.Empty;
            }
        }

        private const string HicpModuleVersionToGet = "Module";

        public string Comment
        {
            // Reads and writes go straight to the shared container under this row's MAC ID, so
            // rows with the same MAC ID see the same comment.
            get => this.moduleCommentContainer[this.MacId];
            set => this.moduleCommentContainer[this.MacId] = value;
        }

        public ScanListViewItemViewModel(IDialogService dialogService, IAsyncCommandErrorHandler asyncCommandErrorHandler, INetworkIPv4 module, ModuleCommentContainer moduleCommentContainer) : base(module)
        {
            if (asyncCommandErrorHandler == null)
            {
                throw new ArgumentNullException(nameof(asyncCommandErrorHandler));
            }
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.moduleCommentContainer = moduleCommentContainer ?? throw new ArgumentNullException(nameof(moduleCommentContainer));
            WinkPasswordViewModel = new WinkPasswordViewModel(dialogService, asyncCommandErrorHandler, module);
            OpenWebCommand = new AsyncCommand(OpenWebCommandExecute, OpenWebCommandCanExecute, asyncCommandErrorHandler);
            Messenger.Default.Register<ConfigurationApplied>(this, MessageHandler_ConfigurationApplied);
            // A weak handler keeps the long-lived container from holding this row alive after it
            // leaves the list.
            WeakEventManager<ModuleCommentContainer, PropertyChangedEventArgs>.AddHandler(moduleCommentContainer, nameof(ModuleCommentContainer.PropertyChanged), ModuleCommentContainer_PropertyChanged);
        }

        public ICommand OpenWebCommand { get; }

        private bool OpenWebCommandCanExecute()
        {
            // Without an IP address there is no URL to build, so the command stays disabled.
            return IpAddress != null;
        }

        private async Task OpenWebCommandExecute()
        {
            try
            {
                Process.Start(string.Format(Settings.Default.ModuleWebAddressFromIPAddress_Format, IpAddress));
            }
            catch (Exception ex)
            {
                await dialogService.ShowError(ex, Resources.ErrorMessage_Title_OpenWebFailed, null, null);
            }
        }

        #region Message handlers

        private void MessageHandler_ConfigurationApplied(ConfigurationApplied configurationApplied)
        {
            // Rows for other modules ignore the message; raising Module makes bindings on this row
            // re-read the module's data.
            if (configurationApplied.Module == Module)
            {
                RaisePropertyChanged(nameof(Module));
            }
        }

        #endregion

        private void ModuleCommentContainer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The container's property name is not checked, so any change it reports refreshes
            // every row's Comment.
            RaisePropertyChanged(nameof(Comment));
        }
    }
}
