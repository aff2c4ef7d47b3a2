/*
 * Turns actions on an AUX player's panel into calls on that player's list and on the shared AUX
 * service held by the main view model. Each instance comes from For, which resolves the view model
 * and owner window from the view. Loaders that open a dialog change the list only when the user
 * accepts it, and load failures are shown with Fail. Drops, sends and opened lists put tracks into
 * this AUX's own list. Output choices skip the devices the main engine and the cue already use,
 * and rename and delete take streaming profiles and events into account.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Todo lo que hace un AUX lo deciden sus cargadores. La ventana solo encuentra
/// la pieza y delega — un jugador nuevo se maneja igual que los existentes.
/// </summary>
public sealed class AuxController : Controller
{
    /// <summary>
    /// Private, so instances only come from For with a resolved context.
    /// </summary>
    private AuxController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    public static AuxController For(System.Windows.FrameworkElement view)
    {
        // ContextOf throws InvalidOperationException when no MainViewModel is reachable from the
        // view.
        var (vm, owner) = ContextOf(view);
        return new AuxController(vm, owner);
    }

    // ---- cargadores del jugador ----

    public AuxViewModel Create()
    {
        // The service creates the player, and the view-model wrapper for it is then looked up by
        // the new definition's Id.
        var player = Vm.Aux.Create();
        return Vm.AuxOf(player.Definition.Id);
    }

    public void AddFiles(AuxViewModel aux)
    {
        var dlg = new OpenFileDialog
        {
            Filter = ZenvaTec.Helpers.MediaTypeDetector.GetOpenFileFilter(),
            Multiselect = true,
            Title = "Agregar a " + aux.Name
        };
        // ShowDialog returns bool?, so only an explicit true adds; with Multiselect, FileNames can
        // hold several paths added in one call.
        if (dlg.ShowDialog(Owner) == true) aux.Player.List.AddFiles(dlg.FileNames);
    }

    public void AddFolder(AuxViewModel aux)
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta a agregar a " + aux.Name };
        if (dlg.ShowDialog(Owner) == true) aux.Player.List.AddDirectory(dlg.FolderName);
    }

    public void AddUrl(AuxViewModel aux)
    {
        var dlg = new ZenvaTec.Dialogs.StreamUrlDialog { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // The stream entry carries the optional duration and end time entered in the dialog.
        aux.Player.List.AddSpecial(SpecialEntries.Stream(dlg.Url, dlg.ItemName,
            duration: dlg.Duration, until: dlg.Until));
    }

    public void AddRandom(AuxViewModel aux)
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta de donde elegir una pista al azar" };
        if (dlg.ShowDialog(Owner) != true) return;
        // The folder is scanned up front, so a folder with no media is rejected with a warning and
        // no entry is added.
        if (ZenvaTec.Services.RandomFolder.Files(dlg.FolderName).Count == 0)
        {
            Warn("Esa carpeta no tiene archivos de audio ni video."); return;
        }
        aux.Player.List.AddSpecial(SpecialEntries.RandomFile(dlg.FolderName));
    }

    public void OpenPlaylist(AuxViewModel aux)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Playlists|*.m3u;*.m3u8|Todos los archivos|*.*",
            Title = "Abrir playlist en " + aux.Name
        };
        if (dlg.ShowDialog(Owner) != true) return;
        // Any exception from the service is shown to the user with its message instead of
        // propagating.
        try { Vm.Aux.OpenPlaylist(aux.Player, dlg.FileName); }
        catch (System.Exception ex) { Fail("No se pudo abrir: " + ex.Message); }
    }

    public void SaveAs(AuxViewModel aux)
    {
        // An empty Path means the list was never saved. With "C:\Listas\tarde.m3u" the dialog
        // proposes "tarde.m3u" in "C:\Listas"; with "" it proposes the AUX name plus ".m3u".
        var current = aux.Player.Definition.Path;
        var dlg = new SaveFileDialog
        {
            Filter = "Playlist M3U (*.m3u)|*.m3u",
            FileName = current.Length > 0 ? System.IO.Path.GetFileName(current) : aux.Name + ".m3u",
            Title = "Guardar la lista de " + aux.Name
        };
        // The initial folder is set only if it still exists; otherwise the dialog uses its
        // default.
        if (current.Length > 0 && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(current)))
            dlg.InitialDirectory = System.IO.Path.GetDirectoryName(current);

        if (dlg.ShowDialog(Owner) != true) return;
        try { Vm.Aux.SavePlaylistAs(aux.Player, dlg.FileName); }
        catch (System.Exception ex) { Fail("No se pudo guardar: " + ex.Message); }
    }

    public void Clear(AuxViewModel aux)
    {
        // The extra line about the current track is added only while this AUX is playing.
        if (!Confirm("¿Vaciar la lista de «" + aux.Name + "»?"
                     + (aux.IsPlaying ? "\n\nLo que suena sigue hasta terminar." : ""), "Vaciar")) return;
        aux.Player.List.Clear();
        aux.Player.ResetPosition();
    }

    public void Remove(AuxViewModel aux, IReadOnlyList<PlaylistItem> items)
    {
        // An empty selection does nothing.
        if (items.Count == 0) return;
        aux.Player.List.RemoveMany(items);
    }

    public void PlayItem(AuxViewModel aux, PlaylistItem item)
    {
        // IndexOf gives -1 for an item that is not in this AUX's list, and then nothing is played.
        var index = aux.Items.IndexOf(item);
        if (index >= 0) aux.Player.PlayAt(index);
    }

    /// <summary>Soltar archivos sobre un AUX: entran a SU lista sin mezclarse con la principal.</summary>
    public bool Drop(AuxViewModel aux, System.Windows.IDataObject data, PlaylistItem? target)
    {
        // A null target leaves at null; otherwise it is the target's index in this AUX's items.
        int? at = target == null ? null : aux.Items.IndexOf(target);

        // A drag of tracks from within the app is checked first and inserted at the drop position.
        if (data.GetData(typeof(TrackDrag)) is TrackDrag drag)
        {
            aux.Player.List.InsertCopies(drag.Items, at);
            return true;
        }
        // False only when the data holds neither tracks nor a file list, so the caller knows the
        // drop was not handled.
        if (data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths) return false;

        // Files from every dropped path are gathered here and added in a single AddFiles call at
        // the end.
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (System.IO.Directory.Exists(path))
            {
                try
                {
                    // Folders are searched recursively, filtered to supported media and sorted by
                    // full path; if reading fails, nothing from that folder is added and the error
                    // is logged.
                    files.AddRange(System.IO.Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories)
                        .Where(ZenvaTec.Helpers.MediaTypeDetector.IsSupportedMedia)
                        .OrderBy(f => f));
                }
                catch (System.Exception ex) { Vm.Logger.Error("No se pudo leer la carpeta soltada", ex); }
            }
            else if (ZenvaTec.Helpers.M3UParser.IsPlaylistFile(path))
            {
                try
                {
                    // A playlist dropped on an empty AUX is opened as its list; on a non-empty one
                    // only its File entries are appended. A list with two files and one stream
                    // appends the two files.
                    if (aux.Items.Count == 0) Vm.Aux.OpenPlaylist(aux.Player, path);
                    else
                        files.AddRange(ZenvaTec.Helpers.M3UParser.Parse(path)
                            .Where(m => m.EntryKind == PlaylistEntryKind.File).Select(m => m.FilePath));
                }
                catch (System.Exception ex) { Vm.Logger.Error("No se pudo abrir la playlist soltada", ex); }
            }
            else if (System.IO.File.Exists(path) && ZenvaTec.Helpers.MediaTypeDetector.IsSupportedMedia(path))
            {
                // Plain files must exist and be supported media; other paths are skipped silently.
                files.Add(path);
            }
        }
        if (files.Count > 0) aux.Player.List.AddFiles(files);
        // True even if nothing was added, because the drop did carry a file list.
        return true;
    }

    /// <summary>Mandar pistas de la lista principal a este AUX.</summary>
    public void SendTo(AuxViewModel aux, IReadOnlyList<PlaylistItem> items)
    {
        if (items.Count == 0) return;
        // No position is passed here, unlike Drop with a target.
        aux.Player.List.InsertCopies(items);
        Vm.Logger.Info($"{items.Count} pista(s) enviada(s) a «{aux.Name}»");
    }

    /// <summary>Abrir una playlist guardada DENTRO de este AUX, sin tocar las demás.</summary>
    public void OpenListIn(AuxViewModel aux, PlaylistDocument doc)
    {
        // The confirmation is asked only when the AUX already has items; an empty one is filled
        // directly.
        if (aux.Items.Count > 0 &&
            !Confirm($"La lista de «{aux.Name}» se reemplaza por «{doc.Name}». ¿Seguir?", "Abrir en AUX"))
            return;

        aux.Player.List.Clear();
        aux.Player.List.InsertCopies(doc.Items);
        // A document without a path leaves Path empty, which SaveAs treats as never saved.
        aux.Player.Definition.Path = doc.Path ?? "";
        aux.Player.ResetPosition();
        Vm.Logger.Info($"«{doc.Name}» abierta en «{aux.Name}»");
    }

    // ---- salida ----

    /// <summary>Las salidas del menú. Se filtran las que este proceso está usando.</summary>
    public List<(string Id, string Name)> OutputDevices()
    {
        // The main output and the cue device ids are read once and excluded from the list below.
        var busy = Vm.Engine.Audio.OutputDeviceId;
        var cue = Vm.Engine.Audio.Cue.DeviceId;
        var list = new List<(string, string)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Endpoint ids are compared ignoring case; only active render endpoints are
                // enumerated.
                if (string.Equals(d.ID, busy, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(d.ID, cue, System.StringComparison.OrdinalIgnoreCase)) continue;
                list.Add((d.ID, d.FriendlyName));
            }
        }
        catch (System.Exception ex) { Vm.Logger.Error("No se pudieron listar las salidas de audio", ex); }
        // If enumeration throws, the list keeps whatever was added before the failure, and the
        // error is logged.
        return list;
    }

    public void SetTarget(AuxViewModel aux, AuxTarget target, string deviceId, string deviceName)
    {
        // Routing to the cue needs a cue output; when EnsureAvailable returns false nothing
        // changes.
        if (target == AuxTarget.Cue && !CueController.For(Owner).EnsureAvailable()) return;
        aux.Player.SetTarget(target, deviceId, deviceName);
        // The new target is saved immediately with force set.
        Vm.Aux.Save(force: true);
    }

    // ---- ciclo de vida ----

    public void Rename(AuxViewModel aux)
    {
        var dlg = new ZenvaTec.Dialogs.NameDialog("Renombrar AUX", "Nombre:", aux.Name) { Owner = Owner };
        // Cancel, an empty name or the same name skips every step below.
        if (dlg.ShowDialog() != true || dlg.Value.Length == 0 || dlg.Value == aux.Name) return;
        Vm.Aux.Rename(aux.Player, dlg.Value);

        // La transmisión que usa este AUX muestra su nombre; hay que avisarle que cambió.
        foreach (var profile in Vm.Streaming.Profiles.Where(p => p.SourceAuxId == aux.Id))
            profile.SourceAuxName = dlg.Value;
        // Profiles are saved even when none referenced this AUX.
        Vm.Streaming.Save();

        // Refresh runs after the service rename and the profile updates.
        aux.Refresh();
    }

    public void Delete(AuxViewModel aux)
    {
        // Collects the events and streaming profiles that refer to this AUX's Id.
        var usedBy = ZenvaTec.Services.AuxService.UsedBy(aux.Id, Vm.Events, Vm.Streaming.Profiles);
        // At most eight users are listed; with 11 it shows eight names and then "… y 3 más". With
        // none, no extra text.
        var extra = usedBy.Count == 0 ? ""
            : "\n\nLo usan:\n" + string.Join("\n", usedBy.Take(8))
              + (usedBy.Count > 8 ? $"\n… y {usedBy.Count - 8} más" : "")
              + "\n\nEsos eventos se saltarán y esos perfiles no saldrán hasta que elijas otro.";

        if (!Confirm("¿Eliminar «" + aux.Name + "»? Se detiene y se borra su lista." + extra, "Eliminar AUX")) return;
        // The warning is logged only after the user confirms and only if something used the AUX.
        if (usedBy.Count > 0)
            Vm.Logger.Warn("AUX «" + aux.Name + "» eliminado; lo usaban: " + string.Join(", ", usedBy));
        Vm.Aux.Delete(aux.Player);
    }
}
