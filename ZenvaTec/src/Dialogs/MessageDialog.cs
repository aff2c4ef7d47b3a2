/*
 * Shows a styled replacement for the standard message box. It builds one button for each choice
 * that the MessageBoxButton value asks for and returns the clicked choice in Result. Result is
 * preset so that closing the window without clicking a button still gives a defined answer.
 */
using System.Windows;
using System.Windows.Input;

namespace ZenvaTec.Dialogs;

public partial class MessageDialog : Window
{
    public MessageBoxResult Result { get; private set; }

    public MessageDialog(string message, string caption, MessageBoxButton buttons,
                         MessageBoxImage image, MessageBoxResult defaultResult)
    {
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(caption) ? "ZenvaTec" : caption;
        TxtMessage.Text = message;
        SetIcon(image);

        // The preset answers are: OK gives OK, YesNo gives No, and OKCancel or YesNoCancel give
        // Cancel.
        Result = buttons switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel
        };

        // Enter is left to the default button, whose Click sets Result. With no default button,
        // closing here yields the preset value above.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !ButtonsPanel.Children.OfType<System.Windows.Controls.Button>().Any(b => b.IsDefault))
                Close();
        };

        // Buttons are added in this order, and AddButton relies on that order when picking a
        // default.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                AddButton("Aceptar", MessageBoxResult.OK, defaultResult);
                break;

            case MessageBoxButton.OKCancel:
                AddButton("Aceptar", MessageBoxResult.OK, defaultResult);
                AddButton("Cancelar", MessageBoxResult.Cancel, defaultResult);
                break;

            case MessageBoxButton.YesNo:
                AddButton("Sí", MessageBoxResult.Yes, defaultResult);
                AddButton("No", MessageBoxResult.No, defaultResult);
                break;

            case MessageBoxButton.YesNoCancel:
                AddButton("Sí", MessageBoxResult.Yes, defaultResult);
                AddButton("No", MessageBoxResult.No, defaultResult);
                AddButton("Cancelar", MessageBoxResult.Cancel, defaultResult);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, MessageBoxResult defaultResult)
    {
        // A button is the default if it matches defaultResult. When defaultResult is None, the
        // first button added becomes the default; for example, with YesNo that is "Sí". If
        // defaultResult matches none of the buttons, there is no default button.
        bool isDefault = defaultResult == result || (defaultResult == MessageBoxResult.None && ButtonsPanel.Children.Count == 0);

        var button = new System.Windows.Controls.Button
        {
            Content = text,
            IsDefault = isDefault,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource(isDefault ? "DialogButtonPrimary" : "DialogButtonSecondary")
        };

        button.Click += (_, _) =>
        {
            Result = result;
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        };

        ButtonsPanel.Children.Add(button);

        // Focus is moved on Loaded, once the button is part of the visual tree.
        if (isDefault)
            Loaded += (_, _) => button.Focus();
    }

    private void SetIcon(MessageBoxImage image)
    {
        // Each icon type picks a glyph and the resource key of its brush. Any other value gives
        // empty strings.
        var (glyph, brushKey) = image switch
        {
            MessageBoxImage.Warning => ("\uE7BA", "WarningBrush"),
            MessageBoxImage.Error => ("\uEA39", "OnAirBrush"),
            MessageBoxImage.Information => ("\uE946", "SelectionBrush"),
            MessageBoxImage.Question => ("\uE9CE", "SelectionBrush"),
            _ => ("", "")
        };

        // With no glyph, TxtIcon is left untouched.
        if (glyph.Length == 0) return;

        TxtIcon.Text = glyph;
        // The foreground is a resource reference, so it follows the brush that the key resolves
        // to.
        TxtIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, brushKey);
        TxtIcon.Visibility = Visibility.Visible;
    }
}
