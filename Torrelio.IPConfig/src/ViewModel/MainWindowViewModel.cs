/*
 * Drives the main window's list/detail layout: the scan list and at most one detail view model,
 * which is module configuration, settings or wink password. Messenger handlers replace the current
 * detail and clear the other two, then UpdateParentDetailsMode chooses SideBySide or Stacked from
 * the window width, and the ParentDetailsMode setter places the views into the left and right
 * panes. In Stacked mode the detail takes the left pane and GoBackCommand closes it to bring back
 * the list. The class also provides window-state commands and the status bar text, restores window
 * placement at startup and saves placement and module comments when the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using TORRELIO.Common.Wpf;
using TORRELIO.Common.Wpf.Input;
using Torrelio.Net.Module;
using Torrelio.IPConfig.UI.Components.ViewModel;
using Torrelio.IPConfig.UI.Components.Services;
using Torrelio.IPConfig.Messages;
using Torrelio.IPConfig.UI.Components.Messages;
using Torrelio.IPConfig.Properties;
using System.IO;
using System.Reflection;
using System.ComponentModel;

namespace Torrelio.IPConfig.ViewModel
{
	public class MainWindowViewModel : ViewModelBase
	{
		#region View model fields

		/// <summary>
		/// Created once in the constructor; the left pane falls back to it whenever the details
		/// close.
		/// </summary>
		private ModuleScanViewModel moduleScanViewModel;
		/// <summary>
		/// Each handler sets one of these three and nulls the other two, so the null-coalescing
		/// chains below pick whichever one is set.
		/// </summary>
		private ModuleConfigViewModel moduleConfigurationViewModel;
		private SettingsViewModel settingsViewModel;
        private WinkPasswordViewModel winkPasswordViewModel;

		#endregion

		#region Services

		private readonly IDialogService dialogService;
		private readonly IAsyncCommandErrorHandler asyncCommandErrorHandler;
		#endregion

		#region View model properties

		private ParentDetailsMode parentDetailsMode;
		public ParentDetailsMode ParentDetailsMode
		{
			get
			{
				return parentDetailsMode;
			}
			set
			{
				// The panes are assigned before Set, so a call with an unchanged mode still places
				// a newly chosen detail view; the CanGoBack, RightViewVisibility and requery
				// notifications fire only when the mode itself changes.
				if (value == ParentDetailsMode.Stacked)
				{
					// Stacked: the detail replaces the scan list on the left and the right pane
					// empties.
					CurrentLeftViewModel = moduleConfigurationViewModel ?? (ViewModelBase)settingsViewModel ?? winkPasswordViewModel;
					CurrentRightViewModel = null;
				}
				else
				{
					CurrentLeftViewModel = moduleScanViewModel;
					// SideBySide: the scan list is on the left and the detail is on the right, or
					// the right is null when no detail is open.
					CurrentRightViewModel = moduleConfigurationViewModel ?? (ViewModelBase)settingsViewModel ?? winkPasswordViewModel;
				}
				if (Set(ref parentDetailsMode, value))
				{
					RaisePropertyChanged(nameof(CanGoBack));
                    RaisePropertyChanged(nameof(RightViewVisibility));
					// Makes WPF re-query CanExecute so GoBackCommand follows the new mode.
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		private ViewModelBase currentRightViewModel;
		public ViewModelBase CurrentRightViewModel
		{
			get
			{
                    return currentRightViewModel;
			}
			set
			{
				if (Set(ref currentRightViewModel, value))
				{
					RaisePropertyChanged(nameof(CanGoBack));
				}
			}
		}
		

		private ViewModelBase currentLeftViewModel;
		public ViewModelBase CurrentLeftViewModel
		{
			get
			{
				return currentLeftViewModel;
			}
			set
			{
				Set(ref currentLeftViewModel, value);
			}
		}

		private int windowWidth;
		
		public int WindowWidth
		{
			get
			{
				return windowWidth;
			}
			set
			{
				// Resizing can switch the layout when a detail view is open and the width crosses
				// the side-by-side threshold.
				if (Set(ref windowWidth, value))
				{
					UpdateParentDetailsMode();
				}
			}
		}

		private int windowHeight;
        public int WindowHeight
		{
			get
			{
				return windowHeight;
			}
			set
			{
				Set(ref windowHeight, value);
			}
		}
	

        public Visibility RightViewVisibility
        {
            get
            {
                // Collapsed in Stacked mode, where the detail occupies the left pane.
                if (ParentDetailsMode == ParentDetailsMode.SideBySide)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

		#endregion

		#region Public, computed properties
		/// <summary>
		/// Combined with AssemblyVersion into the initial status bar text.
		/// </summary>
		public string AssemblyTitle
		{
			get
			{
				// Get all Title attributes on this assembly
				var attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				// If there is at least one Title attribute
				if (attributes.Length > 0)
				{
					// Select the first one
					var titleAttribute = (AssemblyTitleAttribute)attributes[0];
					// If it is not an empty string, return it
					if (titleAttribute.Title != "")
						return titleAttribute.Title;
				}
				// If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
				return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase);
			}
		}

		public string AssemblyVersion
		{
			get
			{
				return Assembly.GetEntryAssembly().GetName().Version.ToString();
			}
		}

		private string statusBarText;
		public string StatusBarText
		{
			get
			{
				return statusBarText;
			}
			set
			{
				// Set returns false for an unchanged value, and the notification is then raised
				// anyway so bindings re-read the same text.
				if (!Set(ref statusBarText, value))
					RaisePropertyChanged(nameof(StatusBarText));
			}
		}

		#endregion

		#region Public computed properties

		public bool CanGoBack
		{
			get
			{
				// True only while the detail view hides the scan list.
				return ParentDetailsMode == ParentDetailsMode.Stacked;
			}
		}

		#endregion

		#region Commands

		public ICommand GoBackCommand
		{
			get;
			private set;
		}

		private bool GoBackCanExecute()
		{
			return CanGoBack;
		}

		private Task GoBackExecute()
		{
            // With all details cleared, UpdateParentDetailsMode falls back to SideBySide.
            CloseSettingsModuleConfigurationAndWinkPasswordViews();
			return Task.CompletedTask;
		}

		public ICommand MinimizeWindowCommand
		{
			get;
			private set;
		}

		private bool MinimizeWindowCanExecute(Window window)
		{
			// The window arrives as the command parameter; a null window disables the command, as
			// does a window that is already minimized.
			return window != null && window.WindowState != WindowState.Minimized;
		}

		private Task MinimizeWindowExecute(Window window)
		{
			window.WindowState = WindowState.Minimized;
			return Task.CompletedTask;
		}

		public ICommand RestoreWindowCommand
		{
			get;
			private set;
		}

		private bool RestoreWindowCanExecute(Window window)
		{
			return window != null && window.WindowState != WindowState.Normal;
		}

		private Task RestoreWindowExecute(Window window)
		{
			window.WindowState = WindowState.Normal;
			return Task.CompletedTask;
		}

		public ICommand MaximizeWindowCommand
		{
			get;
			private set;
		}

		private bool MaximizeWindowCanExecute(Window window)
		{
			return window != null && window.WindowState != WindowState.Maximized;
		}

		private Task MaximizeWindowExecute(Window window)
		{
			window.WindowState = WindowState.Maximized;
			return Task.CompletedTask;
		}

		public ICommand CloseWindowCommand
		{
			get;
			private set;
		}

		private bool CloseWindowCanExecute(Window window)
		{
			return window != null;
		}

		private Task CloseWindowExecute(Window window)
		{
			window.Close();
			return Task.CompletedTask;
		}

		#endregion

		#region ViewModel construction and initialization

		public MainWindowViewModel(IDialogService dialogService, IAsyncCommandErrorHandler asyncCommandErrorHandler)
		{
			if (dialogService == null)
				throw new ArgumentNullException(nameof(dialogService));
			this.dialogService = dialogService;

			if (asyncCommandErrorHandler == null)
				throw new ArgumentNullException(nameof(asyncCommandErrorHandler));
			this.asyncCommandErrorHandler = asyncCommandErrorHandler;

			// Every command sends its exceptions to the injected handler; the window commands take
			// the Window as their parameter.
			GoBackCommand = new AsyncCommand(GoBackExecute, GoBackCanExecute, this.asyncCommandErrorHandler);
			MinimizeWindowCommand = new AsyncCommand<Window>(MinimizeWindowExecute, MinimizeWindowCanExecute, this.asyncCommandErrorHandler);
			RestoreWindowCommand = new AsyncCommand<Window>(RestoreWindowExecute, RestoreWindowCanExecute, this.asyncCommandErrorHandler);
			MaximizeWindowCommand = new AsyncCommand<Window>(MaximizeWindowExecute, MaximizeWindowCanExecute, this.asyncCommandErrorHandler);
			CloseWindowCommand = new AsyncCommand<Window>(CloseWindowExecute, CloseWindowCanExecute, this.asyncCommandErrorHandler);

			// This view model disposes it when the window closes.
			moduleScanViewModel = new ViewModelLocator().ModuleScan;

			// Start with the module list
			parentDetailsMode = ParentDetailsMode.SideBySide;
			// Backing fields are set directly, so no notifications or layout update run during
			// construction.
			currentLeftViewModel = moduleScanViewModel;

			// These registrations are by message type; the NotificationMessage ones below are
			// filtered by token.
			MessengerInstance.Register<ConfigureModule>(this, MessageHandler_ConfigureModule);
			MessengerInstance.Register<WinkPasswordRequired>(this, MessageHandler_WinkPasswordRequired);

			MessengerInstance.Register<CloseOrHideView>(this, MessageHandler_CloseOrHideView);
			MessengerInstance.Register<ConfigurationApplied>(this, MessageHandler_ConfigurationApplied);

			// Only notifications sent with this per-run GUID token reach the settings handler.
			MessengerInstance.Register<NotificationMessage>(this, Torrelio.IPConfig.Messages.Notification.ConfigureSettings, MessageHandler_ConfigureSettings);
			MessengerInstance.Register<NotificationMessage>(this, Torrelio.IPConfig.UI.Components.Messages.Notification.ScanningStarted, MessageHandler_ScanningStarted);
			MessengerInstance.Register<NotificationMessage>(this, Torrelio.IPConfig.UI.Components.Messages.Notification.HicpScanStartFailed, MessageHandler_FailedToPerformHicpScanning);

            // Setting windowWidth directly skips UpdateParentDetailsMode, which is consistent
            // because no detail is open yet.
            windowWidth = 620;
            windowHeight = 700;

			// The format arguments are the assembly title followed by the version.
			statusBarText = String.Format(Properties.Resources.StatusBar_NameAndVersion, AssemblyTitle, AssemblyVersion);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Hides the settings view
		/// </summary>
		private void CloseSettingsModuleConfigurationAndWinkPasswordViews()
		{
			// All three details are cleared and both panes reset directly, so the scan list
			// reappears even when the mode is already SideBySide and the setter reports no change.
			moduleConfigurationViewModel = null;
			settingsViewModel = null;
			winkPasswordViewModel = null;
			CurrentLeftViewModel = moduleScanViewModel;
			CurrentRightViewModel = null;

			UpdateParentDetailsMode();
		}

		private void UpdateParentDetailsMode()
		{
			ViewModelBase rightViewModel = moduleConfigurationViewModel ?? (ViewModelBase)settingsViewModel ?? winkPasswordViewModel;
			// SideBySide when no detail is open, or when WindowWidth is strictly greater than
			// MainWindow_MinimumSideBySideWidth; e.g. with a configuration open and the width
			// equal to that setting, the result is Stacked.
			if (rightViewModel == null || (rightViewModel != null && WindowWidth > Settings.Default.MainWindow_MinimumSideBySideWidth))
			{
				this.ParentDetailsMode = ParentDetailsMode.SideBySide;
			}
			else
			{
				this.ParentDetailsMode = ParentDetailsMode.Stacked;
			}
		}

		#endregion

		#region Messaging
		
		private void MessageHandler_ConfigureModule(ConfigureModule moduleConfigurationRequestedMessage)
		{
			// Any module that is not INetworkIPv4 makes this handler throw.
			INetworkIPv4 networkIpModule = moduleConfigurationRequestedMessage.Module as INetworkIPv4;
			if (networkIpModule == null)
				throw new NotSupportedException("Only modules implementing INetworkIPv4 is currently supported.");

			// Re-selecting the module already being configured keeps the existing view model and
			// its unsaved edits.
			if (moduleConfigurationRequestedMessage.Module == moduleConfigurationViewModel?.Module)
				return;

			// The previous module's unsaved changes are discarded before it is replaced.
			moduleConfigurationViewModel?.DiscardModifiedConfiguration();

			// It receives the same comment container that View_WindowClosing saves.
			moduleConfigurationViewModel = new ModuleConfigViewModel(dialogService, asyncCommandErrorHandler, networkIpModule, moduleScanViewModel.ScanListViewModel.ModuleCommentContainer)
			{
				ApplyCommandTimeout = Torrelio.IPConfig.UI.Components.Properties.Settings.Default.DefaultCommandTimeout,
			};
			// Clearing the other two detail types keeps a single detail before the layout is
			// recomputed.
			settingsViewModel = null;
			winkPasswordViewModel = null;
			UpdateParentDetailsMode();
		}

		
		private void MessageHandler_CloseOrHideView(CloseOrHideView closeOrHideView)
		{
			// Reference comparison: close requests from any other view model, including replaced
			// ones, are ignored.
			if (closeOrHideView.ViewModel == settingsViewModel || closeOrHideView.ViewModel == moduleConfigurationViewModel || closeOrHideView.ViewModel == winkPasswordViewModel)
			{
				CloseSettingsModuleConfigurationAndWinkPasswordViews();
			}
		}

		/// <summary>
		/// Declared async void so the messenger callback returns at the first await while the delay
		/// continues.
		/// </summary>
		private async void MessageHandler_ConfigurationApplied(ConfigurationApplied configurationApplied)
		{
			StatusBarText = Torrelio.IPConfig.UI.Components.Properties.Resources.ApplyConfiguration_Description_Success;
			// Wait a little while, so the user has a chance to see the "Success!"-message.
			await Task.Delay(Torrelio.IPConfig.Properties.Settings.Default.ConfigureSuccessDelay);
			// The rescan runs only if the scan command can execute when the delay ends.
			if (moduleScanViewModel.ScanListViewModel.ScanCommand.CanExecute(null))
				moduleScanViewModel.ScanListViewModel.ScanCommand.Execute(null);
		}

		private void MessageHandler_ConfigureSettings(NotificationMessage notificationMessage)
		{
			// Unsaved module edits are dropped because the settings view replaces the
			// configuration view.
			moduleConfigurationViewModel?.DiscardModifiedConfiguration();
			// Each request builds a new SettingsViewModel over the scan list's ScanSettings.
			settingsViewModel = new SettingsViewModel(asyncCommandErrorHandler, moduleScanViewModel.ScanListViewModel.ScanSettings);
			moduleConfigurationViewModel = null;
			winkPasswordViewModel = null;

			UpdateParentDetailsMode();
		}

		private void MessageHandler_WinkPasswordRequired(WinkPasswordRequired winkPasswordRequired)
		{
			// This view model arrives ready-made in the message, unlike the other two detail
			// types.
			winkPasswordViewModel = winkPasswordRequired.WinkPasswordViewModel;

			moduleConfigurationViewModel = null;
			settingsViewModel = null;
			UpdateParentDetailsMode();
		}

		private void MessageHandler_ScanningStarted(NotificationMessage notificationMessage)
		{
			// Make the list view visible, and hide any settings view
			CloseSettingsModuleConfigurationAndWinkPasswordViews();
		}
		private void MessageHandler_FailedToPerformHicpScanning(NotificationMessage notificationMessage)
		{
			// The returned task isn't awaited, so the handler returns without waiting for the
			// dialog.
			dialogService.ShowMessage(Torrelio.IPConfig.Properties.Resources.FailedToPerformHicpScan_Message, Torrelio.IPConfig.Properties.Resources.FailedToPerformHicpScan_Title);
		}
		#endregion

		#region View event handlers

		internal void View_SourceInitialized(object sender, EventArgs e)
		{
			// Senders that are not a Window are ignored.
			var window = sender as Window;
			if (window != null)
			{
				// Only restore the placement if the settings file contained a value
				if (!String.IsNullOrEmpty(Torrelio.IPConfig.Properties.Settings.Default.WindowPlacement))
					window.SetPlacement(Torrelio.IPConfig.Properties.Settings.Default.WindowPlacement);
			}
		}

		public void View_WindowClosing(object sender, CancelEventArgs e)
		{
			var window = sender as Window;
			if (window != null)
				Torrelio.IPConfig.Properties.Settings.Default.WindowPlacement = window.GetPlacement();
			// The comments are saved before the scan view model is disposed, because the container
			// is reached through it.
			moduleScanViewModel.ScanListViewModel.ModuleCommentContainer.Save();
			moduleScanViewModel.Dispose();
		}

		#endregion
	}

	/// <summary>
	/// Stacked shows one pane at a time with back navigation; SideBySide shows the list and the
	/// details together.
	/// </summary>
	public enum ParentDetailsMode
	{
		Stacked,
		SideBySide
	}
}
