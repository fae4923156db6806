using System.Windows;

namespace Torrelio.IPConfig
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Saves the settings that the view models assigned while running: the window placement
        /// (this program's settings) and the scan settings (the UI components' settings).
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Torrelio.IPConfig.Properties.Settings.Default.Save();
            Torrelio.IPConfig.UI.Components.Properties.Settings.Default.Save();
            base.OnExit(e);
        }
    }
}
