/*
 * Edits a working copy of a CGText title and writes it back to the original only when a save
 * passes validation. Each control handler updates the copy, and Changed then redraws the stage
 * preview and refreshes the position fields. The _showing flag stops handlers from writing back
 * into the copy while code is setting the controls. Stage drags come in through BoxEdited. Save
 * applies any pending field text, validates, copies the result into the original, records GoLive
 * and closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenvaTec.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>
/// CG/title editor. The stage on the left shows a snapshot of what is playing on the
/// PROGRAM; the title can be dragged into place and its width changed there.
/// </summary>
public partial class CGEditorDialog : Window, IGraphicEditor
{
    /// <summary>
    /// Not modified until Save copies _work into it, so a cancelled dialog leaves the caller's
    /// title as it was.
    /// </summary>
    readonly CGText _cg;   // the original (written on save)
    readonly CGText _work; // what is being edited (preview material)
    readonly GraphicEditing _editing;
    /// <summary>
    /// True while code is filling controls from _work, so their change handlers neither write back
    /// nor start another Changed cycle.
    /// </summary>
    bool _showing;

    const string StageHelp =
        "Arrastra para mover; las esquinas cambian el ancho (Alt: sin imanes). Flechas: 1 px, con Shift 10 px.";

    public bool GoLive { get; private set; }

    public CGEditorDialog(CGText cg, GraphicEditorContext? context = null)
    {
        InitializeComponent();
        DialogHelper.AutoSize(this, widthFraction: 0.62, heightFraction: 0.75, minWidth: 860, minHeight: 540, 1500, 980);

        _cg = cg;
        _work = GraphicEditing.Copy(cg);
        _editing = new GraphicEditing(this, Stage, _work, context);
        // The backdrop snapshot is taken once the window has loaded, and its returned message is
        // placed in front of the stage help text.
        Loaded += (_, _) =>
        {
            TxtStageHint.Text = _editing.TakeSnapshot() + " " + StageHelp;
            ShowFields();
        };

        // Template buttons, built from the shared catalog
        foreach (var (name, apply) in TitleTemplates.All)
        {
            var b = new Button { Content = name, Margin = new Thickness(0, 0, 6, 6) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "DialogButtonSecondary");
            // Templates change _work directly, so LoadColors brings the color controls back in
            // line before Changed redraws the preview.
            b.Click += (_, _) => { apply(_work); LoadColors(); Changed(); };
            Templates.Children.Add(b);
        }

        TxtName.Text = cg.Name;
        TxtContent.Text = cg.Content;
        TxtContent.TextChanged += (_, _) => { _work.Content = TxtContent.Text; Changed(); };

        // Font + style.
        EditorFields.FillFonts(CboFontFamily, cg.FontFamily);
        CboFontFamily.SelectionChanged += (_, _) =>
        {
            _work.FontFamily = EditorFields.Font(CboFontFamily, "Segoe UI");
            Changed();
        };
        // Only the exact string "Bold" ticks the box; any other weight shows as unchecked.
        ChkBold.IsChecked = cg.FontWeight == "Bold";
        ChkBold.Checked += (_, _) => { _work.FontWeight = "Bold"; Changed(); };
        ChkBold.Unchecked += (_, _) => { _work.FontWeight = "Normal"; Changed(); };
        SldFontSize.ValueChanged += (_, _) =>
        {
            // ShowFields sets the slider to a clamped size, so without this guard a font size
            // outside the slider's range would be overwritten by the clamped value.
            if (_showing) return;
            _work.FontSize = Math.Round(SldFontSize.Value);
            Changed();
        };

        TxtDurationSec.Text = cg.DurationSec.ToString();
        TxtAnimationMs.Text = cg.AnimationMs.ToString();

        LoadColors();
        // Font color is always stored opaque, as #RRGGBB.
        ClrFont.Changed += () => { if (!_showing && ClrFont.Rgb is { } rgb) { _work.FontColor = Hex(rgb, 255); Changed(); } };
        // Background: RGB plus its own opacity.
        ClrBackground.Changed += BackgroundChanged;
        SldBackOpacity.ValueChanged += (_, _) => BackgroundChanged();

        // Position and size. The vertical margin is measured from the bottom (Upper: from the top).
        foreach (var box in new[] { TxtFontSize, TxtMarginLeft, TxtMarginBottom, TxtBoxWidth })
            GraphicEditing.OnCommit(box, ApplyFields);
        Stage.BoxEdited += OnStageEdit;
        ShowFields();
    }

    void LoadColors()
    {
        _showing = true;
        if (ColorBox.TryParse(_work.FontColor, out var f)) ClrFont.Set(f);
        if (ColorBox.TryParse(_work.BackgroundColor, out var b))
        {
            ClrBackground.Set(b);
            // Alpha becomes a percentage, for example A=128 gives 128/255*100 = 50.2, shown as 50.
            SldBackOpacity.Value = Math.Round(b.A / 255.0 * 100);
        }
        LblBackOpacity.Text = $"{SldBackOpacity.Value:0} %";
        _showing = false;
    }

    void BackgroundChanged()
    {
        LblBackOpacity.Text = $"{SldBackOpacity.Value:0} %";
        // The label is updated even during loading so that it shows the loaded opacity; an
        // unparsable color (Rgb null) leaves _work unchanged.
        if (_showing || ClrBackground.Rgb is not { } rgb) return;
        // Percent back to alpha: 50 gives 127.5, which Math.Round's default to-even rounding turns
        // into 128.
        _work.BackgroundColor = Hex(rgb, (byte)Math.Round(SldBackOpacity.Value / 100 * 255));
        Changed();
    }

    /// <summary>
    /// Opaque colors drop the alpha pair, so red at alpha 128 becomes "#80FF0000" but at 255
    /// becomes "#FF0000".
    /// </summary>
    static string Hex(Color c, byte alpha) =>
        alpha == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{alpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    void OnStageEdit(StageEdit e)
    {
        // Width changes only on a resize and is clamped to 40–1920, so a 12.6 px drag gives 40.
        if (e.Resized)
            _work.Width = Math.Clamp((int)Math.Round(e.Box.Width), 40, 1920);
        // The drop point decides the vertical anchor.
        GraphicsService.PlaceTitle(_work, e.Box);
        Changed();
    }

    void Changed()
    {
        // The preview refreshes first, then the fields show the values that drag or typing
        // produced.
        _editing.Refresh();
        ShowFields();
    }

    void ShowFields()
    {
        _showing = true;
        // Any Position value not listed here falls through to the top-left text.
        LblAnchor.Text = _work.Position switch
        {
            "LowerThird" => "Abajo (zócalo): se mide desde la izquierda y desde abajo.",
            "Upper" => "Arriba: se mide desde la izquierda y desde arriba.",
            "Center" => "Centrado (si lo arrastras, queda arriba o abajo según donde lo sueltes).",
            _ => "Arriba a la izquierda."
        };
        LblMarginBottom.Text = _work.Position == "Upper" ? "Arriba (px)" : "Abajo (px)";
        TxtMarginLeft.Text = _work.MarginLeft.ToString();
        TxtMarginBottom.Text = _work.MarginBottom.ToString();
        TxtBoxWidth.Text = _work.Width.ToString();
        TxtFontSize.Text = _work.FontSize.ToString();
        // Only the slider is clamped to its range; the text box keeps the real size.
        SldFontSize.Value = Math.Clamp(_work.FontSize, SldFontSize.Minimum, SldFontSize.Maximum);
        _showing = false;
    }

    void ApplyFields()
    {
        // Skips commits raised while ShowFields is writing the boxes. Note that typed width may go
        // down to 0, whereas stage resizes stop at 40.
        if (_showing) return;
        _work.MarginLeft = GraphicEditing.Int(TxtMarginLeft, 0, 1920, _work.MarginLeft);
        _work.MarginBottom = GraphicEditing.Int(TxtMarginBottom, 0, 1080, _work.MarginBottom);
        _work.Width = GraphicEditing.Int(TxtBoxWidth, 0, 1920, _work.Width);
        _work.FontSize = GraphicEditing.Number(TxtFontSize, 8, 300, _work.FontSize);
        Changed();
    }

    // insert tags at the caret and return the focus to the text
    void Insert_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons carrying a string Tag insert anything; the caret moves past the inserted
        // tag.
        if (sender is not Button { Tag: string tag }) return;
        var i = TxtContent.CaretIndex;
        TxtContent.Text = TxtContent.Text.Insert(i, tag);
        TxtContent.CaretIndex = i + tag.Length;
        TxtContent.Focus();
    }

    void RefreshBackdrop_Click(object sender, RoutedEventArgs e) =>
        TxtStageHint.Text = _editing.TakeSnapshot() + " " + StageHelp;

    void GoLive_Click(object sender, RoutedEventArgs e) => Save(goLive: true);
    void Save_Click(object sender, RoutedEventArgs e) => Save(goLive: false);

    void Save(bool goLive)
    {
        // Applying first means position text typed without a commit is included in what gets
        // saved.
        ApplyFields();
        var valid = EditorFields.TryDouble(TxtDurationSec, 0, 86400, out var duration);
        var validFade = EditorFields.TryInt(TxtAnimationMs, 0, 10000, out var fade);
        // Checks run in order and only the first failing one is reported; duration and fade come
        // from the TryDouble/TryInt results above.
        var problem =
            string.IsNullOrWhiteSpace(TxtName.Text) ? "Escribe un nombre." :
            string.IsNullOrWhiteSpace(TxtContent.Text) ? "Escribe el texto del título." :
            !ClrFont.Rgb.HasValue || !ClrBackground.Rgb.HasValue ? "Un código de color no es válido: usa #RRGGBB (por ejemplo #FFFFFF) o elige una muestra." :
            !valid ? "El tiempo en pantalla es en segundos (0 = hasta sacarlo)." :
            !validFade ? "Fade: de 0 a 10000 ms." :
            null;
        if (problem != null) { EditorFields.Problem(this, problem, "Revisa el título"); return; }

        // Trimming happens only here, so the preview may have shown untrimmed text.
        _work.Name = TxtName.Text.Trim();
        _work.Content = TxtContent.Text.Trim();
        _work.DurationSec = duration;
        _work.AnimationMs = fade;
        // GoLive is set before DialogResult because setting DialogResult closes the dialog, and
        // the caller then reads GoLive.
        GraphicEditing.CopyInto(_work, _cg);
        GoLive = goLive;
        DialogResult = true;
    }
}
