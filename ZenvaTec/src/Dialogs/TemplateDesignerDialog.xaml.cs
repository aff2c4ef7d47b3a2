/*
 * Runs a modal editor for a title template in which a canvas (Stage), a layer list, a property
 * panel, a fields panel and a template tab all edit one working copy held in _work. Each panel
 * raises events that this window turns into updates of the other panels. Most edits follow the
 * same path: change _work, redraw the affected pieces, refresh the lists, then Commit to the undo
 * history. Undo and redo hand back whole templates, which Replace swaps in while carrying
 * selection, hidden and locked pieces over by index. Saving stores a trimmed copy of the work in
 * Result and closes the window. Closing without saving asks first when the history reports unsaved
 * changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZenvaTec.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs;

public partial class TemplateDesignerDialog : Window
{
    // ---------------------------------------------------------------
    //  Diseñador de plantillas de rótulo
    // ---------------------------------------------------------------
    //
    //  Las piezas se ponen en el lienzo, se ordenan en las capas y se
    //  ajustan en Propiedades; en Campos se definen los datos, y en
    //  Plantilla se ajusta lo que no depende de ninguna pieza.
    //
    //  Los cambios van a una copia de trabajo: "Guardar" cierra y
    //  devuelve la plantilla completa.
    // ---------------------------------------------------------------

    private readonly BrandTheme _theme;

    /// El trabajo en curso; los cambios van a él, no a la plantilla
    /// original, así "Guardar" devuelve una plantilla entera.
    private TitleTemplate _work;
    /// <summary>
    /// Undo history that hands back whole templates. It is built from _work only after the starter
    /// pieces and names are set, so those are part of its first state.
    /// </summary>
    private readonly TemplateUndo _undo;
    /// <summary>
    /// True while code is filling the template tab controls from _work. The tab's change handlers
    /// return early then, so showing values never writes them back or commits.
    /// </summary>
    private bool _showingTemplate;
    /// <summary>
    /// Set only by a successful save, so the close prompt is skipped for the close that the save
    /// itself triggers.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// True only while Stage.Nudge runs.
    /// </summary>
    private bool _nudging;

    /// <summary>Lo que el diseñador dice al editor: la plantilla tal como
    /// queda, sólo si se pulsó Guardar.</summary>
    public TitleTemplate? Result { get; private set; }

    /// <summary>
    /// Result is set to the template passed in before any editing, and only Save replaces it with
    /// the edited copy.
    /// </summary>
    public TemplateDesignerDialog(TitleTemplate template, BrandTheme theme)
    {
        InitializeComponent();
        DialogHelper.AutoSize(this, 0.9, 0.9, 1100, 640, 4000, 3000);

        // A null theme falls back to a default BrandTheme, so later reads such as
        // _theme.FontFamily need no null check.
        _theme = theme ?? new BrandTheme();
        Result = template;

        // All editing goes to a copy, so the caller's template stays untouched until Save hands
        // back a new one.
        _work = TemplateUndo.Copy(template);
        if (template.BuiltIn)
        {
            //  Las incluidas no se pisan: se trabaja sobre una copia, con
            //  otro nombre y sin la marca de incluida.
            _work.BuiltIn = false;
            _work.Id = string.Empty;
            _work.Name += " (copia)";
            Title = "Copia de " + template.Name;
        }
        else
            Title = template.Elements.Count == 0
                ? "Nueva plantilla" : "Diseñar plantilla: " + template.Name;

        // An empty template gets the starter band and title text, and any piece without a name
        // gets one, all before the undo history is created.
        if (_work.Elements.Count == 0)
            Starter(_work);
        NameAll(_work);

        _undo = new TemplateUndo(_work);

        Stage.SelectionChanged += OnSelectionChanged;
        // With live true only the position readout is refreshed, so live updates add no history
        // entries of their own. The commit waits for a call with live false. During an arrow-key
        // nudge that commit goes under the "nudge" key instead of a blank one.
        Stage.Edited += live =>
        {
            Props.ShowPosition();
            if (!live)
                Commit(_nudging ? "nudge" : "");
        };
        Props.Changed += OnPropChanged;
        // A plain click selects only the picked piece. With Ctrl it toggles that piece in or out
        // of the current selection, e.g. selection {A, B} and a Ctrl-click on B leaves {A}.
        Layers.Picked += (e, ctrl) =>
        {
            var s = Stage.Selection.ToList();
            if (!ctrl)
                s = [e];
            else if (!s.Remove(e))
                s.Add(e);
            Stage.Select(s);
        };
        // The rename is committed, then the property panel is shown again for the current
        // selection.
        Layers.Renamed += _ =>
        {
            Commit("");
            ShowProps();
        };
        // Hidden and locked states are toggled without a commit, so they never enter the undo
        // history.
        Layers.ToggleHidden += e => ToggleSet(Stage.Hidden, e);
        Layers.ToggleLocked += e => ToggleSet(Stage.Locked, e);
        Layers.Command += OnLayerCommand;

        FieldsPanel.Changed += OnFieldsChanged;

        HookTemplateTab();

        PreviewKeyDown += OnKeys;
        Closing += OnClosing;

        // Panels are filled only once the window has loaded, not in the constructor.
        Loaded += (_, _) =>
        {
            LoadAll();
            Stage.FocusCanvas();
        };
    }

    /// <summary>Título + logo, en un color y posición lógicos, para que
    /// el editor arranque con una pieza ya bien puesta.</summary>
    private void Starter(TitleTemplate t)
    {
        // The title field is added only if no field already uses the key "titulo", so a template
        // that has one keeps its label and default.
        if (!t.Fields.Any(f => f.Key == "titulo"))
            t.Fields.Add(new TemplateField
            {
                Key = "titulo", Label = "Título", Default = "Título de ejemplo"
            });

        // The text box sits inside the band, 40 px in from each side and 10 px in from top and
        // bottom (136 = 96 + 40, 1020 = 1100 - 80), with Z 1 so it draws above the band at Z 0.
        t.Elements.Add(new TemplateElement
        {
            Kind = "Rect", Name = "Franja",
            X = 96, Y = 860, W = 1100, H = 120, Z = 0, Fill = "@primario"
        });
        t.Elements.Add(new TemplateElement
        {
            Kind = "Text", Name = "Título",
            X = 136, Y = 870, W = 1020, H = 100, Z = 1,
            Text = "{titulo}", FontFamily = _theme.FontFamily,
            FontSize = 60, Bold = true, Color = "@texto", VAlign = "Center"
        });
    }

    private static void NameAll(TitleTemplate t)
    {
        // Only pieces with a blank name are touched. Each name is set at once, so the next piece
        // in the loop sees it, e.g. two unnamed texts become "Texto" and "Texto 2".
        foreach (TemplateElement e in t.Elements.Where(e => string.IsNullOrWhiteSpace(e.Name)))
            e.Name = UniqueName(t, KindName(e));
    }

    private static string KindName(TemplateElement e) => e.Kind switch
    {
        "Text" => "Texto",
        "Image" => e.ImagePath == "@logo" ? "Logo" : "Imagen",
        _ => "Rectángulo"
    };

    /// <summary>El nombre tal cual si está libre; si no, con un número
    /// detrás a partir del 2.</summary>
    private static string UniqueName(TitleTemplate t, string baseName)
    {
        // The number is appended to the whole base name without stripping one already there. With
        // "Texto" and "Texto 2" taken the result is "Texto 3", and asking for "Texto 2" when it
        // exists gives "Texto 2 2".
        if (!t.Elements.Any(e => e.Name == baseName))
            return baseName;
        int n = 2;
        while (t.Elements.Any(e => e.Name == $"{baseName} {n}"))
            n++;
        return $"{baseName} {n}";
    }

    /// <summary>
    /// Fills the canvas first, then the panels that read its selection, hidden and locked sets, and
    /// last the undo buttons.
    /// </summary>
    private void LoadAll()
    {
        Stage.Load(_work, _theme);
        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
        FieldsPanel.Show(_work);
        ShowTemplate();
        ShowProps();
        UpdateUndoButtons();
    }

    /// <summary>
    /// Records the current state of _work in the history under key, then updates the buttons. Most
    /// editing paths in the window end with this call.
    /// </summary>
    private void Commit(string key)
    {
        _undo.Changed(_work, key);
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        BtnUndo.IsEnabled = _undo.CanUndo;
        BtnRedo.IsEnabled = _undo.CanRedo;
    }

    // -----------------------------------------------------------------
    //  Piezas nuevas
    // -----------------------------------------------------------------

    /// <summary>Un Z por encima de todas las piezas.</summary>
    private int TopZ => _work.Elements.Count != 0 ? _work.Elements.Max(e => e.Z) + 1 : 0;

    private void AddRect_Click(object sender, RoutedEventArgs e) =>
        Add(new TemplateElement
        {
            Kind = "Rect", X = 96, Y = 800, W = 800, H = 110, Fill = "@primario"
        });

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        //  El texto nuevo muestra el primer campo que no sea de imagen.
        TemplateField? field = _work.Fields.FirstOrDefault(f => f.Kind != "Image");
        // With no such field the text is the literal "Texto"; otherwise it is a placeholder such
        // as "{titulo}".
        Add(new TemplateElement
        {
            Kind = "Text", X = 136, Y = 810, W = 900, H = 90,
            Text = field != null ? "{" + field.Key + "}" : "Texto",
            FontFamily = _theme.FontFamily, FontSize = 54, Color = "@texto"
        });
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Elegir imagen",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif|Todos|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;
        // SafeImage.Accept can reject the file, and then no piece is added.
        if (!SafeImage.Accept(this, dlg.FileName))
            return;

        (double w, double h) = ImageSize(dlg.FileName);
        // The image is centred on a 1920 by 1080 canvas, so a 960 by 540 image lands at X 480, Y
        // 270.
        Add(new TemplateElement
        {
            Kind = "Image",
            X = Math.Round((1920 - w) / 2), Y = Math.Round((1080 - h) / 2),
            W = w, H = h, ImagePath = dlg.FileName
        });
    }

    private void AddLogo_Click(object sender, RoutedEventArgs e) =>
        Add(new TemplateElement
        {
            Kind = "Image", X = 1564, Y = 54, W = 260, H = 150, ImagePath = "@logo"
        });

    /// <summary>Tamaño de partida de una imagen: el suyo, reducido a lo
    /// sumo a la mitad del lienzo y nunca por debajo de 16 px.</summary>
    private static (double w, double h) ImageSize(string path)
    {
        try
        {
            // Only the first frame is read. The path from SafeImage.UsablePath is used when it is
            // not null, otherwise the chosen path as is.
            BitmapFrame frame = BitmapDecoder.Create(new Uri(SafeImage.UsablePath(path) ?? path),
                BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            double w = frame.PixelWidth;
            double h = frame.PixelHeight;
            // The scale never goes above 1, so small images keep their size. For example, 3840 by
            // 2160 gives min(1, 0.25, 0.25) = 0.25 and so 960 by 540, while 200 by 100 stays 200
            // by 100. The 16 px floor is applied per side, so 10 by 4 becomes 16 by 16.
            double scale = Math.Min(1, Math.Min(960 / w, 540 / h));
            return (Math.Max(16, Math.Round(w * scale)), Math.Max(16, Math.Round(h * scale)));
        }
        catch
        {
            // Any failure to open or decode falls back to 400 by 300.
            return (400, 300);
        }
    }

    /// <summary>
    /// Z and Name are always overwritten here, so callers need not set them. The new piece goes on
    /// top and becomes the only selection.
    /// </summary>
    private void Add(TemplateElement e)
    {
        e.Z = TopZ;
        e.Name = UniqueName(_work, KindName(e));
        _work.Elements.Add(e);
        Stage.Refresh(e);
        Stage.Select([e]);
        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
        // Switches to the first tab, the same one OnSelectionChanged brings forward for a
        // selection.
        Tabs.SelectedIndex = 0;
        // Committed only after the canvas and layer list are updated.
        Commit("");
        Stage.FocusCanvas();
    }

    // -----------------------------------------------------------------
    //  Lienzo, capas y propiedades
    // -----------------------------------------------------------------

    private void OnSelectionChanged()
    {
        // With any selection the first tab is brought forward; an empty selection leaves the
        // current tab alone.
        Layers.Mark(Stage.Selection);
        ShowProps();
        if (Stage.Selection.Count > 0 && Tabs.SelectedIndex != 0)
            Tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// The property panel gets the piece only when exactly one is selected. With none or several it
    /// gets null plus the count.
    /// </summary>
    private void ShowProps() =>
        Props.Show(Stage.Selection.Count == 1 ? Stage.Selection[0] : null,
                    _work, _theme, Stage.Selection.Count);

    private void OnPropChanged(TemplateElement e, string key, bool placeOnly)
    {
        // placeOnly changes go through Stage.Place; others get a full Stage.Refresh of the piece.
        if (placeOnly)
            Stage.Place(e);
        else
            Stage.Refresh(e);

        Stage.RefreshSelection();
        // Only a "z" change reorders the layer list, so it is rebuilt just then. The commit key
        // becomes, e.g., "x:3" for the piece at index 3, while an empty key stays empty.
        if (key == "z")
            Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);

        //  La clave lleva la pieza, para que los cambios seguidos de la
        //  misma propiedad en la misma pieza cuenten como uno.
        Commit(key.Length == 0 ? "" : key + ":" + _work.Elements.IndexOf(e));
    }

    /// <summary>
    /// A field change can alter what text and image pieces show, so all of them are redrawn and
    /// rectangles are skipped.
    /// </summary>
    private void OnFieldsChanged(string key)
    {
        foreach (TemplateElement e in _work.Elements.Where(e => e.Kind != "Rect"))
        {
            Stage.Refresh(e);
        }

        Stage.RefreshSelection();
        ShowProps();
        // The fields panel's key passes straight through to the history.
        Commit(key);
    }

    private void OnLayerCommand(string cmd)
    {
        // Unknown commands do nothing.
        switch (cmd)
        {
            case "up":
                Restack(true);
                break;
            case "down":
                Restack(false);
                break;
            case "duplicate":
                Duplicate();
                break;
            case "delete":
                Delete();
                break;
        }
    }

    /// <summary>Visibilidad o bloqueo de una pieza.</summary>
    private void ToggleSet(HashSet<TemplateElement> set, TemplateElement e)
    {
        // Remove succeeds only when the piece was in the set, so this flips membership. The piece
        // is then placed again so the canvas reflects the new state.
        if (!set.Remove(e))
            set.Add(e);
        Stage.Place(e);
        Stage.RefreshSelection();
        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
    }

    // -----------------------------------------------------------------
    //  Teclado y botones de alineación
    // -----------------------------------------------------------------

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box or combo are left to that control, so arrows, Delete and
        // Ctrl+Z edit text there and not the pieces.
        if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem)
            return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Shift moves ten pixels per press, otherwise one.
        double step = shift ? 10 : 1;

        // With nothing selected these keys are not handled here and keep their normal meaning in
        // the window.
        if (Stage.Selection.Count == 0
            && e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Delete)
            return;

        switch (e.Key)
        {
            case Key.Left:
                Nudge(-step, 0);
                break;
            case Key.Right:
                Nudge(step, 0);
                break;
            case Key.Up:
                Nudge(0, -step);
                break;
            case Key.Down:
                Nudge(0, step);
                break;
            case Key.Delete:
                Delete();
                break;
            // Ctrl+Shift+Z is redo, the same as Ctrl+Y.
            case Key.Z when ctrl:
                if (shift)
                    Redo();
                else
                    Undo();
                break;
            case Key.Y when ctrl:
                Redo();
                break;
            case Key.D when ctrl:
                Duplicate();
                break;
            // Any other key returns without Handled, so it reaches the focused control.
            default:
                return;
        }

        e.Handled = true;
    }

    private void Nudge(double dx, double dy)
    {
        // The finally clears the flag even if Stage.Nudge throws, so later edits are not filed
        // under the nudge key.
        _nudging = true;
        try
        {
            Stage.Nudge(dx, dy);
        }
        finally
        {
            _nudging = false;
        }
    }

    private void Delete()
    {
        // A copy of the selection is taken first. The remaining pieces keep their Z values, gaps
        // included, and the selection ends empty.
        List<TemplateElement> gone = Stage.Selection.ToList();
        if (gone.Count == 0)
            return;
        foreach (TemplateElement e in gone)
            _work.Elements.Remove(e);
        AfterStructure([]);
    }

    private void Duplicate()
    {
        //  Con varias se replican todas, desviadas y al frente, y quedan
        //  seleccionadas las copias.
        var copies = new List<TemplateElement>();
        // Copies are numbered up from TopZ in the sources' Z order, so they keep their stacking
        // among themselves above everything. With the highest Z at 4, sources at Z 1 and 3 get
        // copies at 5 and 6.
        int z = TopZ;
        foreach (TemplateElement s in Stage.Selection.OrderBy(e => e.Z))
        {
            TemplateElement copy = TemplateUndo.Copy(s);
            copy.X += 20;
            copy.Y += 20;
            copy.Z = z++;
            // Names come from the source name, so copying "Título" gives "Título 2" when that is
            // free.
            copy.Name = UniqueName(_work, s.Name);
            _work.Elements.Add(copy);
            copies.Add(copy);
        }
        // With nothing selected nothing is rebuilt or committed.
        if (copies.Count > 0)
            AfterStructure(copies);
    }

    private void Restack(bool up)
    {
        if (Stage.Selection.Count == 0)
            return;

        //  Por orden de abajo arriba, de serie, para pasar por encima o
        //  por debajo de una pieza EN CONCRETO y no sólo del tope o del
        //  fondo. Se recorre como una lista, con intercambios de vecinas:
        //  la del desempate, así, queda como estaba en lo que no se mueve.
        List<TemplateElement> order = _work.Elements
            .Select((e, i) => (e, i)).OrderBy(x => x.e.Z).ThenBy(x => x.i)
            .Select(x => x.e).ToList();
        var selected = new HashSet<TemplateElement>(Stage.Selection);
        if (up)
        {
            // Upward, the walk goes top-down so a block of selected neighbours moves as one. In A,
            // B, C, D with B and C selected, C swaps with D and then B with D, giving A, D, B, C.
            // A selected piece already on top has no unselected neighbour above and stays.
            for (int i = order.Count - 2; i >= 0; i--)
                if (selected.Contains(order[i]) && !selected.Contains(order[i + 1]))
                    (order[i], order[i + 1]) = (order[i + 1], order[i]);
        }
        else
        {
            // Downward is the mirror: the walk goes bottom-up and a selected piece swaps with the
            // unselected one just below.
            for (int i = 1; i < order.Count; i++)
                if (selected.Contains(order[i]) && !selected.Contains(order[i - 1]))
                    (order[i], order[i - 1]) = (order[i - 1], order[i]);
        }

        // Z is renumbered 0 to n-1 from the new order, which also removes gaps and ties. The
        // history entry is made even when nothing moved.
        for (int i = 0; i < order.Count; i++)
        {
            order[i].Z = i;
            Stage.Place(order[i]);
        }

        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
        ShowProps();
        Commit("");
    }

    /// <summary>Tras duplicar o borrar: el lienzo se vuelve a montar con
    /// lo indicado seleccionado.</summary>
    private void AfterStructure(IEnumerable<TemplateElement> select)
    {
        // The canvas is reloaded in full because pieces were added or removed, then the given
        // pieces are selected. An empty list clears the selection.
        Stage.Load(_work, _theme);
        Stage.Select(select);
        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
        ShowProps();
        Commit("");
    }

    /// <summary>Alineación y reparto de lo seleccionado entre sí. Las
    /// bloqueadas quedan fuera del cálculo.</summary>
    private void Align_Click(object sender, RoutedEventArgs e)
    {
        // Locked pieces stay selected but are neither moved nor counted in the bounds.
        List<TemplateElement> targets = Stage.Selection.Where(s => !Stage.Locked.Contains(s)).ToList();
        if (targets.Count == 0)
            return;
        // The button's Tag names the edge. An unknown tag only rounds the positions.
        string? how = (sender as Button)?.Tag as string;
        if (how == null)
            return;

        //  Una sola pieza se alinea respecto de la zona segura del dibujo.
        Rect b = targets.Count == 1 ? new Rect(96, 54, 1728, 972)
            : TemplateDesignCanvas.Bounds(targets);
        // The single-piece area is the 1920 by 1080 frame less 96 px at the sides and 54 at top
        // and bottom (96 + 1728 + 96 = 1920). With several pieces, the box around them is used.
        // For example, "center" on one 800 px wide piece gives X = 96 + (1728 - 800) / 2 = 560.
        foreach (TemplateElement s in targets)
         {
            switch (how)
            {
                case "left": s.X = b.Left; break;
                case "center": s.X = b.Left + (b.Width - s.W) / 2; break;
                case "right": s.X = b.Right - s.W; break;
                case "top": s.Y = b.Top; break;
                case "middle": s.Y = b.Top + (b.Height - s.H) / 2; break;
                case "bottom": s.Y = b.Bottom - s.H; break;
            }

            //  A píxeles enteros.
            s.X = Math.Round(s.X);
            s.Y = Math.Round(s.Y);
            
            Stage.Place(s);
        }

        // Pieces are placed one by one, then refreshed and committed once for the whole group.
        AfterMove();
    }

    private void Distribute_Click(object sender, RoutedEventArgs e)
    {
        // Only unlocked pieces count toward the three.
        List<TemplateElement> targets = Stage.Selection.Where(s => !Stage.Locked.Contains(s)).ToList();
        if (targets.Count < 3)
        {
            EditorFields.Problem(this, "Elige tres piezas o más (Ctrl + clic) para repartirlas.", "Repartir");
            return;
        }

        // Any Tag other than "h", including none, means vertical.
        bool horizontal = (sender as Button)?.Tag is "h";
        List<TemplateElement> list = targets.OrderBy(s => horizontal ? s.X : s.Y).ToList();
        double start = horizontal ? list[0].X : list[0].Y;
        double end = horizontal ? list.Max(s => s.X + s.W) : list.Max(s => s.Y + s.H);
        // The first piece stays and the free space is split evenly. For pieces at X 0, 50 and 500,
        // each 100 wide, the span is 0 to 600 and gap = (600 - 300) / 2 = 150, giving X 0, 250 and
        // 500. Overlapping pieces give a negative gap.
        double gap = (end - start - list.Sum(s => horizontal ? s.W : s.H)) / (list.Count - 1);
        double at = start;
        foreach (TemplateElement s in list)
        {
            if (horizontal)
            {
                s.X = Math.Round(at);
                // at keeps the unrounded sum, so rounding does not build up along the row.
                at += s.W + gap;
            }
            else
            {
                s.Y = Math.Round(at);
                at += s.H + gap;
            }

            Stage.Place(s);
        }

        AfterMove();
    }

    /// <summary>Tras alinear o repartir: se redibuja la selección, se
    /// muestra la posición y se anota el cambio.</summary>
    private void AfterMove()
    {
        Stage.RefreshSelection();
        Props.ShowPosition();
        Commit("");
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void Undo()
    {
        // A null from the history means there is nothing to undo, and the window is left as it is.
        if (_undo.Undo() is { } t)
            Replace(t);
    }

    private void Redo()
    {
        if (_undo.Redo() is { } t)
            Replace(t);
    }

    private void Replace(TitleTemplate t)
    {
        //  Selección, ocultas y bloqueadas se recuerdan por posición y se
        //  recuperan en la plantilla que llega: son estado de trabajo, no
        //  contenido.
        Stage.StopPlay();
        // These indices must be taken here, against the outgoing _work, because Indices reads
        // _work and it is replaced next. Resolve then maps them into t and drops any index past
        // its end: a selected piece at index 4 comes back as t.Elements[4] only if t has five or
        // more pieces.
        int[] sel = Indices(Stage.Selection), hid = Indices(Stage.Hidden), lck = Indices(Stage.Locked);

        _work = t;
        Stage.Hidden.Clear();
        Stage.Hidden.UnionWith(Resolve(hid));
        Stage.Locked.Clear();
        Stage.Locked.UnionWith(Resolve(lck));
        // The selection is emptied before Load, so Stage.Select starts from the resolved pieces
        // alone.
        Stage.Selection.Clear();

        Stage.Load(_work, _theme);
        Stage.Select(Resolve(sel));
        Layers.Show(_work, Stage.Selection, Stage.Hidden, Stage.Locked);
        FieldsPanel.Show(_work);
        ShowTemplate();
        ShowProps();
        UpdateUndoButtons();

        int[] Indices(IEnumerable<TemplateElement> set) =>
            set.Select(e => _work.Elements.IndexOf(e)).Where(i => i >= 0).ToArray();
        IEnumerable<TemplateElement> Resolve(IEnumerable<int> idx) =>
            idx.Where(i => i < t.Elements.Count).Select(i => t.Elements[i]);
    }

    // -----------------------------------------------------------------
    //  Pestaña de plantilla
    // -----------------------------------------------------------------

    private static readonly string[] Categories =
        ["Zócalos", "Entrevistas", "Radio", "Deportes", "Avisos"];

    /// <summary>Animaciones de entrada y salida que ofrece el editor.</summary>
    private static readonly (string value, string text)[] Animations =
    [
        ("Fade", "Fade"), ("SlideUp", "Slide arriba"), ("SlideLeft", "Slide lateral"), ("Wipe", "Wipe"), ("None", "Sin animación")
    ];

    private void HookTemplateTab()
    {
        // Each animation combo gets one item per entry, showing the Spanish text and carrying the
        // stored value in Tag.
        foreach (ComboBox c in new[] { CboAnimIn, CboAnimOut })
            foreach ((string value, string text) in Animations)
                c.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        foreach (string c in Categories)
            CboCategory.Items.Add(c);

        // Every keystroke in the name box commits under the "name" key.
        TxtName.TextChanged += (_, _) =>
        {
            if (_showingTemplate)
                return;
            _work.Name = TxtName.Text;
            Commit("name");
        };
        // The category is applied on leaving the combo and on a pick from its list. The pick is
        // deferred through the dispatcher so it reads Text after the combo has updated it.
        // ApplyCategory ignores an unchanged value, so both paths firing give one commit.
        CboCategory.LostFocus += (_, _) => ApplyCategory();
        CboCategory.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(ApplyCategory);
        CboAnimIn.SelectionChanged += (_, _) =>
        {
            if (_showingTemplate)
                return;
            // "Fade" is the fallback value handed to EditorFields.Value.
            _work.AnimationIn = EditorFields.Value(CboAnimIn, "Fade");
            Commit("");
        };
        CboAnimOut.SelectionChanged += (_, _) =>
        {
            if (_showingTemplate)
                return;
            _work.AnimationOut = EditorFields.Value(CboAnimOut, "Fade");
            Commit("");
        };
        // Both number boxes go through ApplyTemplateNumbers when GraphicEditing reports a commit,
        // and both values are read each time.
        GraphicEditing.OnCommit(TxtAnimMs, ApplyTemplateNumbers);
        GraphicEditing.OnCommit(TxtDuration, ApplyTemplateNumbers);
    }

    private void ShowTemplate()
    {
        _showingTemplate = true;
        TxtName.Text = _work.Name;
        // A category not in the fixed list is added to the combo so it can be shown and picked
        // again.
        if (!string.IsNullOrWhiteSpace(_work.Category) && !CboCategory.Items.Contains(_work.Category))
            CboCategory.Items.Add(_work.Category);
        CboCategory.Text = _work.Category;
        // An animation value not in the list is shown as Fade. _work keeps its own value until the
        // user picks one.
        EditorFields.Select(CboAnimIn, Animations.Any(a => a.value == _work.AnimationIn)
            ? _work.AnimationIn : "Fade");
        EditorFields.Select(CboAnimOut, Animations.Any(a => a.value == _work.AnimationOut)
            ? _work.AnimationOut : "Fade");
        TxtAnimMs.Text = _work.AnimationMs.ToString();
        TxtDuration.Text = _work.DurationSec.ToString();
        _showingTemplate = false;
    }

    /// <summary>Category is edited in the combo (it can be a
    /// new one), comparing with the last one is not re-applying it.</summary>
    private void ApplyCategory()
    {
        if (_showingTemplate)
            return;
        // Blank text is ignored, so the category cannot be cleared here.
        string value = (CboCategory.Text ?? string.Empty).Trim();
        if (value.Length == 0 || value == _work.Category)
            return;
        _work.Category = value;
        Commit("category");
    }


    /// <summary>Duración de la animación (ms) y permanencia en pantalla (s),
    /// dentro de sus límites.</summary>
    private void ApplyTemplateNumbers()
    {
        if (_showingTemplate)
            return;
        // Milliseconds are clamped to 0–10000 and seconds to 0–86400 (24 × 3600), with the current
        // values passed as fallbacks.
        int ms = GraphicEditing.Int(TxtAnimMs, 0, 10000, _work.AnimationMs);
        double sec = GraphicEditing.Number(TxtDuration, 0, 24 * 3600.0, _work.DurationSec);
        // The normalised values are written back under the guard, so showing them does not run
        // this method again.
        _showingTemplate = true;
        TxtAnimMs.Text = ms.ToString();
        TxtDuration.Text = sec.ToString();
        _showingTemplate = false;
        // Nothing is committed when both values are unchanged.
        if (ms == _work.AnimationMs && sec == _work.DurationSec)
            return;
        _work.AnimationMs = ms;
        _work.DurationSec = sec;
        Commit("");
    }

    // -----------------------------------------------------------------
    //  Guardar / cerrar / zoom
    // -----------------------------------------------------------------

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pending numbers are applied first, so a value still being typed is part of what is
        // saved.
        ApplyTemplateNumbers();

        // A whitespace-only name or a template with no pieces stops the save and opens the third
        // tab with a message.
        string? problem =
            string.IsNullOrWhiteSpace(_work.Name) ? "Escribe un nombre para la plantilla."
            : _work.Elements.Count == 0 ? "La plantilla no tiene ninguna pieza." : null;
        if (problem != null)
        {
            Tabs.SelectedIndex = 2;
            EditorFields.Problem(this, problem, "Revisa la plantilla");
            return;
        }

        Stage.StopPlay();
        // A copy goes out, so edits left in _work cannot reach Result. The name is trimmed and the
        // built-in mark cleared on the copy only.
        TitleTemplate saved = TemplateUndo.Copy(_work);
        saved.Name = saved.Name.Trim();
        saved.BuiltIn = false;
        Result = saved;
        // _saved is set before DialogResult, which closes the window and runs OnClosing, so the
        // unsaved-changes prompt is skipped.
        _saved = true;
        DialogResult = true; // the editor keeps the template
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Playback stops on every close, saved or not.
        Stage.StopPlay();
        if (_saved || !_undo.Dirty)
            return;
        // Any answer other than Yes cancels the close.
        if (ThemedMessageBox.Show(this,
                "Hay cambios sin guardar en la plantilla.\n\n¿Salir sin guardarlos?",
                "Cambios sin guardar",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Typed numbers are applied first so the preview uses them.
        ApplyTemplateNumbers();
        Stage.PlayEntry();
    }

    private void Zoom_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed with the invariant culture, so "0.5" reads the same in any locale. A
        // missing or non-numeric tag changes nothing.
        if ((sender as Button)?.Tag is string tag
            && double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
            Stage.Zoom = z;
    }
}
