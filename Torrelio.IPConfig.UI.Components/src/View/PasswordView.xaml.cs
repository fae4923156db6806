using System.Windows.Controls;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for PasswordView.xaml
    /// </summary>
    public partial class PasswordView : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this view has no code-behind logic.
        /// </summary>
        public PasswordView()
        {
            InitializeComponent();
        }
    }
}
