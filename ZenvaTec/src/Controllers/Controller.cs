/*
 * Base for the window controllers: it holds the main view model and the owner window and offers
 * themed message box helpers. Subclass factories call ContextOf to get both from any element and
 * pass them to this constructor.
 */
using ZenvaTec.Dialogs;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>Lo común a todo control: la ventana y su datacontext.</summary>
public abstract class Controller
{
    protected Controller(MainViewModel vm, System.Windows.Window owner)
    {
        Vm = vm;
        Owner = owner;
    }

    protected MainViewModel Vm { get; }
    protected System.Windows.Window Owner { get; }

    protected static (MainViewModel Vm, System.Windows.Window Owner) ContextOf(System.Windows.FrameworkElement view)
    {
        // The owner is the view itself if it is a Window, otherwise its containing window,
        // otherwise the application's main window.
        var owner = view as System.Windows.Window
                    ?? System.Windows.Window.GetWindow(view)
                    ?? System.Windows.Application.Current.MainWindow;
        // The view model comes from the view's DataContext, then the owner's; if neither is a
        // MainViewModel this throws.
        var vm = (view.DataContext as MainViewModel) ?? (owner.DataContext as MainViewModel)
            ?? throw new System.InvalidOperationException("La vista no está conectada al ViewModel principal.");
        return (vm, owner);
    }

    /// <summary>
    /// True only when the user picks Yes; any other result counts as no.
    /// </summary>
    protected bool Confirm(string text, string caption = "ZenvaTec") =>
        ThemedMessageBox.Show(Owner, text, caption,
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
        == System.Windows.MessageBoxResult.Yes;

    protected void Info(string text, string caption = "ZenvaTec") =>
        ThemedMessageBox.Show(Owner, text, caption,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

    protected void Warn(string text, string caption = "ZenvaTec") =>
        ThemedMessageBox.Show(Owner, text, caption,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    protected void Fail(string text, string caption = "ZenvaTec") =>
        ThemedMessageBox.Show(Owner, text, caption,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
}
