/*
 * When the data context changes, this forces two auto-width grid view columns to fit their content
 * again, instead of keeping the widths measured for the earlier data.
 */
using Torrelio.IPConfig.UI.Components.Messages;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Controls;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for ModuleConfigView.xaml
    /// </summary>
    public partial class ModuleConfigView : UserControl
    {
        public ModuleConfigView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ResizeGridViewColumn(gvcVersionName);
            ResizeGridViewColumn(gvcVersionLabel);
        }

        /// <summary>
        /// An auto column already holds NaN, so it is first pinned to its rendered width. Switching
        /// back to NaN is then a real change, and WPF measures the column again.
        /// </summary>
        private void ResizeGridViewColumn(GridViewColumn column)
        {
            if (double.IsNaN(column.Width))
            {
                column.Width = column.ActualWidth;
            }

            column.Width = double.NaN;
        }
    }
}
