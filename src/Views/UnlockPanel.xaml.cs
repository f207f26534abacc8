/*
 * Unlock view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace TVBrowser.Views
{
    public partial class UnlockPanel : UserControl
    {
        public UnlockPanel()
        {
            InitializeComponent();
        }
    }
}
