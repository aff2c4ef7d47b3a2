/*
 * Edits a banner overlay through a working copy, `_work`, and writes it back into the caller's
 * banner only when the user saves. Stage drags, the position pad, the numeric boxes and the two
 * sliders each update `_work` and then call `Changed`. `Changed` redraws the stage through
 * `GraphicEditing` and rewrites every field from `_work`. The `_showing` flag is raised during
 * that rewrite so the controls' own change handlers ignore values set by code.
 */
using Microsoft.Win32;
using ZenvaTec.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using System;
using System.IO;
using System.Windows;

namespace ZenvaTec.Dialogs;

public partial class BannerEditorDialog : Window, IGraphicEditor
{
    /// <summary>
    /// The caller's banner; it is only written to by `CopyInto` on a successful save, so cancelling
    /// leaves it untouched.
    /// </summary>
    private readonly BannerOverlay _banner;
    private readonly BannerOverlay _work;
    private readonly GraphicEditing _editing;
    /// <summary>
    /// True while `ShowFields` fills the controls; the slider and field handlers return early so
    /// programmatic values are not fed back into `_work`.
    /// </summary>
    private bool _showing;

    /// <summary>
    /// True only after a save made with the go-live button.
    /// </summary>
    public bool GoLive { get; private set; }

    private const string StageHelp = "Arrastra para mover; las esquinas lo agrandan" +
        " (Shift: recuadro libre, Alt: sin imanes). Flechas: 1 px, con Shift 10 px.";

    public BannerEditorDialog(BannerOverlay banner, GraphicEditorContext? context = null)
    {
        InitializeComponent();
        DialogHelper.AutoSize(this, 0.62, 0.72, 860, 520, 1500, 960);
        _banner = banner;
        _work = GraphicEditing.Copy(banner);
        // Any position other than the five the pad offers is replaced with Bottom, so `Pad.Active`
        // always matches one pad cell.
        if (_work.Position != "Top" && _work.Position != "Bottom" && _work.Position != "Left"
            && _work.Position != "Right" && _work.Position != "Center")
            _work.Position = "Bottom";
        _editing = new GraphicEditing(this, Stage, _work, context);
        Loaded += (_, _) =>
        {
            // Runs on Loaded so the backdrop snapshot is taken once the window exists, and fields
            // are re-shown with the stage box now known.
            TxtStageHint.Text = _editing.TakeSnapshot() + " " + StageHelp;
            ShowFields();
        };

        Pad.Add(0, 1, "Top", "Arriba, centrado");
        Pad.Add(1, 0, "Left", "Izquierda (vertical)");
        Pad.Add(1, 1, "Center", "Centro");
        Pad.Add(1, 2, "Right", "Derecha (vertical)");
        Pad.Add(2, 1, "Bottom", "Abajo, centrado");
        Pad.Picked += position =>
        {
            _work.Position = position;
            // Picking an anchor resets the offsets to a default inset pointing inward: Left gives
            // X=96, Right gives X=-96, Top gives Y=54, Bottom gives Y=-54, and the other axis is
            // 0.
            _work.OffsetX = position == "Left" ? 96 : position == "Right" ? -96 : 0;
            _work.OffsetY = position == "Top" ? 54 : position == "Bottom" ? -54 : 0;
            Changed();
        };

        TxtName.Text = banner.Name;
        TxtClient.Text = banner.Client;
        TxtFilePath.Text = banner.FilePath;
        TxtFilePath.TextChanged += (_, _) =>
        {
            // Typed paths only reach `_work` once they name an existing file, so partial text
            // while typing does not change the preview.
            if (File.Exists(TxtFilePath.Text.Trim()))
            {
                _work.FilePath = TxtFilePath.Text.Trim();
                Changed();
            }
        };
        TxtDurationSec.Text = banner.DurationSec.ToString();

        foreach (var box in new[] { TxtOffsetX, TxtOffsetY, TxtWidth, TxtHeight })
            GraphicEditing.OnCommit(box, ApplyFields);

        SldOpacity.Value = banner.Opacity;
        SldOpacity.ValueChanged += (_, _) =>
        {
            if (_showing)
                return;
            _work.Opacity = SldOpacity.Value;
            Changed();
        };
        SldSize.ValueChanged += (_, _) =>
        {
            if (!_showing)
                ScaleTo(SldSize.Value / 100 * 1920);
        };

        Stage.BoxEdited += OnStageEdit;
        ShowFields();
    }

    private void OnStageEdit(StageEdit edit)
    {
        if (edit.Resized)
        {
            _work.Height = Math.Max(10, (int)Math.Round(edit.Box.Height));
            // On a resize the height always follows the box; the width follows only on a free
            // resize or when it is already non-zero, so a width of 0 stays 0.
            if (edit.Free || _work.Width > 0)
                _work.Width = Math.Max(10, (int)Math.Round(edit.Box.Width));
        }
        GraphicsService.PlaceBanner(_work, edit.Box);
        Changed();
    }

