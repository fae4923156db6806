using Torrelio.IPConfig.UI.Components.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Torrelio.IPConfig.UI.Components.View
{
    /// <summary>
    /// Interaction logic for ScanListView.xaml
    /// </summary>
    public partial class ScanListView
    {
        public ScanListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The item that was selected when the list changed size during a click; it is selected
        /// again on mouse-up.
        /// </summary>
        private ScanListViewItemViewModel selectedItemViewModel;
        private bool selectedItemShouldBeRestored;
        private bool listViewClickInProgress;

        #region Make selected item not deselectable

        /// <summary>
        /// Each press starts a new click, so any earlier restore request is dropped.
        /// </summary>
        private void DeviceListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Set the flag to track whether the currently selected item should or shouldn't be
            // restored
            this.selectedItemShouldBeRestored = false;

            // Set the flag to indicate that a ListView click is in progress
            this.listViewClickInProgress = true;
        }

        /// <summary>
        /// The selection is put back only if SizeChanged saw a selected item during this click.
        /// </summary>
        private void DeviceListView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // If the selected item should be restored
            if (this.selectedItemShouldBeRestored)
            {
                // Clear the flag to indicate that the currently selected item shall not be restored
                this.selectedItemShouldBeRestored = false;

                // Restore the selected item instead of deselecting it
                ((ListView)sender).SelectedItem = this.selectedItemViewModel;

                // Clear the flag to indicate that a ListView click is not in progress
                this.listViewClickInProgress = false;
            }
        }

        /// <summary>
        /// A resize during a click, while an item is selected, marks that item to be selected again
        /// on mouse-up. Only the first resize per click records an item.
        /// </summary>
        private void DeviceListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // If a ListView click is in progress and the currently selected item shouldn't be
            // restored
            if (this.listViewClickInProgress && !this.selectedItemShouldBeRestored)
            {
                // Get the currently selected view-model
                var selectedViewModel = ((ListView)sender).SelectedItem as ScanListViewItemViewModel;

                // If the currently selected item exists
                if (selectedViewModel != null)
                {
                    // Set the flag to indicate that the currently selected item should be restored
                    this.selectedItemShouldBeRestored = true;

                    // Make a note of the currently selected item
                    this.selectedItemViewModel = selectedViewModel;
                }
            }
        }

        #endregion
    }
}
