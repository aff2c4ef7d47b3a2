/*
 * Edits a logo overlay through a working object, _work, and writes the result back to the caller's
 * logo only when the user saves. The position pad, the text boxes, the two sliders and drags on
 * the stage each update _work and then call Changed. Changed redraws the stage preview through
 * GraphicEditing and rewrites every field with ShowFields. While ShowFields runs, the _showing
 * flag makes the slider and field handlers ignore the values it sets, so those values do not feed
 * back into _work. Save checks the name and the image, copies _work into the original logo, and
 * records whether the user chose to go live.
 */
using Microsoft.Win32;
using ZenvaTec.Controls;
using ZenvaTec.Models;
using ZenvaTec.Services;
using System.Windows;

namespace ZenvaTec.Dialogs;

public partial class LogoEditorDialog : Window, IGraphicEditor
{
    /// <summary>
    /// The logo passed in by the caller; it is written only by CopyInto in Save.
    /// </summary>
    private readonly LogoOverlay _logo;
    /// <summary>
    /// The object that receives every edit; the preview and all fields are drawn from it.
    /// </summary>
    private readonly LogoOverlay _work;
    private readonly GraphicEditing? _editing;
    /// <summary>
    /// Set while ShowFields fills the controls, so the value-changed handlers do not treat those
    /// programmatic values as user edits.
    /// </summary>
    private bool _showing;

    private const string StageHelp = "Arrastra para mover; las esquinas lo agrandan " +
        "(Shift: libre, Alt: sin imanes). Flechas: 1 px, con Shift 10 px.";

    /// <summary>True when the user chose to send the logo to air.</summary>
    public bool GoLive { get; private set; }

    public LogoEditorDialog(LogoOverlay logo, GraphicEditorContext? context = null)
    {
        InitializeComponent();
        Helpers.DialogHelper.AutoSize(this, 0.62, 0.72, 860, 520, 1500, 960);
        _logo = logo;
        _work = GraphicEditing.Copy(logo);
        _editing = new GraphicEditing(this, Stage, _work, context);

        // The stage snapshot is taken once the window has loaded, and its text is put before the
        // stage help in the hint line.
        Loaded += (_, _) =>
        {
            TxtStageHint.Text = _editing.TakeSnapshot() + " " + StageHelp;
            ShowFields();
        };

        Pad.Add(0, 0, "TopLeft", "Arriba a la izquierda");
        Pad.Add(0, 2, "TopRight", "Arriba a la derecha");
        Pad.Add(1, 1, "Center", "Centro");
        Pad.Add(2, 0, "BottomLeft", "Abajo a la izquierda");
        Pad.Add(2, 2, "BottomRight", "Abajo a la derecha");
        // Picking a corner puts the logo 96 px from the sides and 54 px from the top or bottom.
        // That is 5% of 1920 and of 1080. Picking the centre resets both offsets to 0.
        Pad.Picked += position =>
        {
            _work.Position = position;
            _work.OffsetX = position == "Center" ? 0 : 96;
            _work.OffsetY = position == "Center" ? 0 : 54;
            Changed();
        };

        TxtName.Text = logo.Name;
        TxtFile.Text = logo.FilePath;
        TxtFile.TextChanged += (_, _) =>
        {
            // Only an existing path is applied, so a half-typed path leaves the preview alone.
            // Save still reads and checks the raw text.
            if (File.Exists(TxtFile.Text.Trim()))
            {
                _work.FilePath = TxtFile.Text.Trim();
                Changed();
            }
        };

        foreach (var box in new[] { TxtOffsetX, TxtOffsetY, TxtWidth, TxtHeight, TxtZIndex })
            GraphicEditing.OnCommit(box, ApplyFields);

        SldOpacity.Value = logo.Opacity;
        SldOpacity.ValueChanged += (_, _) =>
        {
            if (_showing) return;
            _work.Opacity = SldOpacity.Value;
            Changed();
        };
        SldSize.ValueChanged += (_, _) =>
        {
            // The slider is a percentage of a 1920-pixel width. For example, 25 becomes a 480 px
            // target width.
            if (!_showing) ScaleTo(SldSize.Value / 100 * 1920);
        };
        Stage.BoxEdited += OnStageEdit;
        // ShowFields runs here before the window loads. At that point the stage box may still be
        // empty, so the size slider reads from _work.Width.
        ShowFields();
    }

    private void OnStageEdit(StageEdit edit)
    {
        if (edit.Resized)
        {
            // Stage resizes never give a width below 10 px. A height of 0 means no height is set;
            // the existing comment says proportions are then kept.
            _work.Width = Math.Max(10, (int)Math.Round(edit.Box.Width));
            // Keep the picture proportions unless the resize is free or a height is already set.
            _work.Height = edit.Free || _work.Height > 0
                ? Math.Max(1, (int)Math.Round(edit.Box.Height))
                : 0;
        }
        GraphicsService.PlaceLogo(_work, edit.Box);
        Changed();
    }

