/*
 * Reads and fills form controls so that settings store a combo item's value (its Tag) rather than
 * its visible text. It also parses text boxes into bounded numbers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenvaTec.Helpers;

/// <summary>
/// Lectura común de los controles de formulario: un combo tiene por ítem un
/// valor y una etiqueta. Guardar el texto «Paleta predefinida 1» en ajustes
/// impedía recuperar el valor verdadero al volver a abrir la ventana.
/// </summary>
public static class EditorFields
{
    /// <summary>
    /// Matches on Tag, or on Content when Tag is not a string. With no match the first item is
    /// chosen; an empty combo gets no selection.
    /// </summary>
    public static void Select(ComboBox box, string value)
    {
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (i.Tag as string ?? i.Content as string) == value)
            ?? (box.Items.Count > 0 ? box.Items[0] : null);
    }

    public static string Value(ComboBox box, string fallback)
    {
        // Combos filled through ItemsSource, like the font list, hold plain strings.
        if (box.SelectedItem is not ComboBoxItem item) return box.SelectedItem as string ?? fallback;
        return item.Tag as string ?? item.Content as string ?? fallback;
    }
    public static bool TryInt(TextBox box, int min, int max, out int value)
        => int.TryParse(box.Text.Trim(), out value) && value >= min && value <= max;

    /// <summary>
    /// A comma is read as the decimal point under the invariant culture, so 2,5 yields 2.5. Both
    /// bounds are inclusive.
    /// </summary>
    public static bool TryDouble(TextBox box, double min, double max, out double value)
        => double.TryParse(box.Text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value)
           && value >= min && value <= max;

    public static void FillFonts(ComboBox box, string current)
    {
        var fonts = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A saved font that is not installed is put first, so it stays selectable and is kept on
        // save.
        if (!fonts.Contains(current)) fonts.Insert(0, current);
        box.ItemsSource = fonts;
        box.SelectedItem = current;
    }

    public static string Font(ComboBox box, string fallback) => box.SelectedItem as string ?? fallback;

    public static void Problem(Window owner, string text, string caption)
        => Dialogs.ThemedMessageBox.Show(owner, text, caption,
            MessageBoxButton.OK, MessageBoxImage.Warning);
}
