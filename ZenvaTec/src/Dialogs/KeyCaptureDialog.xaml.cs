using System.Windows;
using System.Windows.Input;
using ZenvaTec.Helpers;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

public partial class KeyCaptureDialog : Window
{
    /// <summary>La tecla elegida ("" = ninguna). Leer solo si DialogResult == true.</summary>
    public string Value { get; private set; }

    /// <summary>
    /// Value starts as the current key, so confirming without pressing anything keeps it.
    /// </summary>
    public KeyCaptureDialog(string padName, string current)
    {
        InitializeComponent();
        Value = current;
        TxtPrompt.Text = $"Presiona la tecla para «{padName}».";
        Show(current);
        PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Without this, Alt combinations would be captured as Key.System and never match a real
        // key.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;    // Alt+G llega como System
        // Escape leaves Value unchanged and is not marked handled.
        if (key == Key.Escape)
            return;
        if (key is Key.Back or Key.Delete)
        {
            Value = string.Empty;                               // sin tecla
        }
        else if (key is Key.H or Key.T)
        {
            // H y T ya tienen función: no pueden ser tecla de pad.
            TxtKey.Text = key == Key.T ? "T es del Ducking" : "H dice la hora";
            // Handled so that the focused button doesn't also react to the reserved key.
            e.Handled = true;
            return;
        }
        else
        {
            string captured = PadKeys.FromKey(key);
            if (captured == null)
                return;                                         // tecla no válida: esperar otra
            Value = captured;
        }
        Show(Value);
        e.Handled = true;
    }

    private void Show(string value) => TxtKey.Text = value.Length == 0 ? "sin tecla" : value;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
