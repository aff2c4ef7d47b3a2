/*
 * Shows the editable properties of one selected template piece and writes each edit back into that
 * piece, then raises Changed with a key naming what changed. Show loads the controls from the
 * model while _showing is true, so that the change events those assignments fire do not write
 * back. Every handler returns early when _showing is set or nothing is selected. Numeric boxes
 * apply only when committed through GraphicEditing.OnCommit. They are clamped and redisplayed
 * first. Opacity and the common box raise Changed with true, while the other edits go through
 * Rebuild with false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Controls;

/// <summary>
/// Panel "Propiedades" del diseñador de titulares. Es mutuamente exclusivo: solo muestra lo que
/// la pieza seleccionada soporta, así no aparece relleno en un titulador ni
/// tipografía en un logo. Reutiliza el mismo selector de color que el resto de la app.
///
/// Cada cambio avisa con un evento y el editor reconstruye el titular,
/// así lo que se ve en la tarjeta es lo que se emitirá.
/// </summary>
public partial class TemplateDesignProps : UserControl
{
    /// <summary>
    /// Template whose Fields feed the image-field combo and the insert-field menu.
    /// </summary>
    TitleTemplate _t = new();
    BrandTheme _theme = new();
    /// <summary>
    /// Null means no piece is selected, and every handler then does nothing.
    /// </summary>
    TemplateElement? _e;
    /// <summary>
    /// True while controls are being filled from the model, so their own change events are ignored.
    /// </summary>
    bool _showing;

    /// <summary>Una propiedad de la pieza cambió. El último valor indica que no rehaga el titular (caliente).</summary>
    public event Action<TemplateElement, string, bool>? Changed;

    public TemplateDesignProps()
    {
        InitializeComponent();

        foreach (TextBox box in new[] { TxtX, TxtY, TxtW, TxtH, TxtZ, TxtDelay })
            GraphicEditing.OnCommit(box, ApplyCommon);

        SldOpacity.ValueChanged += (_, _) =>
        {
            LblOpacity.Text = $"{SldOpacity.Value:0} %";
            // The label follows the slider even while loading; only the write-back is guarded.
            if (_showing || _e is null) return;
            // The 0–100 slider maps to a 0–1 opacity rounded to whole percent, e.g. 57.4 becomes
            // 57 and then 0.57.
            _e.Opacity = Math.Round(SldOpacity.Value) / 100;
            Changed?.Invoke(_e, "opacity", true);
        };

        HookRect();
        HookImage();
        HookText();

        // Starts with no piece, so only the hint label is visible.
        Show(null, _t, _theme);
    }

    // ---------------------------------------------------- Montar los campos según la pieza

    public void Show(TemplateElement? e, TitleTemplate t, BrandTheme theme, int many = 0)
    {
        _e = e;
        _t = t;
        // The theme is pushed to the four colour pickers only when a different theme object
        // arrives; passing the same reference skips it.
        if (!ReferenceEquals(theme, _theme))
        {
            _theme = theme;
            foreach (var ch in new[] { ClrFill, ClrFill2, ClrStroke, ClrText })
                ch.SetTheme(theme);
        }

        // The multi-selection text is used only for more than one piece, and the label is visible
        // only when e is null.
        LblNone.Text = many > 1
            ? $"{many} piezas elegidas: muévelas juntas en el lienzo o usa alinear y distribuir de la barra de arriba."
            : "Elige una pieza en el lienzo o en las capas, o agrega una con la barra de arriba.";
        LblNone.Visibility = e is null ? Visibility.Visible : Visibility.Collapsed;
        PnlCommon.Visibility = e is null ? Visibility.Collapsed : Visibility.Visible;
        // Panels match Kind exactly, so an unknown kind shows only the common panel.
        PnlRect.Visibility = e?.Kind == "Rect" ? Visibility.Visible : Visibility.Collapsed;
        PnlImage.Visibility = e?.Kind == "Image" ? Visibility.Visible : Visibility.Collapsed;
        PnlText.Visibility = e?.Kind == "Text" ? Visibility.Visible : Visibility.Collapsed;

        if (e is null) return;
        _showing = true;

        // Any kind other than Text or Image is labelled as a rectangle.
        LblKind.Text = (e.Kind == "Text" ? "Texto" : e.Kind == "Image" ? "Imagen" : "Rectángulo")
                       + (string.IsNullOrWhiteSpace(e.Name) ? "" : " · " + e.Name);
        ShowPosition();
        // Opacity is clamped to 0–1 before conversion, so 1.3 displays as 100.
        SldOpacity.Value = Math.Round(Math.Clamp(e.Opacity, 0, 1) * 100);
        LblOpacity.Text = $"{SldOpacity.Value:0} %";
        TxtZ.Text = e.Z.ToString();
        TxtDelay.Text = e.DelayMs.ToString();

        switch (e.Kind)
        {
            case "Rect": ShowRect(e); break;
            case "Image": ShowImage(e); break;
            case "Text": ShowText(e); break;
        }

        _showing = false;
    }

    /// <summary>
    /// Saves and restores _showing rather than clearing it, so it can run inside Show without
    /// ending the guard early.
    /// </summary>
    public void ShowPosition()
    {
        if (_e is null) return;
        bool wasShowing = _showing;
        _showing = true;
        TxtX.Text = Round(_e.X);
        TxtY.Text = Round(_e.Y);
        TxtW.Text = Round(_e.W);
        TxtH.Text = Round(_e.H);
        _showing = wasShowing;
    }

    /// <summary>
    /// Display only: 12.6 shows as "13", while the model keeps its fraction until the box is
    /// committed.
    /// </summary>
    static string Round(double v) => Math.Round(v).ToString();

    void ApplyCommon()
    {
        if (_showing || _e is null) return;
        var e = _e;
        // Each box is clamped to its range, with the piece's current value passed as the last
        // argument.
        double x = Dialogs.GraphicEditing.Number(TxtX, -4000, 6000, e.X);
        double y = Dialogs.GraphicEditing.Number(TxtY, -4000, 6000, e.Y);
        double w = Dialogs.GraphicEditing.Number(TxtW, 1, 8000, e.W);
        double h = Dialogs.GraphicEditing.Number(TxtH, 1, 8000, e.H);
        int z = Dialogs.GraphicEditing.Int(TxtZ, -1000, 1000, e.Z);
        int delay = Dialogs.GraphicEditing.Int(TxtDelay, 0, 10000, e.DelayMs);
        // A Z change reports "z" even if the box moved too, so layer order can be handled first.
        bool orderChanged = z != e.Z;

        // With nothing changed, the boxes are rewritten from the model to drop whatever was typed.
        if (x == e.X && y == e.Y && w == e.W && h == e.H && !orderChanged && delay == e.DelayMs)
        {
            ShowPosition();
            return;
        }

        e.X = x; e.Y = y; e.W = w; e.H = h; e.Z = z; e.DelayMs = delay;
        ShowPosition();
        // Passes true, the hot flag, so the template is not rebuilt.
        Changed?.Invoke(e, orderChanged ? "z" : "box", true);
    }

    /// <summary>
    /// Passes false so the editor rebuilds the template after rectangle, image and text edits.
    /// </summary>
    void Rebuild(string key)
    {
        if (_showing || _e is null) return;
        Changed?.Invoke(_e, key, false);
    }

    // ------------------------------------------------------------------- Rectángulo

    void HookRect()
    {
        ClrFill.Changed += () =>
        {
            if (_e is null || _showing) return;
            _e.Fill = ClrFill.Value;
            Rebuild("fill");
        };
        ClrFill2.Changed += () =>
        {
            if (_e is null || _showing) return;
            _e.Fill2 = ClrFill2.Value;
            Rebuild("fill2");
        };
        ClrStroke.Changed += () =>
        {
            if (_e is null || _showing) return;
            _e.Stroke = ClrStroke.Value;
            Rebuild("stroke");
        };

        ChkGradient.Checked += (_, _) => Gradient(true);
        ChkGradient.Unchecked += (_, _) => Gradient(false);
        SldAngle.ValueChanged += (_, _) =>
        {
            LblAngle.Text = $"{SldAngle.Value:0}°";
            if (_showing || _e is null) return;
            _e.GradientAngle = Math.Round(SldAngle.Value);
            Rebuild("angle");
        };

        foreach (var box in new[] { TxtCorner, TxtStrokeWidth, TxtSkew })
            GraphicEditing.OnCommit(box, ApplyRectNumbers);
    }

    void ShowRect(TemplateElement e)
    {
        ClrFill.Value = e.Fill;
        // A non-blank Fill2 means a gradient; otherwise the picker is preloaded with "@secundario"
        // so enabling the gradient has a default.
        bool grad = !string.IsNullOrWhiteSpace(e.Fill2);
        ChkGradient.IsChecked = grad;
        PnlGradient.Visibility = grad ? Visibility.Visible : Visibility.Collapsed;
        ClrFill2.Value = grad ? e.Fill2 : "@secundario";
        SldAngle.Value = Math.Clamp(e.GradientAngle, 0, 360);
        LblAngle.Text = $"{SldAngle.Value:0}°";

        TxtCorner.Text = e.CornerRadius.ToString();
        TxtStrokeWidth.Text = e.StrokeWidth.ToString();
        TxtSkew.Text = e.Skew.ToString();
        // The stroke picker shows "#FFFFFF" when Stroke is empty, but the model is left untouched
        // until the width becomes positive.
        PnlStroke.Visibility = e.StrokeWidth > 0 ? Visibility.Visible : Visibility.Collapsed;
        ClrStroke.Value = string.IsNullOrEmpty(e.Stroke) ? "#FFFFFF" : e.Stroke;
    }

    void Gradient(bool on)
    {
        // Visibility follows the checkbox even while loading.
        PnlGradient.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (_showing || _e is null) return;
        // Turning the gradient on stores the picker colour, or "@secundario" if blank. Turning it
        // off stores an empty string, which ShowRect reads as no gradient.
        _e.Fill2 = on ? (string.IsNullOrWhiteSpace(ClrFill2.Value) ? "@secundario" : ClrFill2.Value) : string.Empty;
        Rebuild("");
    }

    void ApplyRectNumbers()
    {
        if (_showing || _e is null) return;
        double corner = GraphicEditing.Number(TxtCorner, 0, 540, _e.CornerRadius);
        double strokeW = GraphicEditing.Number(TxtStrokeWidth, 0, 100, _e.StrokeWidth);
        double skew = GraphicEditing.Number(TxtSkew, -45, 45, _e.Skew);

        // The clamped values are written back under the guard so the boxes show what will be
        // applied.
        _showing = true;
        TxtCorner.Text = corner.ToString();
        TxtStrokeWidth.Text = strokeW.ToString();
        TxtSkew.Text = skew.ToString();
        _showing = false;

        if (corner == _e.CornerRadius && strokeW == _e.StrokeWidth && skew == _e.Skew) return;

        // When a stroke first gets a width and the piece has no stroke colour, it adopts the
        // picker's shown colour.
        if (strokeW > 0 && string.IsNullOrEmpty(_e.Stroke)) _e.Stroke = ClrStroke.Value;
        PnlStroke.Visibility = strokeW > 0 ? Visibility.Visible : Visibility.Collapsed;

        _e.CornerRadius = corner; _e.StrokeWidth = strokeW; _e.Skew = skew;
        Rebuild("rectnum");
    }

    // ------------------------------------------------------------------- Imagen

    void HookImage()
    {
        RdoFile.Checked += (_, _) => ImageSource("file");
        RdoLogo.Checked += (_, _) => ImageSource("logo");
        RdoField.Checked += (_, _) => ImageSource("field");
        CboImageField.SelectionChanged += (_, _) =>
        {
            // The combo only matters while the field source is chosen.
            if (RdoField.IsChecked == true) ImageSource("field");
        };
    }

    void ShowImage(TemplateElement e)
    {
        // Solo se puede reemplazar por una imagen los campos definidos como Image.
        var keys = _t.Fields.Where(f => f.Kind == "Image").Select(f => f.Key).ToList();
        CboImageField.ItemsSource = keys;
        // Keeps the bound field if it is still an image field; otherwise it picks the first one,
        // or null when there are none.
        CboImageField.SelectedItem = keys.Contains(e.ImageField) ? e.ImageField : keys.FirstOrDefault();
        LblNoImageField.Visibility = keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Stays enabled for a piece already bound to a field, even if the template no longer lists
        // any image fields.
        RdoField.IsEnabled = keys.Count > 0 || !string.IsNullOrEmpty(e.ImageField);

        // The "@logo" token is kept out of the path box.
        TxtImagePath.Text = e.ImagePath == "@logo" ? string.Empty : e.ImagePath;
        // Source precedence is field, then logo, then file path.
        if (!string.IsNullOrEmpty(e.ImageField)) RdoField.IsChecked = true;
        else if (e.ImagePath == "@logo") RdoLogo.IsChecked = true;
        else RdoFile.IsChecked = true;
    }

    void ImageSource(string kind)
    {
        if (_showing || _e is null) return;
        switch (kind)
        {
            case "logo":
                _e.ImagePath = "@logo"; _e.ImageField = string.Empty; break;
            case "field":
                // Field mode leaves ImagePath as it was; ImageField takes precedence wherever it
                // is non-empty.
                _e.ImageField = CboImageField.SelectedItem as string ?? string.Empty; break;
            default:
                _e.ImagePath = TxtImagePath.Text; _e.ImageField = string.Empty; break;
        }
        Rebuild("");
    }

    void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Elegir imagen",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif|Todos|*.*",
        };
        // Nothing happens if the dialog is cancelled or the selection was cleared meanwhile.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true || _e is null) return;
        if (!SafeImage.Accept(Window.GetWindow(this), dlg.FileName)) return; // no es una imagen válida
        TxtImagePath.Text = dlg.FileName;
        // If the file radio is already checked, its Checked event will not fire again, so the
        // source is applied directly. Otherwise checking it calls ImageSource("file") through its
        // handler.
        if (RdoFile.IsChecked == true) ImageSource("file");
        else RdoFile.IsChecked = true;
    }

    // ------------------------------------------------------------------- Texto

    void HookText()
    {
        EditorFields.FillFonts(CboFont, "Segoe UI");
        // Every keystroke updates the text and rebuilds.
        TxtText.TextChanged += (_, _) =>
        {
            if (_e is null || _showing) return;
            _e.Text = TxtText.Text;
            Rebuild("text");
        };
        CboFont.SelectionChanged += (_, _) =>
        {
            if (_e is null || _showing) return;
            _e.FontFamily = EditorFields.Font(CboFont, _e.FontFamily);
            Rebuild("");
        };
        GraphicEditing.OnCommit(TxtFontSize, () =>
        {
            if (_showing || _e is null) return;
            // Font size is clamped to 4–400 and redisplayed before comparing.
            double s = GraphicEditing.Number(TxtFontSize, 4, 400, _e.FontSize);
            TxtFontSize.Text = s.ToString();
            if (s == _e.FontSize) return;
            _e.FontSize = s;
            Rebuild("fontsize");
        });
        // Bool's handlers return before calling set when _e is null, so these lambdas run only
        // with a selection.
        Bool(ChkBold, v => _e!.Bold = v);
        Bool(ChkItalic, v => _e!.Italic = v);
        Bool(ChkUpper, v => _e!.UpperCase = v);
        Bool(ChkShrink, v => _e!.ShrinkToFit = v);
        ClrText.Changed += () =>
        {
            if (_e is null || _showing) return;
            _e.Color = ClrText.Value;
            Rebuild("color");
        };
        CboAlign.SelectionChanged += (_, _) =>
        {
            if (_e is null || _showing) return;
            _e.Align = EditorFields.Value(CboAlign, "Left");
            Rebuild("");
        };
        CboVAlign.SelectionChanged += (_, _) =>
        {
            if (_e is null || _showing) return;
            _e.VAlign = EditorFields.Value(CboVAlign, "Center");
            Rebuild("");
        };
    }

    void ShowText(TemplateElement e)
    {
        TxtText.Text = e.Text;
        // A blank font falls back to the theme font. A face not in the list is passed to FillFonts
        // instead of being selected directly.
        string face = string.IsNullOrWhiteSpace(e.FontFamily) ? _theme.FontFamily : e.FontFamily;
        if (CboFont.Items.Contains(face)) CboFont.SelectedItem = face;
        else EditorFields.FillFonts(CboFont, face);
        TxtFontSize.Text = e.FontSize.ToString();
        ChkBold.IsChecked = e.Bold;
        ChkItalic.IsChecked = e.Italic;
        ChkUpper.IsChecked = e.UpperCase;
        ChkShrink.IsChecked = e.ShrinkToFit;
        ClrText.Value = e.Color;
        EditorFields.Select(CboAlign, e.Align);
        EditorFields.Select(CboVAlign, e.VAlign);
    }

    void InsertField_Click(object sender, RoutedEventArgs e)
    {
        // El menú aparece junto al botón.
        var menu = new ContextMenu { PlacementTarget = BtnInsertField, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Every non-image field is offered as a {key} token, labelled by Label or, if that is
        // blank, by its key.
        foreach (var f in _t.Fields.Where(f => f.Kind != "Image"))
            menu.Items.Add(Item("{" + f.Key + "}", string.IsNullOrWhiteSpace(f.Label) ? f.Key : f.Label));
        // The separator appears only when field items were added.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        menu.Items.Add(Item("{hora}", "Hora (14:05:09)"));
        menu.Items.Add(Item("{hora_corta}", "Hora corta (14:05)"));
        menu.Items.Add(Item("{fecha}", "Fecha (lunes 5 de octubre)"));
        menu.IsOpen = true;
    }

    MenuItem Item(string token, string label)
    {
        var mi = new MenuItem { Header = label + "   " + token };
        mi.Click += (_, _) =>
        {
            // The caret is clamped to the text length before inserting.
            int at = Math.Clamp(TxtText.CaretIndex, 0, TxtText.Text.Length);
            // Setting Text raises TextChanged, which stores the text and calls Rebuild("text").
            TxtText.Text = TxtText.Text.Insert(at, token);
            // The caret moves past the token, e.g. a caret at 3 plus "{hora}" (6 characters) gives
            // 9.
            TxtText.CaretIndex = at + token.Length;
            TxtText.Focus();
        };
        return mi;
    }

    /// <summary>
    /// Wires both check states of a box to a setter, followed by a rebuild.
    /// </summary>
    void Bool(System.Windows.Controls.CheckBox box, Action<bool> set)
    {
        box.Checked += (_, _) =>
        {
            if (_e is null || _showing) return;
            set(true); Rebuild("");
        };
        box.Unchecked += (_, _) =>
        {
            if (_e is null || _showing) return;
            set(false); Rebuild("");
        };
    }
}
