/*
 * Builds a 3×3 grid of buttons for picking an anchor position. The caller places each cell with
 * Add and gives it a value string, and clicking that button raises Picked with the value. Each
 * button shows a small bordered "screen" with a marker pushed to the side or corner that matches
 * the cell's row and column. Setting Active tags the button whose value matches with "Activo" and
 * clears the tag on all the others.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenvaTec.Controls;

/// <summary>
/// Cuadrícula de 3×3 para escoger dónde se pega un texto. Cada celda
/// es un botón con una pantalla en miniatura que marca ese lado.
/// </summary>
public sealed class AnchorPad : Grid
{
    public event Action<string>? Picked;

    /// <summary>
    /// Keyed by value. Adding a second cell with the same value replaces the entry, so Active then
    /// reaches only the later button.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new();

    public AnchorPad()
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        // Three auto-sized rows and three columns, so the row and column given to Add should be 0
        // to 2.
        for (var i = 0; i < 3; i++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
    }

    public void Add(int row, int column, string value, string name)
    {
        var corner = new Border { Width = 9, Height = 7 };
        // Column 0 pushes the marker left, 2 pushes it right, and anything else centres it. For
        // example, row 0 and column 2 give a top-right marker.
        corner.HorizontalAlignment = column switch
        {
            0 => HorizontalAlignment.Left,
            2 => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center,
        };
        corner.VerticalAlignment = row switch
        {
            0 => VerticalAlignment.Top,
            2 => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center,
        };
        corner.SetResourceReference(Border.BackgroundProperty, "PrimaryText");

        var screen = new Border
        {
            Width = 30,
            Height = 20,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            Child = corner,
        };
        screen.SetResourceReference(Border.BorderBrushProperty, "PanelBorder");

        var button = new Button
        {
            Content = screen,
            ToolTip = name,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(4),
        };
        button.SetResourceReference(StyleProperty, "SegmentButton");
        AutomationProperties.SetName(button, name);
        // The lambda captures value, so each button reports its own string.
        button.Click += (_, _) => Picked?.Invoke(value);

        SetRow(button, row);
        SetColumn(button, column);
        Children.Add(button);
        _buttons[value] = button;
    }

    /// <summary>
    /// La que corresponde a lo escrito marca «Activo».
    /// </summary>
    public string Active
    {
        set
        {
            foreach (var (name, button) in _buttons)
            {
                // The comparison is exact and case-sensitive. A value that matches no cell clears
                // every tag.
                button.Tag = name == value ? "Activo" : null;
            }
        }
    }
}
