/*
 * A filter button whose list popup follows the toggle button. Close unchecks OpenButton, while
 * IsOpen reads the popup's own state.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TVBrowser.Views
{
    public partial class ChoiceFilterButton : System.Windows.Controls.UserControl
    {
        public ChoiceFilterButton()
        {
            InitializeComponent();

            // Enter closes the list and returns focus to the button.
            ListPopup.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                Close();
                OpenButton.Focus();
                // Handling the tunnelling event keeps Enter from reaching the control inside the
                // popup.
                e.Handled = true;
            };
        }

        public bool IsOpen => ListPopup.IsOpen;

        public void Close() => OpenButton.IsChecked = false;
    }
}
