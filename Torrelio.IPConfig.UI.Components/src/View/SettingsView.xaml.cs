using System.Windows.Controls;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this view has no code-behind logic.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
