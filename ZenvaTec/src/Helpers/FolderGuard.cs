using Microsoft.Win32;
using ZenvaTec.Dialogs;
using System;
using System.IO;
using System.Windows;

namespace ZenvaTec.Helpers;

/// <summary>
/// Comprueba que una carpeta admite escritura y, si no, pide otra. Vale usado
/// por la captura, el archivo de repeticiones y la exportación de la playlist.
/// </summary>
public static class FolderGuard
{
    public static bool Usable(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // Creates the folder if it is missing. Any exception here or below means the folder is
            // unusable.
            Directory.CreateDirectory(folder);
            // The process id in the name keeps two running instances from clashing on the same
            // probe file.
            string probe = System.IO.Path.Combine(folder, $".zenvatec-prueba-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string? Ask(Window owner, string? current, string purpose)
    {
        // Repeats until a writable folder is chosen; cancelling returns null.
        while (true)
        {
            var dialog = new OpenFolderDialog
            {
                Title = $"No se puede guardar en «{current}». Elige dónde guardar {purpose}",
            };
            if (dialog.ShowDialog(owner) != true) return null;
            if (Usable(dialog.FolderName)) return dialog.FolderName;
            ThemedMessageBox.Show(owner, $"No se puede escribir en «{dialog.FolderName}». Elige otra carpeta.",
                "Carpeta", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The next dialog title names the folder that was just rejected.
            current = dialog.FolderName;
        }
    }

    /// <summary>Devuelve la carpeta pedida si es usable, o la que haya elegido.</summary>
    public static string? Ensure(Window owner, string? folder, string purpose)
        => Usable(folder) ? folder : Ask(owner, folder, purpose);
}
