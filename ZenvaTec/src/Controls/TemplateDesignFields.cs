/*
 * Edits the Fields list of a TitleTemplate in place: Show builds one bordered row per field, and
 * each row's editors write straight into their TemplateField through closures. Adding or removing
 * a field rebuilds every row. Renaming a key rewrites its "{key}" placeholders and image
 * references across the template's Elements. Removing a field that pieces still use asks first.
 * Changed reports each edit with a tag, so the host can tell label and example edits from
 * structural ones.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using ZenvaTec.Models;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using static ZenvaTec.Helpers.EditorFields;
namespace ZenvaTec.Controls;

/// <summary>
/// Editor de los campos de una plantilla: clave, etiqueta, valor de ejemplo, renglones y tipo.
/// Al renombrar una clave la actualiza en las piezas; al quitar un campo en uso, pregunta antes.
/// </summary>
public sealed class TemplateDesignFields : DockPanel
{
    /// <summary>Cambió algo: «label», «default:» más la clave del campo, o «» para lo demás.</summary>
    public event System.Action<string>? Changed;

    private readonly StackPanel _rows = new();
    /// <summary>
    /// Shared with the caller, not copied: Add, Rename and Remove mutate this template's Fields and
    /// Elements directly.
    /// </summary>
    private TitleTemplate _t = new();

    public TemplateDesignFields()
    {
        var add = new Button
        {
            Content = "Agregar campo", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        add.SetResourceReference(FrameworkElement.StyleProperty, "DialogButtonSecondary");
        add.Click += (_, _) => Add();
        SetDock(add, Dock.Bottom);
        Children.Add(add);
        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Text = "Cada campo se escribe en los textos como {clave}. El valor de ejemplo es el que se ve aquí y en la galería."
        };
        hint.SetResourceReference(FrameworkElement.StyleProperty, "FieldHint");
        SetDock(hint, Dock.Top);
        Children.Add(hint);
        Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    public void Show(TitleTemplate t)
    {
        _t = t;
        _rows.Children.Clear();
        // Rows close over the TemplateField objects themselves, so after the list changes Show
        // must run again to drop rows of removed fields.
        foreach (var f in t.Fields) _rows.Children.Add(Row(f));
    }

    private void Add()
    {
        // Picks the lowest unused number: with campo1 and campo3 present, the new field gets
        // campo2.
        int n = 1;
        while (_t.Fields.Any(f => f.Key == "campo" + n)) n++;
        _t.Fields.Add(new TemplateField { Key = "campo" + n, Label = "Campo " + n, Default = "Texto de ejemplo" });
        Show(_t);
        Changed?.Invoke("");
    }

    private Border Row(TemplateField f)
    {
        var key = Box(f.Key, "Clave (sin espacios: nombre, cargo…)");
        var label = Box(f.Label, "Etiqueta que ve el operador");
        var example = Box(f.Default, "Valor de ejemplo");
        example.AcceptsReturn = f.Multiline;
        example.TextWrapping = TextWrapping.Wrap;
        var lines = new CheckBox { Content = "Varios renglones", IsChecked = f.Multiline, VerticalAlignment = VerticalAlignment.Center };
        var kind = new ComboBox { Width = 100, Margin = new Thickness(8, 0, 0, 0) };
        kind.Items.Add(new ComboBoxItem { Content = "Texto", Tag = "Text" });
        kind.Items.Add(new ComboBoxItem { Content = "Imagen", Tag = "Image" });
        Select(kind, f.Kind);
        AutomationProperties.SetName(kind, "Tipo de campo");
        var del = new Button { Content = "\uE711", ToolTip = "Quitar el campo", Width = 28, Height = 26, VerticalAlignment = VerticalAlignment.Bottom };
        del.SetResourceReference(FrameworkElement.StyleProperty, "IconDangerButton");
        AutomationProperties.SetName(del, "Quitar el campo");

        // The key is validated and renamed only when GraphicEditing.OnCommit calls back, unlike
        // the example box, which writes f.Default on every TextChanged.
        GraphicEditing.OnCommit(key, () => Rename(f, key));
        GraphicEditing.OnCommit(label, () => { if (label.Text != f.Label) { f.Label = label.Text; Changed?.Invoke("label"); } });
        // The tag carries the key as it is at that moment, so after a rename later events name the
        // new key.
        example.TextChanged += (_, _) => { f.Default = example.Text; Changed?.Invoke("default:" + f.Key); };
        // Keeps AcceptsReturn in step with Multiline, so Enter inserts a line break only while the
        // box is checked.
        lines.Checked += (_, _) => { f.Multiline = example.AcceptsReturn = true; Changed?.Invoke(""); };
        lines.Unchecked += (_, _) => { f.Multiline = example.AcceptsReturn = false; Changed?.Invoke(""); };
        kind.SelectionChanged += (_, _) => { f.Kind = Value(kind, "Text"); Changed?.Invoke(""); };
        del.Click += (_, _) => Remove(f);

        var grid = new Grid();
        // Key column, a fixed 6-pixel gap, a label column 1.4 times as wide, and an auto-sized
        // column for the delete button; the key panel stays in the default column 0.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var k = Labeled("Clave", key);
        var l = Labeled("Etiqueta", label);
        Grid.SetColumn(l, 2); Grid.SetColumn(del, 3); del.Margin = new Thickness(4, 0, 0, 0);
        grid.Children.Add(k); grid.Children.Add(l); grid.Children.Add(del);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        bottom.Children.Add(lines);
        bottom.Children.Add(kind);
        var col = new StackPanel();
        col.Children.Add(grid);
        col.Children.Add(Labeled("Valor de ejemplo", example));
        col.Children.Add(bottom);
        var box = new Border { Child = col, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1) };
        box.SetResourceReference(Border.BorderBrushProperty, "PanelBorder");
        box.SetResourceReference(Border.BackgroundProperty, "SurfaceRaised");
        return box;
    }

    private static TextBox Box(string text, string name) { var b = new TextBox { Text = text }; AutomationProperties.SetName(b, name); return b; }

    private static StackPanel Labeled(string title, UIElement field)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = title, FontSize = 11, Margin = new Thickness(0, 4, 0, 2) });
        sp.Children.Add(field);
        return sp;
    }

    private static readonly Regex KeyRx = new("[^a-z0-9_]", RegexOptions.Compiled);

    private void Rename(TemplateField f, TextBox box)
    {
        // Normalizes to lowercase letters, digits and underscores: " Nombre Completo " becomes
        // "nombre_completo", and "Año" becomes "ao" because ñ is stripped.
        string clean = KeyRx.Replace(box.Text.Trim().ToLowerInvariant().Replace(' ', '_'), "");
        // Even with an unchanged key, the box is rewritten to the normalized form, so typing
        // "Nombre" over "nombre" shows "nombre" again.
        if (clean == f.Key) { box.Text = f.Key; return; }
        // An empty result or another field's key is rejected with a message and the box reverts;
        // nothing in the template changes.
        if (clean.Length == 0 || _t.Fields.Any(o => o != f && o.Key == clean))
        {
            Problem(Window.GetWindow(this), clean.Length == 0
                ? "La clave no puede quedar vacía. Usa letras minúsculas, números o guion bajo." : "Ya hay un campo con la clave \"" + clean + "\".", "Revisa el campo");
            box.Text = f.Key; return;
        }
        string old = f.Key;
        f.Key = clean; box.Text = clean;
        // Only exact "{old}" placeholders are rewritten, and image elements pointing at the old
        // key are repointed, so existing pieces keep resolving after the rename.
        foreach (var el in _t.Elements)
        {
            if (!string.IsNullOrEmpty(el.Text)) el.Text = el.Text.Replace("{" + old + "}", "{" + clean + "}");
            if (el.ImageField == old) el.ImageField = clean;
        }
        Changed?.Invoke("");
    }

    private void Remove(TemplateField f)
    {
        // A piece counts once whether it uses the key in its text, its image field or both; null
        // text counts as empty.
        int uses = _t.Elements.Count(e => (e.Text ?? "").Contains("{" + f.Key + "}") || e.ImageField == f.Key);
        // Unused fields go without asking; otherwise any answer other than Yes keeps the field.
        if (uses > 0)
        {
            var w = Window.GetWindow(this);
            if (ThemedMessageBox.Show(w, $"El campo {{{f.Key}}} se usa en {uses} {(uses == 1 ? "pieza" : "piezas")}. Si lo quitas, ahí se verá \"{{{f.Key}}}\" tal cual.\n\n¿Quitarlo igual?", "Quitar campo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
        }
        _t.Fields.Remove(f);
        Show(_t);
        Changed?.Invoke("");
    }
}
