/*
 * Asks for a name under a prompt and pre-fills and selects the initial text. The name is accepted
 * only when the trimmed text is not empty, has no character that is invalid in a file name, and is
 * at most 60 characters. Escape and Cancel both close with false.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Pide un nombre con una frase de ayuda.
/// </summary>
public partial class NameDialog : Window
{
    /// <summary>Lo que escribió el usuario, recortado.</summary>
    public string Value => TxtName.Text.Trim();

    public NameDialog(string title, string prompt, string initial = "")
    {
        InitializeComponent();
        Title = title;
        TxtPrompt.Text = prompt;
        TxtName.Text = initial;
        Loaded += (_, _) => { TxtName.Focus(); TxtName.SelectAll(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
    }

    private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        => TxtError.Visibility = Visibility.Collapsed;   // se borra el error al volver a escribir

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The rules are checked in order, so only the first failure is shown. For example, "a/b"
        // gets the character message, and a 70-letter valid name gets the length message.
        string error = Value.Length == 0 ? "Escribe un nombre."
                     : Value.Any(c => Path.GetInvalidFileNameChars().Contains(c))
                         ? "El nombre no puede llevar \\ / : * ? \" < > |"
                     : Value.Length > 60 ? "Usa un nombre más corto (hasta 60 letras)."
                     : "";
        if (error.Length > 0)
        {
            TxtError.Text = error;
            TxtError.Visibility = Visibility.Visible;
            return;
        }
        // Setting DialogResult to true closes the window, and the caller then reads Value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
