using System.Windows.Controls;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for IpV4ModuleView.xaml
    /// </summary>
    public partial class IpV4ModuleView : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this view has no code-behind logic.
        /// </summary>
        public IpV4ModuleView()
        {
            InitializeComponent();
        }
    }
}
