using System.Windows.Controls;

namespace Torrelio.IPConfig.View
{
    /// <summary>
    /// Interaction logic for ModuleScanView.xaml
    /// </summary>
    public partial class ModuleScanView : UserControl
    {
        /// <summary>
        /// The MainContent grid exists only after InitializeComponent has loaded the XAML.
        /// </summary>
        public ModuleScanView()
        {
            InitializeComponent();
        }
    }
}
