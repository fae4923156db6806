/*
 * Implements the MVVM Light dialog service with Windows API Code Pack task dialogs and one plain
 * WPF message box. Each method starts a thread-pool task that synchronously invokes the WPF
 * dispatcher, so the dialog is built and shown on the UI thread and parented to the main window.
 * The returned task completes only after the dialog has closed and any callback has run. Both
 * public ShowError overloads build their text and hand it to the private ShowError, which adds an
 * error icon and a collapsible details footer. Every task dialog is created inside an
 * EnableThemingInScope block.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using TORRELIO.Common;
using TORRELIO.Common.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Properties = Torrelio.IPConfig.Properties;

namespace Torrelio.IPConfig.Services
{
	internal class MessageDialogService : IDialogService
	{
		/// <summary>
		/// A plain-text error gets no expandable details: the footer passed on is null.
		/// </summary>
		public Task ShowError(string message, string title, string buttonText, Action afterHideCallback)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			return ShowError(message, null, title, buttonText, afterHideCallback);
		}

		public Task ShowError(Exception error, string title, string buttonText, Action afterHideCallback)
		{
			if (error == null)
				throw new ArgumentNullException(nameof(error));

			// The format switches on a blank message and always receives the type name and the
			// message as its two arguments; e.g. an InvalidOperationException with message "Port
			// in use" formats the with-message resource using ("InvalidOperationException", "Port
			// in use").
			string messageText = String.Format(String.IsNullOrWhiteSpace(error?.Message) ? Properties.Resources.ErrorMessage_TextForException : Properties.Resources.ErrorMessage_TextForExceptionWithMessage, error.GetType().Name, error.Message);
			// Built by the FullDescription extension and placed in the footer's collapsed details
			// area.
			string footerText = error.FullDescription();

			return ShowError(messageText, footerText, title, buttonText, afterHideCallback);
		}

		public Task ShowMessage(string message, string title)
		{
			// Passing null button text means the default OK text is substituted below.
			return ShowMessage(message, title, null, null);
		}

		public Task ShowMessage(string message, string title, string buttonText, Action afterHideCallback)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			// Only null is replaced by the default; an empty or whitespace string reaches the
			// check further down and no button is added.
			if (buttonText == null)
				buttonText = Properties.Resources.TaskDialog_OKButton_DefaultText;

			// Task.Run plus a synchronous Dispatcher.Invoke makes the task finish only once the
			// dialog is closed, so callers must await it rather than block the UI thread on it,
			// which would stall the dispatcher the dialog needs.
			return Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					using (new EnableThemingInScope(true))
					{
						var dialog = new TaskDialog();
						dialog.OwnerWindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;

						dialog.Icon = TaskDialogStandardIcon.Information;
						dialog.Caption = title;
						// The title fills both the caption bar and the instruction heading.
						dialog.InstructionText = title;
						dialog.Text = message;


						if (!String.IsNullOrWhiteSpace(buttonText))
						{
							var button = new TaskDialogButton(buttonText, buttonText);
							button.Click += (sender, args) => { dialog.Close(); };
							dialog.Controls.Add(button);
						}

						// Show blocks until the dialog closes, so the callback runs afterwards on
						// the UI thread.
						dialog.Show();
						afterHideCallback?.Invoke();
					}
				});
			});
		}

		/// <summary>
		/// True if confirmButtonText was pressed
		/// </summary>
		/// <param name="message"></param>
		/// <param name="title"></param>
		/// <param name="buttonConfirmText"></param>
		/// <param name="buttonCancelText"></param>
		/// <param name="afterHideCallback"></param>
		/// <returns></returns>
		public Task<bool> ShowMessage(string message, string title, string buttonConfirmText, string buttonCancelText, Action<bool> afterHideCallback)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			if (buttonConfirmText == null)
				buttonConfirmText = Properties.Resources.TaskDialog_OKButton_DefaultText;
			if (buttonCancelText == null)
				buttonCancelText = Properties.Resources.TaskDialog_CancelButton_DefaultText;

			return Task.Run(() =>
			{
				// Captured by the button handlers; any close other than the confirm button leaves
				// it false.
				bool responseIsOk = false;
				Application.Current.Dispatcher.Invoke(() =>
				{
					using (new EnableThemingInScope(true))
					{
						var dialog = new TaskDialog();
						dialog.OwnerWindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;

						dialog.Icon = TaskDialogStandardIcon.Information;
						dialog.Caption = title;
						dialog.InstructionText = title;
						dialog.Text = message;

						// Both buttons are always added, with null texts replaced by the default
						// OK and Cancel resources.
						var buttonConfirm = new TaskDialogButton(buttonConfirmText, buttonConfirmText);
						buttonConfirm.Click += (sender, args) =>
						{
							responseIsOk = true;
							dialog.Close();
						};
						dialog.Controls.Add(buttonConfirm);

						var buttonCancel = new TaskDialogButton(buttonCancelText, buttonCancelText);
						buttonCancel.Click += (sender, args) =>
						{
							responseIsOk = false;
							dialog.Close();
						};
						dialog.Controls.Add(buttonCancel);

						dialog.Show();
						// The callback receives the same answer that the task returns.
						afterHideCallback?.Invoke(responseIsOk);
					}
				});
				return responseIsOk;
			});
		}

		/// <summary>
		/// Uses a plain WPF MessageBox with no theming scope and no callback.
		/// </summary>
		public Task ShowMessageBox(string message, string title)
		{
			return Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					MessageBox.Show(Application.Current.MainWindow, message, title);
				});
			});
		}

		/// <summary>
		/// The caption is always the error caption resource; the caller's title becomes the
		/// instruction heading.
		/// </summary>
		private static Task ShowError(string contentText, string footerText, string title, string buttonText, Action afterHideCallback)
		{
			return Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					// Restore the themes - they were made using Windows Forms, and turned off afterwards
					using (new EnableThemingInScope(true))
					{
						var dialog = new TaskDialog();
						dialog.OwnerWindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;

						dialog.Icon = TaskDialogStandardIcon.Error;
						dialog.Caption = Properties.Resources.ErrorMessage_Caption;
						dialog.InstructionText = title;
						dialog.Text = contentText;
						// Details start collapsed; the string-only overload leaves the expanded
						// text null.
						dialog.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandFooter;
						dialog.DetailsExpanded = false;
						dialog.DetailsExpandedText = footerText;

						if (!String.IsNullOrWhiteSpace(buttonText))
						{
							var button = new TaskDialogButton(buttonText, buttonText);
							button.Click += (sender, args) => { dialog.Close(); };
							dialog.Controls.Add(button);
						}

						dialog.Show();
						afterHideCallback?.Invoke();
					}
				});
			});
		}

	}
}