    /// <summary>Scale the logo keeping its proportions.</summary>
    private void ScaleTo(double width)
    {
        // k is the ratio of the new width to the current one. For example, a 400 px box scaled to
        // 480 gives k = 1.2, and a set height of 200 becomes 240. A height of 0 stays 0.
        double current = _editing!.Box.IsEmpty ? Math.Max(1, _work.Width) : _editing.Box.Width;
        double k = width / Math.Max(1.0, current);
        _work.Width = Math.Clamp((int)Math.Round(width), 10, 1920);
        if (_work.Height > 0)
            _work.Height = Math.Clamp((int)Math.Round(_work.Height * k), 1, 1080);
        Changed();
    }

    private void Changed()
    {
        _editing!.Refresh();
        ShowFields();
    }

    private void ShowFields()
    {
        _showing = true;
        Pad.Active = _work.Position;
        bool centered = _work.Position == "Center";
        LblOffsetX.Text = centered ? "Corrido a lo ancho (px)" : "Al borde, lados (px)";
        LblOffsetY.Text = centered ? "Corrido a lo alto (px)" : "Arriba o abajo (px)";
        LblAnchor.Text = Services.PositionNames.Of(_work.Position) + ".";
        TxtOffsetX.Text = _work.OffsetX.ToString();
        TxtOffsetY.Text = _work.OffsetY.ToString();
        TxtWidth.Text = _work.Width.ToString();
        TxtHeight.Text = _work.Height.ToString();
        TxtZIndex.Text = _work.ZIndex.ToString();
        // The size shown prefers the drawn box width over the stored width. For example, 480 px
        // shows as "25 %". The clamp keeps the value inside the slider's range.
        double shown = _editing!.Box.IsEmpty ? _work.Width : _editing.Box.Width;
        SldSize.Value = Math.Clamp(shown / 1920 * 100,
            SldSize.Minimum, SldSize.Maximum);
        LblSize.Text = $"{shown / 1920 * 100:0.#} %";
        SldOpacity.Value = _work.Opacity;
        LblOpacity.Text = $"{Math.Round(_work.Opacity * 100)} %";
        _showing = false;
    }

    private void ApplyFields()
    {
        // Committing a text box while ShowFields is filling the fields does not write anything
        // back.
        if (_showing) return;
        bool centered = _work.Position == "Center";
        // Negative offsets are allowed only when centred, because there they shift the logo either
        // way from the middle. Corner offsets range from 0 to 1920 for X and 0 to 1080 for Y.
        _work.OffsetX = GraphicEditing.Int(TxtOffsetX, centered ? -1920 : 0,
            1920, _work.OffsetX);
        _work.OffsetY = GraphicEditing.Int(TxtOffsetY, centered ? -1080 : 0,
            1080, _work.OffsetY);
        _work.Width = GraphicEditing.Int(TxtWidth, 10, 1920, _work.Width);
        _work.Height = GraphicEditing.Int(TxtHeight, 0, 1080, _work.Height);
        _work.ZIndex = GraphicEditing.Int(TxtZIndex, 1, 999, _work.ZIndex);
        Changed();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Imagen del logo",
            Filter = "Imágenes y animaciones|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif;*.apng;*.webm;*.mov"
                   + "|Animados con transparencia|*.gif;*.apng;*.webm;*.mov|Todos|*.*"
        };
        if (File.Exists(TxtFile.Text))
            dlg.InitialDirectory = Path.GetDirectoryName(TxtFile.Text);
        // Setting TxtFile.Text fires its TextChanged handler, which applies the path to _work and
        // refreshes the preview.
        if (dlg.ShowDialog(this) == true && Helpers.SafeImage.Accept(this, dlg.FileName))
            TxtFile.Text = dlg.FileName;
    }

    private void RefreshBackdrop_Click(object sender, RoutedEventArgs e)
    {
        TxtStageHint.Text = _editing!.TakeSnapshot() + " " + StageHelp;
    }

    // ── Save ─────────────────────────────────────────────────────────────────

    private void GoLive_Click(object sender, RoutedEventArgs e) => Save(goLive: true);
    private void Save_Click(object sender, RoutedEventArgs e) => Save(goLive: false);

    private void Save(bool goLive)
    {
        // Values typed into boxes that were not yet committed are applied first, so they are
        // included in what gets saved.
        ApplyFields();
        string? problem = null;
        if (string.IsNullOrWhiteSpace(TxtName.Text))
            problem = "Escribe un nombre.";
        else if (!Helpers.SafeImage.Check(TxtFile.Text.Trim(), out var imageProblem))
            problem = imageProblem;
        if (problem != null)
        {
            Helpers.EditorFields.Problem(this, problem, "Revisa el logo");
            return;
        }

        _work.Name = TxtName.Text.Trim();
        _work.FilePath = TxtFile.Text.Trim();
        // Setting DialogResult to true closes the dialog, and the caller can then read GoLive.
        GraphicEditing.CopyInto(_work, _logo);
        GoLive = goLive;
        DialogResult = true;
    }
}
