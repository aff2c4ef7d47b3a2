using System;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Chat de la comunidad y de la sala del programa, a un clic desde la barra de pestañas. La lógica
/// vive en <see cref="CommunityController"/>; aquí solo se atiende lo de pantalla.
/// </summary>
public partial class CommunityPanel : UserControl
{
    private CommunityViewModel? _community;

    public CommunityPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private CommunityController Controller => CommunityController.For(this);

    private void Attach()
    {
        // Loaded can fire more than once; the null check keeps a later Loaded from subscribing
        // twice to the same collection.
        if (_community is null && DataContext is MainViewModel main && main.Community is { } community)
        {
            _community = community;
            community.Messages.CollectionChanged += Messages_Changed;
            community.PanelOpen = IsVisible;
        }
    }

    private void Detach()
    {
        if (_community is null)
            return;
        // Unsubscribing lets the messages collection let go of this panel; clearing the field lets
        // the next Loaded attach again.
        _community.Messages.CollectionChanged -= Messages_Changed;
        _community.PanelOpen = false;
        _community = null;
    }

    private void Panel_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (_community is not null)
            _community.PanelOpen = IsVisible;
    }

    // El chat sigue los mensajes solo si el usuario ya estaba al final: leyendo más arriba no se le
    // saca de donde está cada vez que llega uno nuevo.
    private void Messages_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Measured before the new item is laid out. Anything within 40 px of the bottom counts as
        // the end: ScrollableHeight 1000 with offset 965 still follows.
        bool atEnd = MessageScroll.VerticalOffset >= MessageScroll.ScrollableHeight - 40;
        // The scroll is deferred so it runs after layout has grown the content.
        if (e.Action == NotifyCollectionChangedAction.Reset || atEnd)
            Dispatcher.BeginInvoke(MessageScroll.ScrollToEnd);
    }

    private void Draft_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter falls through, so the draft box inserts a newline; plain Enter is marked
        // handled so it never reaches the text.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;
        e.Handled = true;
        Controller.Send();
    }

    private void Send_Click(object sender, System.Windows.RoutedEventArgs e) => Controller.Send();

    private void SendLog_Click(object sender, System.Windows.RoutedEventArgs e) => Controller.SendLog();

    private void Verify_Click(object sender, System.Windows.RoutedEventArgs e) => Controller.VerifyAccount();

    private void CloseNotice_Click(object sender, System.Windows.RoutedEventArgs e) => _community?.ClearNotice();

    private void CopyMessage_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is CommunityMessageItem item)
            Controller.Copy(item);
    }

    private void Report_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The report reason is the menu item's Tag; the parent Reportar item has no Tag and is
        // ignored.
        if (sender is not MenuItem { DataContext: CommunityMessageItem item } menu || menu.Tag is not string reason)
            return;
        Controller.Report(item, reason);
    }
}
