using System;
using System.Linq;
using Microsoft.Win32;

namespace ZenvaTec.Helpers;

/// <summary>
/// Arranque con el sistema (radio en el aire 24/7): mete ZENVATEC en
/// HKCU\…\Run. Activarlo con opciones de arranque de emisión automática
/// (p. ej. --radio) hace que al encender el equipo salga a antena solo.
/// </summary>
public static class AutostartHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZenvaTec";

    /// <summary>
    /// Empty when the process path is unavailable.
    /// </summary>
    private static string ExecutablePath => Environment.ProcessPath ?? string.Empty;

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        var value = key?.GetValue(ValueName) as string;
        // Matched by containing this executable's path, so an entry written from another install
        // location reads as disabled. Arguments are ignored.
        return !string.IsNullOrEmpty(value) && value.Contains(ExecutablePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Conecta el arranque con el sistema. Incluye al ejecutable los argumentos
    /// con los que se lanza la app ahora mismo (--radio, --parrilla).</summary>
    public static void SetEnabled(bool enabled)
    {
        // Opens the key for writing, creating it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // Skip(1) drops the executable itself. Arguments containing spaces are re-quoted so
            // they survive as single arguments.
            string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1)
                .Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
            // With no arguments, TrimEnd leaves just the quoted executable path.
            key.SetValue(ValueName, $"\"{ExecutablePath}\" {args}".TrimEnd());
        }
        else if (key.GetValue(ValueName) != null)
        {
            // Guarded because DeleteValue throws when the value is missing.
            key.DeleteValue(ValueName);
        }
    }
}
