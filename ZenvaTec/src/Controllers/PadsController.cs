/*
 * Turns pad-board requests from the UI (load a file, rename, set a hotkey, clear, add, rename or
 * remove a page) into dialogs and confirmations, then hands the actual change to the PadsViewModel
 * held by the main view model. Every dialog is parented to the owner window obtained when the
 * controller is built. Validation happens here before any call into Pads: the audio extension,
 * whether something is playing, page bounds, the last remaining page and the plan gate.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Orden sobre la botonera: cargar, renombrar, poner la hotkey.
/// </summary>
public sealed class PadsController : Controller
{
    private PadsController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    /// <summary>
    /// The constructor is private, so instances come only from here, using the view model and
    /// window that ContextOf yields for the view.
    /// </summary>
    public static PadsController For(System.Windows.FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new PadsController(vm, owner);
    }

    private PadsViewModel Pads => Vm.Pads;

    // ---- Los botones ----------------------------------------------------

    public static readonly string[] AudioExtensions =
        [".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac", ".aif", ".aiff"];

    /// <summary>¿Es un archivo de audio con el que se <see cref="Assign">puede cargar</see>?</summary>
    public static bool IsAudio(string path) =>
        AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public void ChooseFile(PadViewModel pad)
    {
        var dialog = new OpenFileDialog
        {
            Title = $"Audio para el botón {pad.Index + 1}",
            Filter = $"Audio|{string.Join(";", AudioExtensions.Select(e => "*" + e))}|Todos los archivos|*.*",
        };
        if (pad.HasFile)
        {
            // The dialog starts in the current file's folder only when the pad already has a file.
            dialog.InitialDirectory = Path.GetDirectoryName(pad.Definition.Path);
        }
        if (dialog.ShowDialog(Owner) == true)
        {
            Assign(pad, dialog.FileName);
        }
    }

    public void Assign(PadViewModel pad, string path)
    {
        // The check lowercases the extension, so "Song.MP3" passes, while a name without an
        // extension fails.
        if (!IsAudio(path))
        {
            Info($"«{Path.GetFileName(path)}» no es un archivo de audio.\n\n" +
                 "La botonera reproduce solo audio: MP3, WAV, WMA, M4A, AAC o FLAC.", "ZenvaTec");
            return;
        }
        // Replacing a pad that is on air cuts it, so only that case asks first. A silent pad is
        // replaced without asking.
        if (pad.IsPlaying && !Confirm(
                $"«{pad.Label}» está sonando al aire. ¿Cambiarlo por «{Path.GetFileNameWithoutExtension(path)}»? Se cortará.", "ZenvaTec"))
        {
            return;
        }
        // AssignAsync is not awaited, so Assign returns before the load finishes.
        Pads.AssignAsync(pad, path);
    }

    public void Rename(PadViewModel pad)
    {
        var dialog = new NameDialog("Nombre del botón", "Cómo se ve el botón:", pad.Label)
        {
            Owner = Owner,
        };
        if (dialog.ShowDialog() == true)
        {
            Pads.Rename(pad, dialog.Value);
        }
    }

    public void ChooseKey(PadViewModel pad)
    {
        var dialog = new KeyCaptureDialog(pad.Label, pad.Hotkey) { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            Pads.SetHotkey(pad, dialog.Value);
        }
    }

    public void Clear(PadViewModel pad)
    {
        // An empty pad is left untouched, and a loaded one is cleared only after confirmation.
        if (pad.HasFile && Confirm($"¿Quitar «{pad.Label}» de la botonera?\n\nEl archivo no se borra.", "ZenvaTec"))
        {
            Pads.Clear(pad);
        }
    }

    // ---- Las páginas ----------------------------------------------------

    /// <summary>
    /// Una página nueva, si el plan lo permite.
    /// </summary>
    public void AddPage()
    {
        // The gate receives the current page count, and false means no page is added.
        if (!ProGate.For(Owner).PadPage(Pads.PageCount))
        {
            return;
        }
        Pads.AddPage();
    }

    /// <summary>Le cambia el nombre a una página.</summary>
    public void RenamePage(int page)
    {
        // An out-of-range index is ignored without any message.
        if (page < 0 || page >= Pads.PageCount)
        {
            return;
        }
        var name = Pads.Pages[page];
        // When the name is too long, the dialog reopens prefilled with that text so it can be
        // shortened. The loop ends only on cancel or on a name within MaxPageNameLength.
        while (true)
        {
            var dialog = new NameDialog("Nombre de la página", "Cómo se ve la pestaña de la página:", name)
            {
                Owner = Owner,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            if (dialog.Value.Length <= PadsViewModel.MaxPageNameLength)
            {
                Pads.RenamePage(page, dialog.Value);
                return;
            }
            Info($"Usa un nombre más corto (hasta {PadsViewModel.MaxPageNameLength} letras): se ve en una pestaña chica.", "ZenvaTec");
            name = dialog.Value;
        }
    }

    /// <summary>Quita la página <paramref name="page"/> con sus botones — con aire, no; vacía, sin preguntar.</summary>
    public void RemovePage(int page)
    {
        if (page < 0 || page >= Pads.PageCount)
        {
            return;
        }
        var name = Pads.Pages[page];
        // The checks run in order: the last page is refused, then a page with something on air is
        // refused. Confirmation is asked only when the page has pads, so an empty page is removed
        // directly.
        if (Pads.PageCount == 1)
        {
            Info("La botonera necesita al menos una página.", "ZenvaTec");
            return;
        }
        if (Pads.IsPagePlaying(page))
        {
            Info($"En la página {name} hay algo sonando al aire. Córtalo antes de quitarla.", "ZenvaTec");
            return;
        }
        if (Pads.PageHasPads(page) && !Confirm($"¿Quitar la página {name} con sus botones?\n\n" +
                                               "Los archivos de audio no se borran.", "ZenvaTec"))
        {
            return;
        }
        Pads.RemovePage(page);
    }
}
