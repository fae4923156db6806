/*
 * Backs the settings view: it wraps the scan settings in a ScanSettingsViewModel, shows the title,
 * version and icon of an assembly, and offers commands that close the view and open an About
 * dialog. The assembly starts as the entry assembly, and replacing it through InformationAssembly
 * refreshes title, version and icon together.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Torrelio.IPConfig.UI.Components.Messages;
using Torrelio.IPConfig.UI.Components.Model;
using Torrelio.IPConfig.UI.Components.Properties;
using Torrelio.IPConfig.UI.Components.Services;
using TORRELIO.Common.Wpf;
using TORRELIO.Common.Wpf.Input;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class SettingsViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// AssemblyTitle, AssemblyVersion and AboutIcon are all read from this assembly.
        /// </summary>
        private Assembly informationAssembly = Assembly.GetEntryAssembly();

        #endregion

        public BitmapSource AboutIcon { get; private set; }

        public string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly
                var attributes = InformationAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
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
                return Path.GetFileNameWithoutExtension(InformationAssembly.CodeBase);
            }
        }

        public string AssemblyVersion => InformationAssembly.GetName().Version.ToString();

        public Assembly InformationAssembly
        {
            get => informationAssembly;
            set
            {
                // Set returns true only when the assembly changes; the icon is regenerated before
                // AboutIcon is raised so the view reads the new image.
                if (Set(ref informationAssembly, value))
                {
                    RaisePropertyChanged(nameof(AssemblyTitle));
                    RaisePropertyChanged(nameof(AssemblyVersion));
                    GenerateAboutIcon();
                    RaisePropertyChanged(nameof(AboutIcon));
                }
            }
        }

        public ScanSettingsViewModel ScanSettings { get; }

        public SettingsViewModel(IAsyncCommandErrorHandler asyncCommandErrorHandler, ScanSettings scanSettings)
        {
            // The handler is only handed to the commands, but it is checked here so a null fails
            // at construction.
            if (asyncCommandErrorHandler == null)
            {
                throw new ArgumentNullException(nameof(asyncCommandErrorHandler));
            }
            ScanSettings = new ScanSettingsViewModel(scanSettings);
            CloseViewCommand = new AsyncCommand(CloseViewCommandExecute, CloseViewCommandCanExecute, asyncCommandErrorHandler);
            AboutCommand = new AsyncCommand(AboutCommandExecute, AboutCommandCanExecute, asyncCommandErrorHandler);
            // The icon is built once here for the default assembly; later changes go through the
            // InformationAssembly setter.
            GenerateAboutIcon();
        }

        private void GenerateAboutIcon()
        {
            // Extracts the icon associated with the assembly's file and converts its handle into a
            // WPF BitmapSource; the GDI icon is disposed once the conversion returns.
            using (Icon icon = Icon.ExtractAssociatedIcon(InformationAssembly.Location))
                AboutIcon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        public ICommand CloseViewCommand { get; }

        private bool CloseViewCommandCanExecute() => true;

        private Task CloseViewCommandExecute()
        {
            // The view model sends itself as sender and target; closing or hiding is left to
            // whoever handles CloseOrHideView.
            Messenger.Default.Send(new CloseOrHideView(this, this));
            return Task.CompletedTask;
        }

        public ICommand AboutCommand { get; }

        private bool AboutCommandCanExecute() => true;

        private Task AboutCommandExecute()
        {
            // ShowDialog blocks until the About dialog is closed, so the completed task is
            // returned only afterwards.
            new SimpleTorrelioAboutDialog(Application.Current.MainWindow, InformationAssembly).ShowDialog();
            return Task.CompletedTask;
        }
    }
}
