using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenvaTec.Models;

namespace ZenvaTec.Controls;

/// Panel de capas del editor de plantillas.
/// Una fila por pieza, en orden de Z descendente (la de arriba es la que queda encima).
/// Cada fila: icono de qué es, nombre editable, y dos interruptores:
///  · ojo  = se oculta/muestra mientras trabajas; no cambia lo que sale al aire.
///  · candado = bloqueada: no se elige ni se mueve en el lienzo.
public sealed class TemplateDesignLayers : DockPanel
{
    public event Action<TemplateElement, bool>? Picked;       // (elemento, añadir a la selección)
    public event Action<TemplateElement>?       Renamed;
    public event Action<TemplateElement>?       ToggleHidden; // ojo
    public event Action<TemplateElement>?       ToggleLocked; // candado
    public event Action<string>?                Command;      // "up" | "down" | "duplicate" | "delete"

    private readonly StackPanel _rows = new();
    private readonly Dictionary<TemplateElement, Border> _byElement = new();

    public TemplateDesignLayers()
    {
        // Barra de orden abajo, con iconos Segoe MDL2 y tooltip
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (g, cmd, tip) in new (string g, string cmd, string tip)[]
        {
            ("\uE74A", "up",        "Subir (queda encima)"),
            ("\uE74B", "down",      "Bajar (queda debajo)"),
            ("\uE8C8", "duplicate", "Duplicar (Ctrl+D)"),
            ("\uE74D", "delete",    "Borrar (Supr)")
        })
        {
            var b = new Button { Content = g, ToolTip = tip, Width = 32, Height = 28 };
            b.SetResourceReference(StyleProperty, cmd == "delete" ? "IconDangerButton" : "IconButton");
            AutomationProperties.SetName(b, tip);
            // Listeners tell the buttons apart only by this string, so it must stay one of the
            // four names listed on the Command event.
            b.Click += (_, _) => Command?.Invoke(cmd);
            bar.Children.Add(b);
        }
        DockPanel.SetDock(bar, Dock.Bottom);
        Children.Add(bar);

