// Stands in for WPF-UI (Wpf.Ui), which the package registry here doesn't serve: only the members
// TVBrowser uses, under their real names, as plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance { Primary, Secondary, Transparent }

    public enum SymbolRegular
    {
        AutoFitWidth24, Dismiss24, FullScreenMaximize24, FullScreenMinimize24, ResizeImage24, Subtract24, ZoomFit24
    }

    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }
    }

    /// <summary>Shows the symbol's name, having no icon font to draw it with.</summary>
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Dismiss24, (d, e) => ((SymbolIcon)d).Text = e.NewValue.ToString()));

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }

    public class ListView : System.Windows.Controls.ListView
    {
    }

    public enum MessageBoxResult { None, Primary, Secondary }

    /// <summary>A dialog with the text set as its Content and up to three buttons.</summary>
    public class MessageBox : Window
    {
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";
        public string CloseButtonText { get; set; } = "Close";

        /// <summary>Shows the dialog and answers which button closed it; None for the close button or the window's own.</summary>
        public Task<MessageBoxResult> ShowDialogAsync()
        {
            var result = MessageBoxResult.None;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            foreach (var (text, answer) in new[]
                     {
                         (PrimaryButtonText, MessageBoxResult.Primary),
                         (SecondaryButtonText, MessageBoxResult.Secondary),
                         (CloseButtonText, MessageBoxResult.None)
                     })
            {
                if (string.IsNullOrEmpty(text)) continue;
                var button = new System.Windows.Controls.Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
                button.Click += (_, _) =>
                {
                    result = answer;
                    Close();
                };
                buttons.Children.Add(button);
            }

            var layout = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            layout.Children.Add(new TextBlock { Text = Content?.ToString(), TextWrapping = TextWrapping.Wrap });
            Content = layout;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowDialog();
            return Task.FromResult(result);
        }
    }
}

namespace Wpf.Ui.Markup
{
    public enum ApplicationTheme { Dark, Light }

    /// <summary>The theme's colours and brushes; empty here, so the controls keep WPF's own look.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        public ApplicationTheme Theme { get; set; }
    }

    /// <summary>The controls' styles: here only a plain one for the button, which views base theirs on.</summary>
    public class ControlsDictionary : ResourceDictionary
    {
        public ControlsDictionary() => Add(typeof(Controls.Button), new Style(typeof(Controls.Button)));
    }
}
