/*
 * Code-behind for a panel whose row buttons take the ScreenGraphic from the clicked element's
 * DataContext and pass it to the graphics controller to toggle, edit or delete it. The add buttons
 * call the controller's add methods, and the template button opens the template gallery.
 */
using System.Windows.Controls;
using ZenvaTec.Controllers;
using ZenvaTec.Models;

namespace ZenvaTec.Views;

public partial class GraphicsPanel : UserControl
{
    public GraphicsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The controller is looked up through GraphicsController.For on every access and is never
    /// cached in a field.
    /// </summary>
    private GraphicsController Do => GraphicsController.For(this);

    /// <summary>
    /// This gives null when the sender is not a FrameworkElement or its DataContext is not a
    /// ScreenGraphic, and then the row handlers below do nothing.
    /// </summary>
    private static ScreenGraphic? RowOf(object sender) =>
        (sender as System.Windows.FrameworkElement)?.DataContext as ScreenGraphic;

    private void Toggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } g) Do.Toggle(g);
    }

    private void Edit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } g) Do.Edit(g);
    }

    private void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } g) Do.Delete(g);
    }

    private void AddLogo_Click(object? _, System.Windows.RoutedEventArgs __) => Do.AddLogo();
    private void AddTitle_Click(object? _, System.Windows.RoutedEventArgs __) => Do.AddTitle();
    private void AddBanner_Click(object? _, System.Windows.RoutedEventArgs __) => Do.AddBanner();
    private void AddTicker_Click(object? _, System.Windows.RoutedEventArgs __) => Do.AddTicker();
    private void AddClock_Click(object? _, System.Windows.RoutedEventArgs __) => Do.AddClock();
    private void OpenTemplates_Click(object? _, System.Windows.RoutedEventArgs __) =>
        TemplatesController.For(this).OpenGallery(null, null);
}
