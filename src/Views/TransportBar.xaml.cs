/*
 * Transport bar view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace TVBrowser.Views
{
    public partial class TransportBar : UserControl
    {
        public TransportBar()
        {
            InitializeComponent();
        }
    }
}
