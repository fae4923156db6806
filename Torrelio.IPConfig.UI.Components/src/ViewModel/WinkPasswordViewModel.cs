/*
 * Drives a wink request for one module, with an optional password, and reports the outcome.
 * WinkCommand is enabled only for modules that implement IWinkService and say they can be winked.
 * Running it sets the module's authentication from Password, winks on a worker thread with the
 * configured timeout and stores the result in WinkResult. An authentication failure is announced
 * with a WinkPasswordRequired message and other failures appear in an error dialog, while
 * CloseViewCommand asks for the view to be closed or hidden.
 */
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Torrelio.IPConfig.UI.Components.Messages;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Properties;
using Torrelio.IPConfig.UI.Components.Services;
using Torrelio.Net.Module;
using TORRELIO.Common.Wpf.Input;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class WinkPasswordViewModel : ModuleBaseViewModel
    {
        private string password;
        public string Password
        {
            get => password;
            set => Set(ref password, value);
        }

        /// <summary>
        /// Null before the first wink and while a wink is running; the setter is private so only
        /// WinkCommandExecute changes it.
        /// </summary>
        private ModuleOperationResult? winkResult;
        public ModuleOperationResult? WinkResult
        {
            get => winkResult;
            private set => Set(ref winkResult, value);
        }

        private readonly IDialogService dialogService;

        public WinkPasswordViewModel(IDialogService dialogService, IAsyncCommandErrorHandler asyncCommandErrorHandler, IModule module) : base(module)
        {
            if (asyncCommandErrorHandler == null)
            {
                throw new ArgumentNullException(nameof(asyncCommandErrorHandler));
            }
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            WinkCommand = new AsyncCommand(WinkCommandExecute, WinkCommandCanExecute, asyncCommandErrorHandler);
            CloseViewCommand = new AsyncCommand(CloseViewCommandExecute, CloseViewCommandCanExecute, asyncCommandErrorHandler);
        }

        public ICommand WinkCommand { get; }

        private bool WinkCommandCanExecute()
            => Module is IWinkService winkable && winkable.IsWinkable;

        private async Task WinkCommandExecute()
        {
            var winkModule = (IWinkService)Module;
            // Clearing the result first means a view bound to it shows no stale outcome while the
            // wink runs.
            WinkResult = null;

            // Authentication is reset on every run so a password from an earlier attempt is not
            // reused. When the module can report whether a password is needed, one is attached
            // only if it is required and Password is non-empty; otherwise any non-empty Password
            // is attached. An empty Password always leaves Authentication null.
            winkModule.Authentication = null;
            if (winkModule.IsAuthenticationRequiredSupported)
            {
                if (winkModule.IsAuthenticationRequired && !string.IsNullOrEmpty(Password))
                {
                    winkModule.Authentication = new PasswordSecureObject(Password);
                }
            }
            else if (!string.IsNullOrEmpty(Password))
            {
                winkModule.Authentication = new PasswordSecureObject(Password);
            }

            if (!WinkResult.HasValue)
            {
                // Wink runs on a thread-pool thread with DefaultCommandTimeout (five seconds by
                // default); ConfigureAwait(true) resumes on the captured context, so WinkResult
                // and the message or dialog below are raised there.
                WinkResult = await Task.Run(() => winkModule.Wink(Settings.Default.DefaultCommandTimeout)).ConfigureAwait(true);
            }

            // Success codes
            if (WinkResult == ModuleOperationResult.Success)
            {
                // Wink result ok, continue after if-else
            }
            else if (WinkResult == ModuleOperationResult.Rejected && !winkModule.IsRespondingToWink)
            {
                // For some (hardware simplicity?) reason Hicp.Wink on ComX Affix rejects on bad password, lets just change to success.
                WinkResult = ModuleOperationResult.Success;
            }
            // Failures requiring auth
            else if (WinkResult == ModuleOperationResult.AuthenticationRequired || WinkResult == ModuleOperationResult.AuthenticationRejected)
            {
                // Sends this view model as both sender and target of the message.
                Messenger.Default.Send(new WinkPasswordRequired(this, this));
            }
            // Other errors
            else
            {
                // Any remaining result, including Rejected from a module that does respond to
                // wink, is shown by its description.
                await dialogService.ShowError(WinkResult.Value.GetDescription(), Resources.ErrorMessage_Title_Generic, null, null);
            }
        }

        #region Close command

        public ICommand CloseViewCommand { get; }

        private bool CloseViewCommandCanExecute()
            => true;

        private Task CloseViewCommandExecute()
        {
            Messenger.Default.Send(new CloseOrHideView(this, this));
            return Task.CompletedTask;
        }

        #endregion
    }
}