    private void ScaleTo(double width)
    {
        // Scales from the drawn box width, not `_work.Width`, which can be 0; with no box drawn
        // nothing changes. Example: box 480 wide, target 960, factor 2, so height 60 becomes 120.
        var current = _editing.Box.IsEmpty ? 0 : _editing.Box.Width;
        if (current <= 0)
            return;
        var factor = width / current;
        _work.Height = Math.Clamp((int)Math.Round(_work.Height * factor), 10, 1080);
        if (_work.Width > 0)
            _work.Width = Math.Clamp((int)Math.Round(_work.Width * factor), 10, 1920);
        Changed();
    }

    private void Changed()
    {
        _editing.Refresh();
        ShowFields();
    }

    private void ShowFields()
    {
        _showing = true;
        Pad.Active = _work.Position;
        LblAnchor.Text = PositionNames.Of(_work.Position) + ". Lo corrido se mide desde ahí.";
        TxtOffsetX.Text = _work.OffsetX.ToString();
        TxtOffsetY.Text = _work.OffsetY.ToString();
        TxtWidth.Text = _work.Width.ToString();
        TxtHeight.Text = _work.Height.ToString();
        // Falls back to `_work.Width` before the stage has a box. The slider value is clamped to
        // its range but the label shows the true percentage.
        var current = _editing.Box.IsEmpty ? _work.Width : _editing.Box.Width;
        SldSize.Value = Math.Clamp(current / 1920 * 100, SldSize.Minimum, SldSize.Maximum);
        LblSize.Text = $"{current / 1920 * 100:0.#} %";
        SldOpacity.Value = _work.Opacity;
        LblOpacity.Text = $"{Math.Round(_work.Opacity * 100)} %";
        _showing = false;
    }

    private void ApplyFields()
    {
        if (_showing)
            return;
        // Each box is parsed within the frame's range and keeps the current value as its fallback;
        // height is kept at 10 or more, while width may be 0.
        _work.OffsetX = GraphicEditing.Int(TxtOffsetX, -1920, 1920, _work.OffsetX);
        _work.OffsetY = GraphicEditing.Int(TxtOffsetY, -1080, 1080, _work.OffsetY);
        _work.Width = GraphicEditing.Int(TxtWidth, 0, 1920, _work.Width);
        _work.Height = GraphicEditing.Int(TxtHeight, 10, 1080, _work.Height);
        Changed();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Imagen del banner",
            Filter = "Imágenes y animaciones|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif;*.apng;*.webm;*.mov|" +
                     "Animados con transparencia|*.gif;*.apng;*.webm;*.mov|Todos|*.*"
        };
        if (File.Exists(TxtFilePath.Text))
            dialog.InitialDirectory = Path.GetDirectoryName(TxtFilePath.Text);
        if (dialog.ShowDialog(this) == true && SafeImage.Accept(this, dialog.FileName))
        {
            TxtFilePath.Text = dialog.FileName;
            if (string.IsNullOrWhiteSpace(TxtName.Text))
                TxtName.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
    }

    private void RefreshBackdrop_Click(object sender, RoutedEventArgs e) =>
        TxtStageHint.Text = _editing.TakeSnapshot() + " " + StageHelp;

    private void GoLive_Click(object sender, RoutedEventArgs e) => Save(goLive: true);
    private void Save_Click(object sender, RoutedEventArgs e) => Save(goLive: false);

    private void Save(bool goLive)
    {
        // Commits any offset or size text not yet committed before validating.
        ApplyFields();
        var timeOk = EditorFields.TryDouble(TxtDurationSec, 0, 24 * 3600.0, out var duration);
        // Checks run in order, and only the first problem found is reported: name, then image
        // file, then a duration of 0 to 86,400 seconds.
        var problem = string.IsNullOrWhiteSpace(TxtName.Text) ? "Escribe un nombre."
            : !SafeImage.Check(TxtFilePath.Text.Trim(), out var imageProblem) ? imageProblem
            : !timeOk ? "El tiempo en pantalla es en segundos (0 = hasta sacarlo)." : null;
        if (problem != null)
        {
            EditorFields.Problem(this, problem, "Revisa el banner");
            return;
        }

        _work.Name = TxtName.Text.Trim();
        _work.Client = TxtClient.Text.Trim();
        _work.FilePath = TxtFilePath.Text.Trim();
        _work.DurationSec = duration;

        // `_work` is copied into the original object rather than replacing it, so the caller's
        // reference sees the edits.
        GraphicEditing.CopyInto(_work, _banner);
        GoLive = goLive;
        DialogResult = true;
    }
}
