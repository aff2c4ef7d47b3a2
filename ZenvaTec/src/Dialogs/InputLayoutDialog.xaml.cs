/*
 * Edits the position, size, crop, fit and layer stack of one input in place on its definition,
 * with a live preview and a drag surface. Every edit goes through SetSelected, which bounds the
 * values with Clamp, writes them back and redraws, while RefreshItems rebuilds the list, the
 * buttons, the fields and the rectangles after the stack changes. The list rows map to layers
 * through BehindCount and LayerAt, so behind layers must stay ahead of front ones in the layer
 * list. Values captured in the constructor are written back in OnClosed unless the dialog ends
 * through OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ZenvaTec.Controllers;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Posicionar una entrada en el lienzo y ponerle capas delante o detrás.
///
/// Se abre una ventana por cada entrada, alimentada por
/// <see cref="SwitcherViewModel.SceneOf"/>. Se mueve arrastrando y se afina con
/// cifras (porcentajes del lienzo), se recorta por lado y hay posiciones
/// preconfiguradas. El original se restaura si se cancela.
/// </summary>
public partial class InputLayoutDialog : Window
{
    /// <summary>
    /// Smallest width or height, as a fraction of the canvas, and also the part of a box that must
    /// stay on the canvas when it is pushed past an edge.
    /// </summary>
    private const double MinSize = 0.05;
    private readonly InputSource _input;
    private readonly InputDefinition _definition;
    private readonly SwitcherViewModel _switcher;
    private readonly InputLayout _originalLayout;
    private readonly List<InputLayer> _originalLayers;
    private readonly bool _originalShowCover;
    private readonly double _originalCoverSize;
    /// <summary>
    /// Set while ShowFields writes the fields, so the handlers that read them back skip the changes
    /// it makes itself.
    /// </summary>
    private bool _updatingFields;
    /// <summary>
    /// Keeps the hint text from the first call, so it can be shown again after the virtual-set
    /// message replaces it.
    /// </summary>
    private string? _hint;
    /// <summary>
    /// Created in DrawRectangles; PlaceSelected checks them for null because SetSelected can run
    /// before the first draw.
    /// </summary>
    private Thumb _move = null!;
    private Thumb _resize = null!;

    /// <summary>
    /// Lo que se puede poner como capa: las demás entradas y, al final, una
    /// imagen, un video o un color nuevos.
    /// </summary>
    private static List<LayerChoice> LayerChoices(IReadOnlyList<InputSource> others)
    {
        // Existing inputs come first, so index 0, which the constructor selects, is the first
        // other input when there is one.
        var choices = others.Select(o => new LayerChoice(o.Name, o, o.Kind)).ToList();
        choices.Add(new LayerChoice("Imagen…", null, InputKind.Image));
        choices.Add(new LayerChoice("Video…", null, InputKind.Video));
        choices.Add(new LayerChoice("Color…", null, InputKind.Color));
        return choices;
    }
    /// <summary>
    /// A null Input means a new image, video or color input is created when the layer is added.
    /// </summary>
    private sealed record LayerChoice(string Name, InputSource? Input, InputKind Kind);

    /// <summary>
    /// La pila como la ve el panel: lo de detrás de la imagen propia arriba, y
    /// de ahí para abajo la propia imagen y lo de delante, por orden.
    /// </summary>
    private int BehindCount => _definition.Layers.Count(l => l.Behind);
    private int OwnIndex => BehindCount;
    /// <summary>
    /// Maps a list row to a Layers index, or -1 for the own image. With two behind layers and one
    /// front layer, rows 0 and 1 map to 0 and 1, row 2 maps to -1, and row 3 maps to 2.
    /// </summary>
    private int LayerAt(int row) => row < OwnIndex ? row : row == OwnIndex ? -1 : row - 1;

    /// <summary>
    /// The null token stands for the own image, so the list always has at least one row.
    /// </summary>
    private List<InputLayer?> DisplayTokens()
    {
        var tokens = new List<InputLayer?>(_definition.Layers.Where(l => l.Behind)) { null };
        tokens.AddRange(_definition.Layers.Where(l => !l.Behind));
        return tokens;
    }

    /// <summary>
    /// Clamping the selection keeps it in range after a removal. The list has at least one row, so
    /// the upper bound never falls below zero.
    /// </summary>
    private void RefreshItems(int select)
    {
        var items = DisplayTokens().Select(l => l is null
                ? $"Imagen de «{_definition.Name}»"
                : (l.Behind ? "Detrás: " : "Delante: ") + (_switcher.FindInput(l.Input)?.Name ?? "(entrada quitada)"))
            .ToList();
        LstItems.ItemsSource = items;
        LstItems.SelectedIndex = Math.Clamp(select, 0, items.Count - 1);
        UpdateButtons();
        ShowFields();
        DrawRectangles();
    }

    private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        ShowFields();
        DrawRectangles();
    }

    private void UpdateButtons()
    {
        // Row count: every layer plus the own image. Back is off on the top row and Front is off
        // on the bottom row.
        var span = _definition.Layers.Count + 1;
        BtnRemoveLayer.IsEnabled = SelectedLayer >= 0;
        BtnBack.IsEnabled = span > 1 && SelectedIndex > 0;
        BtnFront.IsEnabled = span > 1 && SelectedIndex < span - 1;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Front_Click(object sender, RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Se intercambia la fila con su vecina en toda la pila: lo que queda
    /// antes de la propia imagen pasa a ir detrás, y lo de después, delante.
    /// </summary>
    private void Move(int delta)
    {
        // Rows are swapped in display order, and then the Behind flags are worked out again from
        // where the null token ends up. With rows [behind A, own, front B], moving the own row up
        // gives [own, A, B], so A becomes a front layer.
        var display = DisplayTokens();
        var row = SelectedIndex;
        var target = row + delta;
        if (target < 0 || target >= display.Count) return;
        (display[row], display[target]) = (display[target], display[row]);

        var layers = new List<InputLayer>();
        // Every token before the own image is behind, and every token after it is in front.
        var behind = true;
        foreach (var token in display)
        {
            if (token is null) { behind = false; continue; }
            layers.Add(token with { Behind = behind });
        }
        _definition.Layers = layers;
        RefreshItems(target);
    }

    private void AddLayer_Click(object sender, RoutedEventArgs e)
    {
        var owner = Owner;
        // When the check on the owner window returns false, nothing is added.
        if (owner is not null && !ProGate.For(owner).Layers()) return;
        if (CboLayerInput.SelectedItem is not LayerChoice choice) return;

        InputLayer layer;
        if (choice.Input is not null)
        {
            // An existing input goes in as a box at the top right, with the same numbers as the
            // "Arriba derecha" preset.
            layer = new InputLayer
            {
                Input = choice.Input.Id,
                Layout = new InputLayout { X = 0.66, Y = 0.04, Width = 0.32, Height = 0.32 }
            };
        }
        else
        {
            var model = NewLayerDefinition(choice.Kind);
            if (model is null) return;
            var input = _switcher.AddLayerInput(model);
            // A new image, video or color is first added to the switcher as its own input, then
            // placed behind and filling the canvas, like a background.
            layer = new InputLayer { Input = input.Id, Behind = true, Layout = new InputLayout { Fit = LayoutFit.Fill } };
        }

        var tokens = _definition.Layers.ToList();
        var row = 0;
        // The row to select: 0 for a layer put at the head of the behind group; for a front layer,
        // tokens.Count, which is the last row once the own image row is counted.
        if (layer.Behind) tokens.Insert(0, layer);
        else { tokens.Add(layer); row = tokens.Count; }
        _definition.Layers = tokens;
        RefreshItems(row);
    }

    /// <summary>La imagen, el video o el color de una capa nueva, escogidos aquí mismo.</summary>
    private InputDefinition? NewLayerDefinition(InputKind kind)
    {
        if (kind == InputKind.Color)
        {
            var color = new NameDialog("Color de la capa", "Color (#RRGGBB):", "#1E3A5F") { Owner = this };
            if (color.ShowDialog() != true) return null;
            // A missing leading '#' is added, so "1E3A5F" and "#1E3A5F" are both accepted.
            var hex = color.Value.StartsWith('#') ? color.Value : "#" + color.Value;
            // The conversion only checks that the text is a color WPF can read; the result is
            // thrown away and the hex text itself is stored.
            try { _ = (Color)ColorConverter.ConvertFromString(hex); }
            catch
            {
                ThemedMessageBox.Show(this, "El color debe tener el formato #RRGGBB.", "ZenvaTec",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return null;
            }
            return new InputDefinition { Name = "Color " + hex.ToUpperInvariant(), Kind = InputKind.Color, Color = hex };
        }

        var open = new OpenFileDialog
        {
            Title = kind == InputKind.Image ? "Imagen de la capa" : "Video de la capa",
            Filter = kind == InputKind.Image
                ? "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|Todos|*.*"
                : "Videos|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.mpg;*.ts|Todos|*.*"
        };
        if (open.ShowDialog(this) != true) return null;

        var source = open.FileName;
        if (kind == InputKind.Image)
        {
            // UsablePath returns null for an image it cannot use. Turning that into an empty
            // string lets a single length check reject it.
            source = SafeImage.UsablePath(source) ?? "";
            if (source.Length == 0)
            {
                ThemedMessageBox.Show(this, "No se puede usar esa imagen. Prueba con PNG o JPG.", "ZenvaTec",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return null;
            }
        }
        // The name always comes from the chosen file, even when Source was replaced by the path
        // UsablePath returned.
        return new InputDefinition
        {
            Name = System.IO.Path.GetFileName(open.FileName),
            Kind = kind,
            Source = source
        };
    }

    private void RemoveLayer_Click(object sender, RoutedEventArgs e)
    {
        var layer = SelectedLayer;
        if (layer < 0) return;
        // After a removal, the row above is selected; Math.Max keeps the top row at 0.
        var select = SelectedIndex;
        var layers = _definition.Layers.ToList();
        layers.RemoveAt(layer);
        _definition.Layers = layers;
        RefreshItems(Math.Max(0, select - 1));
    }

    /// <summary>
    /// La portada sólo se ofrece para las entradas que la admiten; su tamaño
    /// se escribe en porcentaje y se aplica al salir del campo o con Intro.
    /// </summary>
    private void InitCover()
    {
        // The cover controls are only shown for camera and video inputs, but they are still filled
        // in for other kinds.
        CoverPanel.Visibility = _definition.Kind is InputKind.Camera or InputKind.Video
            ? Visibility.Visible
            : Visibility.Collapsed;
        ChkCover.IsChecked = _definition.ShowCover;
        // The size is stored as a fraction and shown as a whole percent from 10 to 100; for
        // example, 0.35 is shown as "35".
        TxtCoverSize.Text = Math.Round(Math.Clamp(_definition.CoverSize, 0.1, 1.0) * 100)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Handlers are attached in code, so the value is applied both when focus leaves the box
        // and when Enter is pressed.
        TxtCoverSize.LostFocus += delegate { ApplyCoverSize(); };
        TxtCoverSize.KeyDown += delegate (object _, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { ApplyCoverSize(); e.Handled = true; }
        };
    }

    private void Cover_Changed(object sender, RoutedEventArgs e)
        => _definition.ShowCover = ChkCover.IsChecked == true;

    private void ApplyCoverSize()
    {
        // Text that cannot be read keeps the current size. Typing "150" gives 1.5, which is
        // clamped to 1.0 and shown again as "100".
        var value = Read(TxtCoverSize, _definition.CoverSize);
        _definition.CoverSize = Math.Clamp(value, 0.1, 1.0);
        TxtCoverSize.Text = Math.Round(_definition.CoverSize * 100)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    public InputLayoutDialog(InputSource input, SwitcherViewModel switcher, IReadOnlyList<InputSource> others)
    {
        InitializeComponent();
        _input = input;
        _definition = input.Definition;
        _switcher = switcher;

        // Cancelar lo deja como estaba.
        _originalLayout = _definition.Layout;
        // A copy of the list, because the sort below and later edits replace _definition.Layers
        // with new lists.
        _originalLayers = _definition.Layers.ToList();
        _originalShowCover = _definition.ShowCover;
        _originalCoverSize = _definition.CoverSize;

        // Lo de detrás primero, que es como se lee en el panel.
        _definition.Layers = _definition.Layers.OrderBy(l => !l.Behind).ToList();

        Title = "Posición y capas — " + _definition.Name;
        // The preview shows the scene the switcher builds for this input.
        Live.FrameSource = switcher.SceneOf(input);
        CboLayerInput.ItemsSource = LayerChoices(others);
        // The layer picker always has items, because the image, video and color entries are always
        // added.
        CboLayerInput.SelectedIndex = 0;
        TxtComposer.Text = "Compone: " + switcher.ComposerName + ".";
        InitCover();

        // Posiciones hechas: un clic y a otra cosa; el recorte se conserva.
        foreach (var (name, layout) in Presets())
        {
            var preset = new Button
            {
                Content = name,
                Style = (Style)FindResource("SegmentButton"),
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(8, 2, 8, 2)
            };
            preset.Click += delegate
            {
                // A preset replaces everything in the layout except the four crop values, which
                // are taken from the current selection.
                SetSelected(layout with
                {
                    CropLeft = Selected.CropLeft,
                    CropTop = Selected.CropTop,
                    CropRight = Selected.CropRight,
                    CropBottom = Selected.CropBottom
                });
            };
            PresetButtons.Children.Add(preset);
        }

        foreach (var box in new[] { TxtX, TxtY, TxtW, TxtH, TxtCropL, TxtCropT, TxtCropR, TxtCropB })
        {
            // Las cifras se aplican al salir del campo o con Intro.
            box.LostFocus += delegate { ApplyFields(); };
            box.KeyDown += delegate (object _, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) { ApplyFields(); e.Handled = true; }
            };
        }

        // Se selecciona la propia imagen de la entrada.
        RefreshItems(OwnIndex);
    }

    /// <summary>
    /// Values are fractions of the canvas. For example, "Mitad derecha" starts halfway across the
    /// canvas and covers half its width and its full height.
    /// </summary>
    private static IEnumerable<(string, InputLayout)> Presets()
    {
        static (string, InputLayout) P(string name, double x, double y, double w, double h)
            => (name, new InputLayout { X = x, Y = y, Width = w, Height = h });
        return new[]
        {
            ("Completa", new InputLayout()),
            P("Arriba derecha", 0.66, 0.04, 0.32, 0.32),
            P("Abajo derecha", 0.66, 0.64, 0.32, 0.32),
            P("Abajo izquierda", 0.02, 0.64, 0.32, 0.32),
            P("Arriba izquierda", 0.02, 0.04, 0.32, 0.32),
            P("Mitad izquierda", 0, 0, 0.5, 1),
            P("Mitad derecha", 0.5, 0, 0.5, 1),
            P("Lengua de señas", 0.72, 0.50, 0.27, 0.48)
        };
    }

    /// <summary>La fila de la lista que estás afinando: la propia imagen o la
    /// capa que toque.</summary>
    private int SelectedIndex => Math.Max(0, LstItems.SelectedIndex);
    /// <summary>
    /// SelectedIndex turns "no selection" (-1) into row 0, so these properties always point at a
    /// row.
    /// </summary>
    private int SelectedLayer => LayerAt(SelectedIndex);

    /// <summary>El tamaño y el recorte que se están afinando: el de la propia
    /// imagen, o el de la capa seleccionada.</summary>
    private InputLayout Selected => SelectedLayer >= 0 ? _definition.Layers[SelectedLayer].Layout : _definition.Layout;

    private void SetSelected(InputLayout layout)
    {
        // Every change from the fields, presets, fit list and drags is bounded here before it is
        // stored.
        layout = Clamp(layout);
        var layer = SelectedLayer;
        if (layer < 0) _definition.Layout = layout;
        else { var layers = _definition.Layers.ToList(); layers[layer] = layers[layer] with { Layout = layout }; _definition.Layers = layers; }
        ShowFields();
        PlaceSelected();
    }

    // ---- Figura en vivo ------------------------------------------------

    /// <summary>Límites de tamaño, posición y recorte.</summary>
    private static InputLayout Clamp(InputLayout l)
    {
        // Width and height stay between 5% and 100%. Each crop pair adds up to no more than 90%:
        // with a left crop of 0.6, a right crop of 0.5 becomes 0.3.
        var w = Math.Clamp(l.Width, MinSize, 1);
        var h = Math.Clamp(l.Height, MinSize, 1);
        var cl = Math.Clamp(l.CropLeft, 0, 0.9);
        var cr = Math.Clamp(l.CropRight, 0, 0.9 - cl);
        var ct = Math.Clamp(l.CropTop, 0, 0.9);
        var cb = Math.Clamp(l.CropBottom, 0, 0.9 - ct);
        // A box can go off the top or left of the canvas until only MinSize of it stays visible.
        // For example, a width of 0.32 lets X go down to -0.27. It can also start as far as 95%
        // across.
        return l with
        {
            Width = w, Height = h,
            X = Math.Clamp(l.X, -w + MinSize, 0.95),
            Y = Math.Clamp(l.Y, -h + MinSize, 0.95),
            CropLeft = cl, CropRight = cr, CropTop = ct, CropBottom = cb
        };
    }

    /// <summary>
    /// Volcar el recuadro a las cifras cuando se selecciona otra capa o se
    /// mueve con el ratón, para que la ventana nunca muestre una cosa y
    /// entregue otra.
    /// </summary>
    private void ShowFields()
    {
        // Un set no se coloca con estas cifras: se apagan y sólo se le pueden
        // poner capas encima.
        var isSet = SelectedLayer < 0 && _definition.Kind == InputKind.VirtualSet;
        foreach (var box in new[] { TxtX, TxtY, TxtW, TxtH, TxtCropL, TxtCropT, TxtCropR, TxtCropB })
            box.IsEnabled = !isSet;
        PresetButtons.IsEnabled = !isSet;
        Stage.IsHitTestVisible = !isSet;

        // The hint is saved before it is first replaced, so that later calls can restore it.
        _hint ??= TxtHint.Text;
        TxtHint.Text = isSet
            ? "El set se acomoda con sus tomas (botones de la ficha). Aquí puedes ponerle capas encima: un logo, un zócalo, otra cámara."
            : _hint;

        // Setting CboFit.SelectedIndex raises Fit_Changed, which this flag turns into a no-op.
        _updatingFields = true;
        var l = Selected;
        TxtX.Text = Percent(l.X);
        TxtY.Text = Percent(l.Y);
        TxtW.Text = Percent(l.Width);
        TxtH.Text = Percent(l.Height);
        TxtCropL.Text = Percent(l.CropLeft);
        TxtCropT.Text = Percent(l.CropTop);
        TxtCropR.Text = Percent(l.CropRight);
        TxtCropB.Text = Percent(l.CropBottom);
        // Any fit other than Fill or Stretch is shown as the first entry.
        CboFit.SelectedIndex = l.Fit switch
        {
            LayoutFit.Fill => 1,
            LayoutFit.Stretch => 2,
            _ => 0
        };
        CboFit.IsEnabled = !isSet;
        _updatingFields = false;
    }

    private void Fit_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFields) return;
        // The item's Tag must name a LayoutFit value; Enum.Parse throws an exception for any other
        // text.
        if (CboFit.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        SetSelected(Selected with { Fit = Enum.Parse<LayoutFit>(tag) });
    }

    /// <summary>
    /// Values are written in the current culture and may use a comma, for example "12,5"; Read
    /// accepts either a comma or a dot.
    /// </summary>
    private static string Percent(double v) => (v * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Text is read as a percent: "25" becomes 0.25. Text that cannot be read returns the fallback,
    /// so that field keeps its current value.
    /// </summary>
    private static double Read(TextBox box, double fallback)
        => double.TryParse(box.Text.Trim().Replace(',', '.'),
               System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v / 100.0
            : fallback;

    private void ApplyFields()
    {
        // Every field is read back, and a field that cannot be read keeps its own current value,
        // so one bad entry does not reset the others.
        if (_updatingFields) return;
        var l = Selected;
        SetSelected(l with
        {
            X = Read(TxtX, l.X), Y = Read(TxtY, l.Y),
            Width = Read(TxtW, l.Width), Height = Read(TxtH, l.Height),
            CropLeft = Read(TxtCropL, l.CropLeft), CropTop = Read(TxtCropT, l.CropTop),
            CropRight = Read(TxtCropR, l.CropRight), CropBottom = Read(TxtCropB, l.CropBottom)
        });
    }

    /// <summary>
    /// Before layout, ActualWidth and ActualHeight are 0, so fixed sizes are used until
    /// OnContentRendered draws again at the real size.
    /// </summary>
    private double StageW => Stage.ActualWidth > 0 ? Stage.ActualWidth : 574;
    private double StageH => Stage.ActualHeight > 0 ? Stage.ActualHeight : 322;

    private void DrawRectangles()
    {
        Stage.Children.Clear();
        // One rectangle per row, in list order, so index i matches the row SelectedIndex refers
        // to.
        var rects = DisplayTokens().Select(l => l?.Layout ?? _definition.Layout).ToList();
        // Las otras capas, atenuadas, para situar la seleccionada entre ellas.
        for (var i = 0; i < rects.Count; i++)
        {
            // The selected row is drawn by the move thumb instead of a dashed outline.
            if (i == SelectedIndex) continue;
            var r = rects[i];
            var rect = new Rectangle
            {
                Width = r.Width * StageW,
                Height = r.Height * StageH,
                Stroke = Brushes.White,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Opacity = 0.7,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, r.X * StageW);
            Canvas.SetTop(rect, r.Y * StageH);
            Stage.Children.Add(rect);
        }

        var accent = (Brush)FindResource("PreviewBrush");

        // The thumbs are created again on every full redraw. Drags only call SetSelected, which
        // moves these thumbs through PlaceSelected without recreating them.
        _move = new Thumb
        {
            Cursor = Cursors.SizeAll,
            Template = BoxTemplate(accent),
            ToolTip = "Arrastra para mover"
        };
        // Pixel movement is turned into canvas fractions. On a canvas 574 pixels wide, a 57.4 px
        // drag adds 0.1 to X.
        _move.DragDelta += delegate (object _, DragDeltaEventArgs e)
        {
            var current = Selected;
            SetSelected(current with { X = current.X + e.HorizontalChange / StageW, Y = current.Y + e.VerticalChange / StageH });
        };

        _resize = new Thumb
        {
            Width = 12,
            Height = 12,
            Cursor = Cursors.SizeNWSE,
            Template = HandleTemplate(accent),
            ToolTip = "Arrastra para cambiar el tamaño"
        };
        // The top-left corner stays put while the size grows. Clamp keeps the width and height
        // between MinSize and 1.
        _resize.DragDelta += delegate (object _, DragDeltaEventArgs e)
        {
            var current = Selected;
            SetSelected(current with { Width = current.Width + e.HorizontalChange / StageW, Height = current.Height + e.VerticalChange / StageH });
        };

        Stage.Children.Add(_move);
        Stage.Children.Add(_resize);
        PlaceSelected();
    }

    /// <summary>El recuadro sobre la figura y el tirador de tamaño centrado en su esquina inferior derecha.</summary>
    private void PlaceSelected()
    {
        // Returns without doing anything until DrawRectangles has created the thumbs.
        if (_move is null || _resize is null) return;
        var l = Selected;
        _move.Width = l.Width * StageW;
        _move.Height = l.Height * StageH;
        Canvas.SetLeft(_move, l.X * StageW);
        Canvas.SetTop(_move, l.Y * StageH);
        // The 12-pixel handle is pulled back 7 pixels so that it sits over the box's bottom-right
        // corner.
        Canvas.SetLeft(_resize, (l.X + l.Width) * StageW - 7);
        Canvas.SetTop(_resize, (l.Y + l.Height) * StageH - 7);
    }

    /// <summary>
    /// Un borde sin más, en lugar de la plantilla por defecto del Thumb.
    /// </summary>
    private static ControlTemplate BoxTemplate(Brush accent)
    {
        // Replaces the default Thumb look, so the move thumb is only an accent border over a faint
        // white fill and the preview stays visible through it.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BorderBrushProperty, accent);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)));
        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }

    private static ControlTemplate HandleTemplate(Brush accent)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, accent);
        border.SetValue(Border.BorderBrushProperty, Brushes.White);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Clears every layer, so the own image becomes the only row, row 0.
        _definition.Layout = new InputLayout();
        _definition.Layers = new List<InputLayer>();
        RefreshItems(OwnIndex);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Applies edits still sitting in the text boxes, since they are otherwise applied only
        // when focus leaves a box or Enter is pressed.
        ApplyFields();
        ApplyCoverSize();
        DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Any close other than OK, including the window's close button, writes back the values
        // captured in the constructor.
        if (DialogResult != true)
        {
            _definition.Layout = _originalLayout;
            _definition.Layers = _originalLayers;
            _definition.ShowCover = _originalShowCover;
            _definition.CoverSize = _originalCoverSize;
        }
        // Detaches the preview from the switcher's scene on every close.
        Live.FrameSource = null;
        base.OnClosed(e);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Draws again now that Stage has its real size, replacing the first draw, which used the
        // fallback size.
        DrawRectangles();
    }
}
