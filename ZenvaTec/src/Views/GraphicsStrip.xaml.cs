/*
 * Code-behind for a strip of graphic tiles. When the DataContext becomes a MainViewModel, Bind
 * merges all of its GraphicsService collections into one tile source. Clicks, context-menu items
 * and add-menu items pass the tile's ScreenGraphic to the graphics controller. Before a tile menu
 * shows, TileMenu_Opened adjusts its items to the graphic's state and to the current preview. That
 * method finds items by position: toggle at index 0, take-live at index 1 and edit at index 3.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

public partial class GraphicsStrip : UserControl
{
    public GraphicsStrip()
    {
        InitializeComponent();
        // Binding happens on each DataContext change, so a new view model replaces the tile
        // source; the constructor sets none.
        DataContextChanged += (_, _) => Bind();
    }

    private GraphicsController Do => GraphicsController.For(this);

    private void Bind()
    {
        // Any other DataContext, including null, leaves the previous ItemsSource in place.
        if (DataContext is not MainViewModel vm) return;
        GraphicsService gfx = vm.Graphics;

        // Unified library: one view over every graphics collection, templates included.
        CompositeCollection comp = new()
        {
            new CollectionContainer { Collection = gfx.Logos },
            new CollectionContainer { Collection = gfx.CGTexts },
            new CollectionContainer { Collection = gfx.Banners },
            new CollectionContainer { Collection = gfx.Tickers },
            new CollectionContainer { Collection = gfx.Timers },
            new CollectionContainer { Collection = gfx.TemplateGraphics },
        };
        // CollectionContainer entries follow their source collections when those raise change
        // notifications, so tiles track additions and removals without calling Bind again.
        Tiles!.ItemsSource = comp;
    }

    private static ScreenGraphic? GraphicOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as ScreenGraphic;

    private void Tile_Click(object sender, MouseButtonEventArgs e)
    {
        if (GraphicOf(sender) is { } g) Do.Toggle(g);
    }

    /// <summary>Season the tile menu: the preview toggle only where the graphic can
    /// render, take-live disabled while already live, and "Editar" by the right name.</summary>
    private void TileMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Menus with two items or fewer are left unchanged, because indexes 0 and 1 are read
        // without further checks below.
        if (sender is not ContextMenu menu || menu.Items.Count <= 2) return;
        if (menu.DataContext is not ScreenGraphic g) return;

        bool supported = GraphicVisual.Supports(g);
        ScreenGraphic? preview = (DataContext as MainViewModel)?.Graphics.PreviewGraphic;
        // A match needs both the same Id and the same runtime type, so a logo and a banner that
        // share Id 3 do not count as the same preview.
        bool previewing = preview != null && preview.Id == g.Id && preview.GetType() == g.GetType();

        if (menu.Items[0] is MenuItem toggle)
        {
            toggle.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            toggle.Header = previewing ? "Quitar de Preview" : "Preview";
        }
        if (menu.Items[1] is MenuItem take) take.IsEnabled = !g.IsActive;
        // Index 3 is read only when at least four items exist; the item at index 2 is never
        // changed here.
        if (menu.Items.Count > 3 && menu.Items[3] is MenuItem edit)
            edit.Header = g is TemplateGraphic ? "Editar campos..." : "Editar...";
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (GraphicOf(sender) is { } g) Do.TogglePreview(g);
    }

    private void TakeLive_Click(object sender, RoutedEventArgs e)
    {
        if (GraphicOf(sender) is { } g) Do.TakeLive(g);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (GraphicOf(sender) is { } g) Do.Edit(g);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (GraphicOf(sender) is { } g) Do.Delete(g);
    }

    /// <summary>Open the built-graphics menu right above the pill that opened it.</summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The target and placement are set before IsOpen, so the menu opens anchored above
        // AddButton rather than at the mouse position.
        var menu = AddButton.ContextMenu!;
        menu.PlacementTarget = AddButton;
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }

    private void AddLogo_Click(object? _, RoutedEventArgs __) => Do.AddLogo();
    private void AddTitle_Click(object? _, RoutedEventArgs __) => Do.AddTitle();
    private void AddBanner_Click(object? _, RoutedEventArgs __) => Do.AddBanner();
    private void AddTicker_Click(object? _, RoutedEventArgs __) => Do.AddTicker();
    private void AddClock_Click(object? _, RoutedEventArgs __) => Do.AddClock();
    private void AddTemplate_Click(object? _, RoutedEventArgs __) =>
        TemplatesController.For(this).OpenGallery(null, null);
}
