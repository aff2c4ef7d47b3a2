using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Tema claro/oscuro. Al cambiar el tema se sustituye el diccionario de
/// colores entero de los recursos de la aplicación y la barra de título
/// nativa se ajusta a través de DWM.
/// </summary>
public static class ThemeService
{
    private const string LightUri = "Themes/Colors.Light.xaml";
    private const string DarkUri = "Themes/Colors.Dark.xaml";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Preferencia elegida en las opciones.</summary>
    public static ThemePreference Mode { get; private set; }

    /// <summary>Tema efectivamente aplicado tras resolver «Sistema».</summary>
    public static AppTheme Current { get; private set; }

    public static event EventHandler<AppTheme>? ThemeChanged;

    private static bool _initialized;

    /// <summary>
    /// Llamar al inicio del arranque: lee la preferencia de settings.json,
    /// aplica el tema y se engancha a los cambios del sistema y a la carga
    /// de cada ventana. Seguro de llamar varias veces.
    /// </summary>
    public static void Initialize(string appDataPath)
    {
        // The default is System when settings.json is missing, unreadable or has no theme.
        var preference = ThemePreference.System;
        try
        {
            var path = Path.Combine(appDataPath, "settings.json");
            if (File.Exists(path))
                preference = ParseMode(JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path))?.Theme);
        }
        catch
        {
            // Preferencias ilegibles: se sigue al sistema.
        }

        // Handlers are attached only once. Later calls just reread the preference and apply it
        // again.
        if (!_initialized)
        {
            _initialized = true;
            // The class handler covers windows created later: each one gets its title bar set once
            // it has loaded and has a handle.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => ApplyTitleBar((Window)s)));
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
        SetMode(preference);
    }

    /// <summary>Fija la preferencia y aplica el tema resultante.</summary>
    public static void SetMode(ThemePreference mode)
    {
        Mode = mode;
        Apply(mode switch
        {
            ThemePreference.Light => AppTheme.Light,
            ThemePreference.Dark => AppTheme.Dark,
            _ => WindowsTheme()
        });
    }

    /// <summary>Tema al que apunta el sistema (por defecto, claro si no se puede leer).</summary>
    public static AppTheme WindowsTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only a stored int 0 means dark. A missing key, a missing value or a non-int value
            // all give light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0
                ? AppTheme.Dark : AppTheme.Light;
        }
        catch
        {
            return AppTheme.Light;
        }
    }

    private static void Apply(AppTheme theme)
    {
        var app = Application.Current;
        if (app == null) return;

        // The colors dictionary is swapped only when the theme changes or none is present. Title
        // bars are reapplied on every call.
        if (theme != Current || !HasColorsDictionary(app))
        {
            var merged = app.Resources.MergedDictionaries;
            var dict = new ResourceDictionary
            {
                Source = new Uri(theme == AppTheme.Dark ? DarkUri : LightUri, UriKind.Relative)
            };
            int index = IndexOfColors(app);
            // Replacing at the found index keeps the dictionary's position in the merged list;
            // when absent it goes first.
            if (index >= 0) merged[index] = dict; else merged.Insert(0, dict);
        }

        // This is computed before Current is updated, so ThemeChanged fires only on a real change.
        // The first apply does not fire it if the theme equals Current's initial value.
        bool changed = theme != Current;
        Current = theme;
        foreach (Window w in app.Windows) ApplyTitleBar(w);
        if (changed) ThemeChanged?.Invoke(null, theme);
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The system event may arrive off the UI thread, so the work goes through the dispatcher.
        // Mode is checked again there because it can change before the callback runs.
        if (e.Category != UserPreferenceCategory.General || Mode != ThemePreference.System) return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (Mode == ThemePreference.System && WindowsTheme() != Current)
                SetMode(ThemePreference.System);
        });
    }

    /// <summary>Interpreta el valor guardado en settings.json ("System", "Light" o "Dark").</summary>
    public static ThemePreference ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "dark" => ThemePreference.Dark,
        "light" => ThemePreference.Light,
        _ => ThemePreference.System
    };

    /// <summary>
    /// This is the inverse of ParseMode. The values it writes parse back to the same mode.
    /// </summary>
    public static string ToStorageValue(ThemePreference mode) => mode switch
    {
        ThemePreference.Light => "Light",
        ThemePreference.Dark => "Dark",
        _ => "System"
    };

    private static bool HasColorsDictionary(Application app) => IndexOfColors(app) >= 0;

    private static int IndexOfColors(Application app)
    {
        var merged = app.Resources.MergedDictionaries;
        // The first merged dictionary whose Source contains "Colors." is treated as the theme
        // dictionary.
        return merged.Select((dict, i) => new { dict, i })
            .FirstOrDefault(x => x.dict.Source != null
                              && x.dict.Source.OriginalString.Contains("Colors.", StringComparison.OrdinalIgnoreCase))?.i ?? -1;
    }

    // DWM permite pintar la barra de título del color del tema.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DwmwaUseImmersiveDarkMode = 20;

    private static void ApplyTitleBar(Window window)
    {
        try
        {
            nint handle = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window is shown. The Loaded handler sets such windows
            // later.
            if (handle == IntPtr.Zero) return;
            int dark = Current == AppTheme.Dark ? 1 : 0;
            DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        }
        catch
        {
            // Sistemas sin DWM: la barra sigue como está.
        }
    }
}
