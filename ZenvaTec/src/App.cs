/*
 * App: the two static members the services, the data layer and MainWindow read. App is a plain class
 * and not the WPF Application (ZenvaTecApp, in App.xaml): the services reach App.AppDataPath without
 * loading WPF, so they also run where WPF does not (the tests on Linux).
 */

namespace ZenvaTec
{
    public static class App
    {
        /// <summary>
        /// Carpeta de datos del usuario (%APPDATA%\ZenvaTec): ajustes, base de datos, registro,
        /// licencia y espacios de trabajo. OnStartup la crea antes de que nada escriba en ella.
        /// </summary>
        public static string AppDataPath { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenvaTec");

        /// <summary>
        /// Set when Windows logs off or shuts down, before the windows close; MainWindow passes it
        /// to the view model's Shutdown so running streams resume on the next start.
        /// </summary>
        public static bool IsSystemShuttingDown { get; internal set; }
    }
}
