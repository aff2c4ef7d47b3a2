/*
 * The start of ZenvaTec. Main lets Velopack handle its install and update hooks first, then runs
 * the WPF application. OnStartup makes the data folder, installs the global exception handlers,
 * applies the theme, shows the splash on a thread of its own, prepares the database, builds the
 * view model and the main window, and hands one to the other. The view model's Shutdown runs from
 * MainWindow.Window_Closing; OnExit only lets a downloaded update apply once the process is gone.
 * AppDataPath and IsSystemShuttingDown, which the services read, are in App (App.cs).
 */

using System.Windows;
using System.Windows.Threading;
using Velopack;
using ZenvaTec.Data;
using ZenvaTec.Dialogs;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec
{
    public partial class ZenvaTecApp : Application
    {
        /// <summary>Null until the view model is built; the exception handlers log through it.</summary>
        private MainViewModel? _vm;

        [STAThread]
        public static void Main()
        {
            // Must come first: on Velopack's install, update and uninstall hooks it does its work and
            // exits before any window or file is touched.
            VelopackApp.Build().Run();
            ZenvaTecApp app = new();
            app.InitializeComponent();
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Directory.CreateDirectory(App.AppDataPath);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Before any window: it merges the colors dictionary and hooks every window's title bar.
            ThemeService.Initialize(App.AppDataPath);

            StartupSplashWindow splash = ShowSplash();
            SetStatus(splash, "Preparando la base de datos…");
            // The view model queries the commercial tables while it is built, so the schema must
            // exist first; UpgradeSchema adds the columns an older database lacks.
            using (AppDbContext db = AppDbContext.Create())
            {
                db.Database.EnsureCreated();
                AppDbContext.UpgradeSchema(db);
            }

            SetStatus(splash, "Iniciando el motor…");
            // Built on this thread: the view model and its services take Application.Current's
            // dispatcher as the UI thread.
            _vm = new MainViewModel();

            SetStatus(splash, "Cargando el espacio de trabajo…");
            MainWindow window = new();
            // Controllers and dialogs take Application.Current.MainWindow as their owner.
            MainWindow = window;
            // Once only: each call would add another theme subscription and another burn-in.
            window.InitializeAfterStartup(_vm);
            window.Show();
            CloseSplash(splash);
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Set before WPF closes the windows, so Window_Closing already sees it.
            App.IsSystemShuttingDown = true;
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Velopack's applier waits for this process to end before it replaces the files.
            _vm?.Updates?.ApplyOnExit();
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // A failure while starting is left unhandled: it ends the process as a fatal error.
            if (_vm is null) return;
            _vm.Logger.Error("Error de interfaz", e.Exception);
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Before the view model exists there is no logger of its own; a plain one still writes
            // the failure to the log file.
            LoggingService logger = _vm?.Logger ?? new LoggingService();
            if (e.ExceptionObject is Exception ex) logger.Error("Error fatal", ex);
            else logger.Error($"Error fatal: {e.ExceptionObject}");
            // A crash never reaches Shutdown, so the error reports still pending are sent now.
            _vm?.ErrorReports?.FlushOnClose();
        }

        /// <summary>
        /// The splash runs on a UI thread of its own, so its animation keeps moving while this
        /// thread is busy starting the engine.
        /// </summary>
        private static StartupSplashWindow ShowSplash()
        {
            StartupSplashWindow? splash = null;
            using ManualResetEventSlim shown = new();
            Thread thread = new(() =>
            {
                splash = new StartupSplashWindow();
                splash.Show();
                shown.Set();
                Dispatcher.Run();
            })
            {
                IsBackground = true,
                Name = "Splash",
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.Wait();
            return splash!;
        }

        private static void SetStatus(StartupSplashWindow splash, string message) =>
            splash.Dispatcher.Invoke(() => splash.SetStatus(message));

        private static void CloseSplash(StartupSplashWindow splash)
        {
            splash.Dispatcher.Invoke(splash.Close);
            splash.Dispatcher.InvokeShutdown();
        }
    }
}
