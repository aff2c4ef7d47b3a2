/*
 * Shows message boxes through the application's own MessageDialog, with the same Show overloads
 * and MessageBoxResult return as System.Windows.MessageBox. The full overload chooses one of three
 * paths. With no running application, it uses the system box. Off the UI thread, it hops onto the
 * dispatcher. Otherwise it shows a modal MessageDialog, attached to a suitable owner window when
 * one can be found.
 */
using ZenvaTec.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaTec.Dialogs
{
    // Reemplazo de MessageBox que usa el diálogo propio de la aplicación.
    public static class ThemedMessageBox
    {
        /// <summary>
        /// Every overload funnels into the last one with a null owner, no image and no default
        /// button; the caption defaults to "ZenvaTec".
        /// </summary>
        public static MessageBoxResult Show(
            string message)
            => Show(null, message, "ZenvaTec",
                MessageBoxButton.OK, MessageBoxImage.None,
                MessageBoxResult.None);

        public static MessageBoxResult Show(
            string message, string caption)
            => Show(null, message, caption,
                MessageBoxButton.OK, MessageBoxImage.None,
                MessageBoxResult.None);

        public static MessageBoxResult Show(
            string message, string caption,
            MessageBoxButton buttons)
            => Show(null, message, caption,
                buttons, MessageBoxImage.None,
                MessageBoxResult.None);

        /// <summary>
        /// defaultResult is optional here, so this overload also serves a four-argument call that
        /// passes an image.
        /// </summary>
        public static MessageBoxResult Show(
            string message, string caption,
            MessageBoxButton buttons,
            MessageBoxImage image,
            MessageBoxResult defaultResult
                = MessageBoxResult.None)
            => Show(null, message, caption,
                buttons, image, defaultResult);

        public static MessageBoxResult Show(
            Window? owner, string message)
            => Show(owner, message, "ZenvaTec",
                MessageBoxButton.OK, MessageBoxImage.None,
                MessageBoxResult.None);

        public static MessageBoxResult Show(
            Window? owner, string message, string caption)
            => Show(owner, message, caption,
                MessageBoxButton.OK, MessageBoxImage.None,
                MessageBoxResult.None);

        public static MessageBoxResult Show(
            Window? owner, string message, string caption,
            MessageBoxButton buttons)
            => Show(owner, message, caption, buttons,
                MessageBoxImage.None,
                MessageBoxResult.None);

        public static MessageBoxResult Show(
            Window? owner, string message, string caption,
            MessageBoxButton buttons, MessageBoxImage image,
            MessageBoxResult defaultResult
                = MessageBoxResult.None)
        {
            Application? app = Application.Current;
            // With no Application or a dispatcher that is shutting down, the standard WPF
            // MessageBox is used, so a message can still appear before the app starts or while it
            // closes.
            if (app is null ||
                app.Dispatcher.HasShutdownStarted)
            {
                return MessageBox.Show(message, caption,
                    buttons, image, defaultResult);
            }

            // A call from another thread is run synchronously on the UI thread by re-entering this
            // same method. The caller blocks until the dialog closes and then gets its result.
            if (!app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(
                    () => Show(owner, message, caption,
                        buttons, image, defaultResult));
            }

            // An explicit owner is kept. Otherwise the first active window is used, then the main
            // window if it is loaded. If neither exists, owner stays null.
            owner ??= app.Windows.OfType<Window>()
                          .FirstOrDefault(w => w.IsActive)
                      ?? (app.MainWindow?.IsLoaded == true
                          ? app.MainWindow
                          : null);

            MessageDialog dialog = new(
                message, caption, buttons, image,
                defaultResult);

            // Owner is set only on a visible window, since WPF rejects an owner that has not been
            // shown; the reference check rules out a window owning itself.
            if (owner != null &&
                owner.IsVisible &&
                !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
            }
            else
            {
                // Without an owner, the dialog is centred on the screen.
                dialog.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
            }

            // ShowDialog blocks until the dialog closes. The answer is taken from the dialog's
            // Result, not from ShowDialog's bool?.
            dialog.ShowDialog();
            return dialog.Result;
        }
    }
}
