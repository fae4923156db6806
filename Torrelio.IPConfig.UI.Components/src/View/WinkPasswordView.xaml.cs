using System.Windows.Controls;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for WinkPasswordView.xaml
    /// </summary>
    public partial class WinkPasswordView : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this view has no code-behind logic.
        /// </summary>
        public WinkPasswordView()
        {
            InitializeComponent();
        }
    }
}