        var border = new Border { BorderThickness = new Thickness(1) };
        border.SetResourceReference(Border.BorderBrushProperty, "PanelBorder");
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceSunken");
        // Scroll para plantillas con muchas piezas
        border.Child = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Children.Add(border);
    }

    /// Vuelve a pintar la lista. `selection` marca las filas resaltadas; las ocultas, atenuadas
    public void Show(TitleTemplate t, ICollection<TemplateElement> selection,
                     ISet<TemplateElement> hidden, ISet<TemplateElement> locked)
    {
        // Rows and the lookup are cleared together so Mark never restyles rows that are no longer
        // shown.
        _rows.Children.Clear();
        _byElement.Clear();
        // Rows run from highest Z to lowest, and equal Z values put the element later in Elements
        // first. For example, Z values 1, 1, 0 at indices 0, 1, 2 give rows in index order 1, 0,
        // 2.
        foreach (var e in t.Elements.Select((x, i) => (e: x, i)).OrderByDescending(x => x.e.Z).ThenByDescending(x => x.i).Select(x => x.e))
        {
            var row = Row(e, hidden.Contains(e), locked.Contains(e));
            _byElement[e] = row;
            _rows.Children.Add(row);
        }
        Mark(selection);
    }

    /// Resalta la(s) fila(s) de lo seleccionado sin repintar el panel entero.
    /// Barra fina a la izquierda + fondo de selección
    public void Mark(ICollection<TemplateElement> selection)
    {
        // Only rows built by the last Show are touched; selected elements that have no row are
        // ignored.
        foreach (var (e, row) in _byElement)
        {
            if (selection.Contains(e))
                row.SetResourceReference(Border.BackgroundProperty, "RowSelected");
            else
                row.Background = Brushes.Transparent;
            // Only the left edge gets a width, so the SelectionBrush set on the row shows as a
            // thin bar.
            row.BorderThickness = new Thickness(selection.Contains(e) ? 3 : 0, 0, 0, 0);
        }
    }

    private Border Row(TemplateElement e, bool hidden, bool locked)
    {
        // Icono = qué es la pieza
        var icon = new TextBlock
        {
            // Glifos Segoe MDL2, el mismo criterio que el resto del panel
            Text = e.Kind switch { "Text" => "\uE8D2", "Image" => "\uE91B", _ => "\uE739" },
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
            ToolTip = e.Kind switch { "Text" => "Texto", "Image" => "Imagen", _ => "Rectángulo" }
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");

        var name = new TextBox
        {
            Text = e.Name, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(2, 0, 2, 0),
            MinHeight = 0
        };
        AutomationProperties.SetName(name, "Nombre de la pieza");
        if (hidden) name.Opacity = 0.5;
        name.LostFocus += (_, _) => CommitName();
        // Handled stops Enter from reaching the row or any parent handler.
        name.KeyDown += (_, k) => { if (k.Key == Key.Enter) { CommitName(); Keyboard.ClearFocus(); k.Handled = true; } };
        // Al dar el teclado a la fila, el lienzo la selecciona
        name.GotKeyboardFocus += (_, _) => Picked?.Invoke(e, false);

        void CommitName()
        {
            var nn = name.Text.Trim();
            // An empty or unchanged name puts back the current name and raises no Renamed. If
            // LostFocus also fires after Enter, this second commit sees an equal name and does
            // nothing.
            if (nn.Length == 0 || nn == e.Name) { name.Text = e.Name; return; }
            e.Name = nn;
            Renamed?.Invoke(e);
        }

        // Ojo = oculta mientras trabajas
        var eye = Toggle(hidden ? "\uED1A" : "\uE890",
                         hidden ? "Mostrar en el lienzo" : "Ocultar mientras editas (no cambia lo que sale al aire)",
                         () => ToggleHidden?.Invoke(e));
        // Candado = bloqueada. MDL2: Lock / Unlock
        var lockB = Toggle(locked ? "\uE72E" : "\uE785",
                           locked ? "Quitar el candado" : "Candado: no se elige ni se mueve en el lienzo",
                           () => ToggleLocked?.Invoke(e));
        // The open lock is dimmed so locked rows stand out.
        if (!locked) lockB.Opacity = 0.45;

        var grid = new Grid { Height = 30 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon stays in column 0 by default.
        Grid.SetColumn(name, 1); Grid.SetColumn(eye, 2); Grid.SetColumn(lockB, 3);
        grid.Children.Add(icon); grid.Children.Add(name); grid.Children.Add(eye); grid.Children.Add(lockB);

        var row = new Border { Child = grid, Tag = e };
        row.SetResourceReference(Border.BorderBrushProperty, "SelectionBrush");
        // Pinchar la fila (que no sea el nombre) la selecciona en el lienzo; con Ctrl se añade
        row.MouseLeftButtonDown += (_, m) =>
        {
            // Clicks inside the name box are left to the TextBox for editing. Its GotKeyboardFocus
            // already raises Picked, without adding to the selection.
            if (m.OriginalSource is DependencyObject d && IsInside(d, name)) return;
            Picked?.Invoke(e, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
        };
        return row;
    }

    private static Button Toggle(string glyph, string tip, Action click)
    {
        // The toggles never take keyboard focus, so clicking one leaves focus where it was.
        var b = new Button { Content = glyph, ToolTip = tip, Width = 28, Height = 26, Focusable = false };
        b.SetResourceReference(StyleProperty, "IconButton");
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    private static bool IsInside(DependencyObject d, DependencyObject parent)
    {
        // This walks visual parents and falls back to logical parents for non-Visual sources such
        // as text content elements, which have no visual parent.
        for (DependencyObject? c = d; c != null; c = c is Visual ? VisualTreeHelper.GetParent(c) : LogicalTreeHelper.GetParent(c))
            if (ReferenceEquals(c, parent)) return true;
        return false;
    }
}
