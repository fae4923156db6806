/*
 * Drives the configuration view for a single module. It builds child view models for the IP
 * settings, the password and an optional comment, and the Apply command pushes their values to the
 * module. Apply decides which authentication to attach, calls ApplyConfiguration with a timeout,
 * and on success stores the comment under the MAC address. It then either broadcasts
 * ConfigurationApplied or shows a translated error. Editing the IP settings or the password clears
 * the last result, and closing discards the module's unapplied changes before sending a close
 * message.
 */
using Torrelio.IPConfig.UI.Components.Messages;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using TORRELIO.Common.Wpf.Input;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Properties;
using Torrelio.IPConfig.UI.Components.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class ModuleConfigViewModel : ViewModelBase
    {
        /// <summary>
        /// Five seconds; ApplyCommandTimeout starts at this value and may be changed before Apply
        /// runs.
        /// </summary>
        private static readonly TimeSpan ApplyCommandDefaultTimeout = TimeSpan.FromMilliseconds(5000);

        private readonly IDialogService dialogService;

        private readonly ModuleCommentContainer moduleCommentContainer;

        /// <summary>
        /// Computed once in the constructor and used as the key for reading and writing this
        /// module's comment.
        /// </summary>
        private readonly string moduleMacId;

        /// <summary>
        /// Null means no apply has finished since the last edit, or since the current apply
        /// started.
        /// </summary>
        ModuleOperationResult? applyResult;

        public ModuleOperationResult? ApplyResult
        {
            get { return this.applyResult; }
            private set { this.Set(ref this.applyResult, value); }
        }

        public IModule Module { get; }

        public IpV4ModuleViewModel ModuleIPSettings { get; }

        public PasswordViewModel ModulePassword { get; }

        public CommentViewModel ModuleComment { get; }

        public IReadOnlyList<VersionInfo> ModuleVersions => this.Module.Versions;

        public TimeSpan ApplyCommandTimeout { get; set; } = ApplyCommandDefaultTimeout;

        public ModuleConfigViewModel(
            IDialogService dialogService,
            IAsyncCommandErrorHandler asyncCommandErrorHandler,
            INetworkIPv4 module,
            ModuleCommentContainer moduleCommentContainer)
        {
            if (dialogService == null) throw new ArgumentNullException("dialogService");
            this.dialogService = dialogService;

            if (module == null) throw new ArgumentNullException("module");

            this.moduleCommentContainer = moduleCommentContainer;
            this.moduleMacId = module.GetModuleMacAddressString();

            this.Module = module;

            this.ModuleIPSettings = new IpV4ModuleViewModel(module) {
                IsDhcpModeIsSettable = true
            };

            this.ModulePassword = new PasswordViewModel();
            // Without a comment container there is no comment view model, and Apply then skips
            // storing a comment.
            this.ModuleComment = this.moduleCommentContainer != null ? new CommentViewModel {  Comment = this.moduleCommentContainer[this.moduleMacId] } : null;

            this.ApplyCommand = new AsyncCommand(this.ApplyExecute, this.ApplyCanExecute, asyncCommandErrorHandler);
            this.CloseViewCommand = new AsyncCommand(this.CloseViewCommandExecute, this.CloseViewCommandCanExecute, asyncCommandErrorHandler);

            // Any edit to the IP settings or the password clears the shown result; comment edits
            // do not.
            this.ModuleIPSettings.PropertyChanged += (sender, e) => { this.ApplyResult = null; };
            this.ModulePassword.PropertyChanged += (sender, e) => { this.ApplyResult = null; };
        }

        #region ApplyCommand

        public ICommand ApplyCommand { get; }

        /// <summary>
        /// Apply is enabled only for modules that implement IConfigurable, and the cast before
        /// ApplyConfiguration relies on this.
        /// </summary>
        private bool ApplyCanExecute() => this.Module is IConfigurable;

        private async Task ApplyExecute() {
            if (!this.ApplyCanExecute()) {
                throw new InvalidOperationException("The Apply command cannot execute.");
            }

            ModuleOperationResult result;

            this.ApplyResult = null;
            result = ModuleOperationResult.Success;

            // Update the module authentication and check whether the user entered a password or not
            this.Module.Authentication = null;
            // Authentication was just reset, so a password from an earlier attempt is not resent.
            // If the module reports that a password is required and none was entered, the apply
            // stops as AuthenticationRequired before the module is contacted. In every other case,
            // any password that was entered is attached.
            if (this.Module.IsAuthenticationRequiredSupported) {
                // The module provides information about whether an authentication is necessary or not

                if (this.Module.IsAuthenticationRequired) {
                    // An authentication is required

                    if (string.IsNullOrEmpty(this.ModulePassword.Password)) {
                        // The password is empty

                        result = ModuleOperationResult.AuthenticationRequired;
                    } else {
                        // The password isn't empty

                        // Update the module password
                        this.Module.Authentication = new PasswordSecureObject(this.ModulePassword.Password);
                    }
                }
            } else {
                // The module doesn't provide information about whether an authentication is necessary or not

                if (!string.IsNullOrEmpty(this.ModulePassword.Password)) {
                    // The password isn't empty

                    this.Module.Authentication = new PasswordSecureObject(this.ModulePassword.Password);
                }
            }

            // Check whether the user wants to change the password or not
            if (result == ModuleOperationResult.Success && this.ModulePassword.ChangePassword) {
                // Set the new password

                if (this.Module is BaseModule baseModule) {
                    // A missing new password is sent as an empty string rather than null.
                    baseModule.NewAuthentication = new PasswordSecureObject(this.ModulePassword.NewPassword ?? string.Empty);
                } else {
                    // Throwing here leaves ApplyResult null and the configuration unapplied.
                    throw new InvalidOperationException($"Setting the password for a module of type {this.Module.GetType().FullName} is not supported.");
                }
            }

            if (result == ModuleOperationResult.Success) {
                // Reached only when the authentication checks passed; the module's own result,
                // including Timeout, replaces Success.
                result = await ((IConfigurable)this.Module).ApplyConfiguration(this.ApplyCommandTimeout);
            }

            if (result == ModuleOperationResult.Success && this.ModuleComment != null) {
                // The comment is saved only after the module accepted the configuration, so a
                // failed apply leaves the stored comment unchanged.
                this.moduleCommentContainer[this.moduleMacId] = this.ModuleComment.Comment;
            }

            this.ApplyResult = result;
            if (result == ModuleOperationResult.Success) {
                Messenger.Default.Send(new ConfigurationApplied(this.Module, this));
            } else {
                var applyResultTranslationTable = new Dictionary<ModuleOperationResult, string>();
                applyResultTranslationTable.Add(ModuleOperationResult.Rejected, Resources.ApplyConfiguration_Description_Rejected);
                applyResultTranslationTable.Add(ModuleOperationResult.AuthenticationRejected, Resources.ApplyConfiguration_Description_AuthenticationRejected);
                applyResultTranslationTable.Add(ModuleOperationResult.AuthenticationRequired, Resources.ApplyConfiguration_Description_AuthenticationRequired);
                applyResultTranslationTable.Add(ModuleOperationResult.Failed, Resources.ApplyConfiguration_Description_Failed);
                applyResultTranslationTable.Add(ModuleOperationResult.Timeout, Resources.ApplyConfiguration_Description_Timeout);

                // Any other non-success value falls back to the unknown-error text, with the value
                // formatted in.
                var message = applyResultTranslationTable.TryGetValue(this.ApplyResult.Value, out var translation) ? translation : string.Format(Resources.ErrorMessage_Description_UnknownError, this.ApplyResult.Value);
                // Awaited, so the command's task does not finish before the ShowError task does.
                await this.dialogService.ShowError(message, null, null, null);
            }
        }

        #endregion

        #region CloseViewCommand

        public ICommand CloseViewCommand { get; }

        private bool CloseViewCommandCanExecute() => true;

        private Task CloseViewCommandExecute() {
            // Discarding comes first, so the module holds no unapplied edits when the close
            // message goes out.
            this.DiscardModifiedConfiguration();
            Messenger.Default.Send(new CloseOrHideView(this, this));
            return Task.CompletedTask;
        }

        #endregion

        #region Other methods

        /// <summary>
        /// Modules that are not configurable have nothing to discard, so this does nothing for
        /// them.
        /// </summary>
        public void DiscardModifiedConfiguration() {
            if (this.Module is IConfigurable configurableModule) {
                configurableModule.DiscardModifiedConfiguration();
            }
        }

        #endregion
    }
}
