/*
 * Drives the guide's scrolling: a list of channel rows, with a time ruler kept in step with its
 * horizontal offset. Each time the panel becomes visible it returns to the start of the timeline.
 * After pending layout work at background priority, it scrolls to the row of the selected channel.
 * It subscribes to the DataContext's PropertyChanged, moving the subscription whenever the
 * DataContext changes, so that each guide filter edit resets the vertical scroll and jumps near
 * the first match. The filter box offers the same focus and clear calls as the channel search.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TVBrowser.Views
{
    public partial class GuidePanel : System.Windows.Controls.UserControl
    {
        public GuidePanel()
        {
            InitializeComponent();

            // Open the guide at Now, scrolled to the playing channel, on every show.
            IsVisibleChanged += (s, e) =>
            {
                if (!IsVisible)
                    return;
                // Scroller is null until the list's template is applied, hence the
                // null-conditional.
                Scroller?.ScrollToHorizontalOffset(0);
                // Queued at Background priority so the rows are laid out before offsets are
                // applied.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(ScrollToPlayingChannel));
            };

            DataContextChanged += (s, e) =>
            {
                // Unhooks the previous view model first, so a replaced DataContext no longer
                // drives this panel.
                if (_viewModel != null)
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _viewModel = DataContext as INotifyPropertyChanged;
                if (_viewModel != null)
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            };
        }

        /// <summary>
        /// Looked up from the list's template on every access; null when the template has no part
        /// of that name or isn't applied yet.
        /// </summary>
        private ScrollViewer Scroller
            => GuideList.Template.FindName("Scroller", GuideList) as ScrollViewer;

        public bool IsFilterFocused => FilterTextBox.IsKeyboardFocusWithin;

        public void FocusFilter()
        {
            FilterTextBox.Focus();
            FilterTextBox.SelectAll();
        }

        public bool ClearFilter()
        {
            if (string.IsNullOrEmpty(FilterTextBox.Text))
                return false;
            FilterTextBox.Clear();
            return true;
        }

        // On each filter edit, snap the guide back to the top and scroll to
        // the first match.
        private INotifyPropertyChanged _viewModel;

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainWindowViewModel.GuideFilterText))
                return;
            if (DataContext is not MainWindowViewModel vm)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                var scroller = Scroller;
                if (scroller == null)
                    return;
                scroller.ScrollToVerticalOffset(0);
                // Lands 30 units before the first match, floored at 0: a match at 100 scrolls to
                // 70, one at 20 to 0.
                scroller.ScrollToHorizontalOffset(System.Math.Max(0, vm.GuideFirstMatchOffset - 30));
            }));
        }

        private void ScrollToPlayingChannel()
        {
            if (DataContext is not MainWindowViewModel vm || Scroller == null)
                return;
            int index = -1;
            // Matching is by reference; if the selected stream isn't among GuideRows, index stays
            // -1 and the offset clamps to 0.
            for (int i = 0; i < vm.GuideRows.Count; i++)
            {
                if (ReferenceEquals(vm.GuideRows[i].Stream, vm.SelectedChannelStream))
                {
                    index = i;
                    break;
                }
            }
            // Leaves two rows above the match in view: a match at row 10 gives offset 8.
            Scroller.ScrollToVerticalOffset(System.Math.Max(0, index - 2));
        }

        // Keep the ruler aligned with the scrolled rows.
        private void GuideList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Negating the offset shifts the ruler left by exactly as much as the rows scrolled.
            RulerTransform.X = -e.HorizontalOffset;
        }

        // Shift + wheel scrolls the timeline horizontally.
        private void GuideList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Shift on its own counts; any other modifier mix gets normal vertical scrolling.
            if (Keyboard.Modifiers != ModifierKeys.Shift || Scroller == null)
                return;
            // A positive Delta (wheel away) scrolls left, toward earlier times.
            Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void Panel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Left clicks on the panel stop here instead of bubbling to its parent.
            e.Handled = true;
        }
    }
}
