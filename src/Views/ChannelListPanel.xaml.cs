/*
 * Handles keyboard and selection behaviour for the channel list. Search focus and clearing, and
 * the filter dropdowns, are exposed as calls a host can use; the two that undo something return a
 * bool telling whether there was anything to undo. A row chosen in the list is scrolled into view
 * and pushed into the window's view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TVBrowser.Models;

namespace TVBrowser.Views
{
    public partial class ChannelListPanel : UserControl
    {
        public ChannelListPanel()
        {
            InitializeComponent();
        }

        public bool IsSearchFocused => SearchTextBox.IsKeyboardFocusWithin;

        public void FocusSearch()
        {
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
        }

        /// <summary>
        /// Returns true only when text was actually removed; an empty or null box is left alone.
        /// </summary>
        public bool ClearSearch()
        {
            if (string.IsNullOrEmpty(SearchTextBox.Text))
                return false;
            SearchTextBox.Clear();
            return true;
        }

        // Claim keyboard focus the moment a dropdown opens.
        private void ComboBox_DropDownOpened(object sender, System.EventArgs e)
        {
            if (sender is ComboBox box && !box.IsKeyboardFocusWithin)
                box.Focus();
        }

        public bool IsDropDownOpen =>
            ProviderFilter.IsOpen || CategoryFilter.IsOpen
            || CountryFilter.IsOpen || LanguageFilter.IsOpen;

        /// <summary>
        /// Closes all four filters whenever any one is open; false means none was open.
        /// </summary>
        public bool CloseDropDowns()
        {
            if (!IsDropDownOpen)
                return false;
            ProviderFilter.Close();
            CategoryFilter.Close();
            CountryFilter.Close();
            LanguageFilter.Close();
            return true;
        }

        private void StreamListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is used, and a pure deselection (no added items) leaves
            // the view model's selection unchanged.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is M3UStream stream)
            {
                StreamListView.ScrollIntoView(stream);
                // Without a MainWindowViewModel as DataContext the row is only scrolled into view.
                if (DataContext is MainWindowViewModel vm)
                    vm.SelectedChannelStream = stream;
            }
        }

        // Keep the current channel selected when a row's context menu opens.
        private void StreamListView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the right press handled stops the list from moving its selection to the
            // clicked row.
            e.Handled = true;
        }
    }
}
