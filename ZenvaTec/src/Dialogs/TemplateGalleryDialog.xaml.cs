/*
 * A gallery of title templates. It lists templates from the controller's service, builds a text
 * box for each field of the chosen one, and keeps a draft graphic in step with every edit. The
 * draft is drawn into the local sample and sent to the mixer preview. _target is the graphic that
 * saves go to: the one being edited, or null until the first save creates it. Without an edited
 * graphic, choosing a different template resets it. Designing, deleting, importing and brand
 * changes go through TemplatesController, then call Fill to rebuild the list and select a template
 * again. Closing the window clears the draft's preview.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Galería de plantillas de títulos: elegir una, rellenar sus campos y guardarla como gráfico,
/// sacarla al aire o quitarla. Desde aquí también se diseñan, borran e importan plantillas.
/// </summary>
public partial class TemplateGalleryDialog : Window
{
    private readonly TemplatesController _controller;
    /// <summary>The graphic being edited. Opened without one, the first save creates it, and
    /// choosing another template starts a new one.</summary>
    private TemplateGraphic? _target;
    /// <summary>
    /// Fixed at construction. It tells editing apart from creating even after the first save has
    /// set _target.
    /// </summary>
    private readonly bool _editing;
    /// <summary>What the mixer preview shows while the gallery is open: the typed values.</summary>
    private readonly TemplateGraphic _draft;
    /// <summary>
    /// Field key to its box. Values() reads the current texts from here.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new();
    /// <summary>
    /// The template now chosen, or null when there are none.
    /// </summary>
    private TitleTemplate? _template;
    /// <summary>
    /// True while Choose builds the boxes, so setting their text does not call Edited once per
    /// field.
    /// </summary>
    private bool _loading;

    public TemplateGalleryDialog(TemplatesController controller, TemplateGraphic? editing, string? importSource)
    {
        InitializeComponent();
        _controller = controller;
        _target = editing;
        _editing = editing != null;
        // Same id as the edited graphic, so clearing the preview of either clears both.
        _draft = new TemplateGraphic { Id = editing?.Id ?? 0 };
        // An existing graphic's duration, or 0.
        TxtDuration.Text = (editing?.DurationSec ?? 0).ToString(CultureInfo.CurrentCulture);
        // Selects the edited graphic's template, or the first one.
        Fill(editing?.TemplateId);
        // The preview is sent once the window has loaded. An import given at construction runs
        // after that.
        Loaded += async (_, _) =>
        {
            controller.ShowInPreview(_draft);
            if (importSource != null) await Import(importSource);
        };
        // The draft shares the edited graphic's id, so this clears the preview for either.
        Closed += (_, _) => controller.ClearPreview(_draft);
    }

    /// <summary>Rebuilds the list and selects the template with that id (or the first).</summary>
    private void Fill(string? select)
    {
        // The list is rebuilt from scratch, with a 128×72 thumbnail per template.
        LstTemplates.Items.Clear();
        ListBoxItem? chosen = null;
        foreach (var t in _controller.Service.All())
        {
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = t.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Built-in is checked first, then XAML (vMix). Anything else is marked as the user's
            // own.
            var kind = new TextBlock { Text = t.Category + (t.BuiltIn ? " · incluida" : t.IsXaml ? " · vMix" : " · propia") };
            kind.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
            text.Children.Add(kind);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new Image { Source = TemplateThumbnails.Get(t, _controller.Brand, null), Width = 128, Height = 72 });
            row.Children.Add(text);
            var item = new ListBoxItem { Content = row, Tag = t };
            LstTemplates.Items.Add(item);
            // The first case-insensitive id match wins. A null id matches nothing.
            if (chosen == null && string.Equals(t.Id, select, StringComparison.OrdinalIgnoreCase)) chosen = item;
        }
        // Without a match, the first template is selected.
        LstTemplates.SelectedItem = chosen ?? (LstTemplates.Items.Count > 0 ? LstTemplates.Items[0] : null);
        // An empty list selects nothing, so Choose(null) is called directly to clear the fields
        // and turn off the buttons.
        if (LstTemplates.SelectedItem != null) LstTemplates.ScrollIntoView(LstTemplates.SelectedItem);
        else Choose(null);
    }

    private void Templates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Choose((LstTemplates.SelectedItem as ListBoxItem)?.Tag as TitleTemplate);

    /// <summary>Shows the fields of the chosen template, with the edited graphic's values or the defaults.</summary>
    private void Choose(TitleTemplate? t)
    {
        // Without a graphic to edit, another template means another graphic.
        if (!_editing && _template != null && t != null
            && !string.Equals(_template.Id, t.Id, StringComparison.OrdinalIgnoreCase)) _target = null;
        // Setting _template before the boxes are built lets Edited use the new template.
        _template = t;
        _loading = true;
        FieldsPanel.Children.Clear();
        _fields.Clear();
        TxtTemplate.Text = t?.Name ?? "No hay plantillas";
        TxtCategory.Text = t?.Category ?? "";
        // The saved values are used only when the target graphic belongs to this template.
        // Otherwise each box shows the field's default.
        var values = _target != null && t != null
            && string.Equals(_target.TemplateId, t.Id, StringComparison.OrdinalIgnoreCase) ? _target.Values : null;
        // A null template gives no fields.
        foreach (var f in t?.Fields ?? [])
        {
            // The label falls back to the field key.
            FieldsPanel.Children.Add(new TextBlock { Text = f.Label.Length > 0 ? f.Label : f.Key });
            var box = new TextBox
            {
                Text = values != null && values.TryGetValue(f.Key, out var v) ? v : f.Default,
                AcceptsReturn = f.Multiline,
                MinHeight = f.Multiline ? 60 : 0,
                TextWrapping = f.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            };
            box.TextChanged += Value_Changed;
            // A later field with the same key replaces the earlier box here.
            _fields[f.Key] = box;
            // Image fields get a browse button docked on the right. It is added first, so the text
            // box fills the rest of the line.
            if (f.Kind == "Image")
            {
                var browse = new Button { Content = "…", Width = 32, Margin = new Thickness(4, 0, 0, 0) };
                browse.Click += (_, _) => BrowseImage(box);
                var line = new DockPanel { Margin = new Thickness(0, 2, 0, 8) };
                DockPanel.SetDock(browse, Dock.Right);
                line.Children.Add(browse);
                line.Children.Add(box);
                FieldsPanel.Children.Add(line);
            }
            else
            {
                box.Margin = new Thickness(0, 2, 0, 8);
                FieldsPanel.Children.Add(box);
            }
        }
        _loading = false;
        // Designing is off for XAML templates and deleting is off for built-in ones. Saving and
        // going live need a template.
        BtnDesign.IsEnabled = t is { IsXaml: false };
        BtnDelete.IsEnabled = t is { BuiltIn: false };
        BtnSave.IsEnabled = BtnGoLive.IsEnabled = t != null;
        // Runs once, after every box exists.
        Edited();
    }

    private void BrowseImage(TextBox box)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Imagen del campo",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|Todos|*.*",
        };
        // Writing the path into the box fires TextChanged, so the draft and the preview update.
        if (dlg.ShowDialog(this) == true) box.Text = dlg.FileName;
    }

    private void Value_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_loading) Edited();
    }

    private Dictionary<string, string> Values() => _fields.ToDictionary(f => f.Key, f => f.Value.Text);

    /// <summary>
    /// Accepts 0 to 86400 seconds (one day). Anything invalid counts as 0.
    /// </summary>
    private double Duration() => EditorFields.TryDouble(TxtDuration, 0, 86400, out var d) ? d : 0;

    /// <summary>The draft follows every edit: the sample here and the mixer preview.</summary>
    private void Edited()
    {
        // Take off needs a graphic that has been saved or was being edited.
        BtnTakeOff.IsEnabled = _target != null;
        // With no template, only the sample is cleared. The draft and the preview stay as they
        // were.
        if (_template == null) { Sample.Child = null; return; }
        var values = Values();
        _draft.TemplateId = _template.Id;
        _draft.Values = values;
        _draft.DurationSec = Duration();
        _draft.Name = TemplatesController.NameFor(_template, values);
        // The visual is laid out at 1920×1080 on the thumbnail backdrop.
        Sample.Child = new Border
        {
            Width = 1920, Height = 1080, Background = TemplateThumbnails.Backdrop,
            Child = _controller.Graphics.BuildTemplateVisual(_draft),
        };
        _controller.PreviewEdited(_draft);
    }

    /// <summary>Saves the values into the graphic (created on the first save); null when not allowed.</summary>
    private TemplateGraphic? SaveCurrent()
    {
        // Without a template, or when the controller returns null, _target and the status stay as
        // they were.
        if (_template == null) return null;
        var saved = _controller.Save(this, _template, Values(), Duration(), _target);
        if (saved == null) return null;
        // Later saves update this graphic instead of creating another.
        _target = saved;
        Status($"Guardado: «{saved.Name}»");
        BtnTakeOff.IsEnabled = true;
        return saved;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent();

    private void GoLive_Click(object sender, RoutedEventArgs e)
    {
        // A graphic goes live only after a successful save, so it carries the values typed here.
        if (SaveCurrent() is { } graphic) _controller.GoLive(graphic);
    }

    private void TakeOff_Click(object sender, RoutedEventArgs e)
    {
        if (_target != null) _controller.TakeOff(_target);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // When a new template is designed, the list is rebuilt with it selected.
        if (_controller.Design(this, new TitleTemplate { Name = "Nueva plantilla" }) is { } made) Fill(made.Id);
    }

    private void Design_Click(object sender, RoutedEventArgs e)
    {
        if (_template != null && _controller.Design(this, _template) is { } saved) Fill(saved.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // After a delete, Fill(null) selects the first template.
        if (_template != null && _controller.DeleteTemplate(this, _template)) Fill(null);
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // file: false is passed to the controller when it asks for the source.
        var source = _controller.ChooseVmixSource(this, file: false);
        if (source != null) await Import(source);
    }

    private async Task Import(string source)
    {
        // The window is disabled during the import. The finally block turns it back on even when
        // the import throws.
        IsEnabled = false;
        Status("Importando títulos de vMix…");
        // Progress is created on the UI thread, so its reports update the status text there.
        var progress = new Progress<(int Done, int Total)>(p => Status($"Importando títulos de vMix: {p.Done} de {p.Total}"));
        try
        {
            var report = await _controller.ImportVmixAsync(this, source, progress);
            Status(report == null ? "No se importó ningún título." : $"Se importaron {report.Imported.Count} de {report.Total}.");
            // Selects the first imported template, or keeps the current one when nothing was
            // imported.
            Fill(report?.Imported.FirstOrDefault()?.Id ?? _template?.Id);
        }
        finally { IsEnabled = true; }
    }

    private void Brand_Click(object sender, RoutedEventArgs e)
    {
        // A brand change redraws the thumbnails, keeping the same template selected.
        if (_controller.EditBrand(this)) Fill(_template?.Id);
    }

    private void Status(string text)
    {
        // The status line stays hidden until the first message.
        TxtStatus.Text = text;
        TxtStatus.Visibility = Visibility.Visible;
    }
}
