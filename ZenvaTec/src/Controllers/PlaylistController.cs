/*
 * Runs the Playlist menu and tab commands. Each command asks the user what it needs through file,
 * folder or name dialogs and confirmations, then passes the answer to the view model (open, save,
 * close, rename, put on air) or to the tab's PlaylistService (add, sort, remove, export). Active
 * picks the visible tab and falls back to the on-air list. OnAirItemOf finds the row that is
 * playing, so sorting, shuffling and removing can keep it in place. IndexAfter chooses where new
 * rows go. Saving and closing call one another: TryClose may call SaveOrAsk, and SaveOrAsk may
 * call SaveAsAsk. Each returns false on cancel or failure, so one cancel stops the whole chain, as
 * in CloseOthers.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// El menú Playlist, sus atajos y las pestañas. Lo que hace cada orden ya está en el ViewModel y
/// en el PlaylistService de la pestaña; aquí van los diálogos y las confirmaciones.
/// </summary>
public sealed class PlaylistController : Controller
{
    /// <summary>
    /// Private: instances come only from For, which supplies the view model and the window that
    /// owns every dialog.
    /// </summary>
    private PlaylistController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    public static PlaylistController For(System.Windows.FrameworkElement view)
    {
        // ContextOf comes from the Controller base and gives back the view model and the owner
        // window for the view.
        var (vm, owner) = ContextOf(view);
        return new PlaylistController(vm, owner);
    }

    /// <summary>
    /// Used by Open and AddBlock, which accept .m3u and .m3u8 files. SaveAsAsk offers only .m3u.
    /// </summary>
    private const string PlaylistFilter = "Playlists|*.m3u;*.m3u8|Todos los archivos|*.*";

    /// <summary>La pestaña que se ve (nunca queda sin una).</summary>
    private PlaylistDocument Active => Vm.Lists.Active ?? Vm.Lists.OnAir!;

    /// <summary>La fila al aire de esa lista, que ordenar y barajar dejan en su lugar.</summary>
    private PlaylistItem? OnAirItemOf(PlaylistDocument doc)
        => ReferenceEquals(doc, Vm.Lists.OnAir) && Vm.CurrentItem is { } current && doc.Items.Contains(current)
            ? current : null;

    /// <summary>Dónde va una fila nueva: debajo de <paramref name="after"/>, si no debajo de la que
    /// suena, si no al final (null).</summary>
    private int? IndexAfter(PlaylistItem? after)
    {
        // Positions are always worked out in the visible tab, whichever tab the new row was
        // requested for.
        var items = Active.Items;
        // IndexOf returns -1 when the row is not in this list (for example, a row from another
        // tab), and the pattern then skips to the next rule. If the row is at index 3, the new one
        // goes in at 4.
        if (after != null && items.IndexOf(after) is var i and >= 0) return i + 1;
        // This applies only when the visible tab is the on-air list and it still holds the current
        // item. If that item is at index 7, the new row goes in at 8.
        if (OnAirItemOf(Active) is { } onAir) return items.IndexOf(onAir) + 1;
        // Null tells the service to append at the end.
        return null;
    }

    // ---- pestañas y archivos ----

    public void New() => Vm.NewList();

    /// <summary>
    /// Multiselect allows several files, and each opens on its own. OpenPath catches its own
    /// errors, so one bad file does not stop the others.
    /// </summary>
    public void Open()
    {
        var dlg = new OpenFileDialog { Filter = PlaylistFilter, Multiselect = true, Title = "Abrir playlist" };
        if (dlg.ShowDialog(Owner) != true) return;
        foreach (var path in dlg.FileNames) OpenPath(path);
    }

    public void OpenRecent(string path)
    {
        // A recent entry whose file has gone gets a warning here and does not reach OpenList.
        if (!System.IO.File.Exists(path))
        {
            Warn("La lista ya no está en su lugar:\n" + path);
            return;
        }
        OpenPath(path);
    }

    private void OpenPath(string path)
    {
        // The full exception goes to the log. The user sees only the file name and the message.
        try { Vm.OpenList(path); }
        catch (System.Exception ex)
        {
            Vm.Logger.Error("No se pudo abrir la playlist " + path, ex);
            Fail("No se pudo abrir «" + System.IO.Path.GetFileName(path) + "»: " + ex.Message);
        }
    }

    /// <summary>
    /// With no list given, the visible tab is saved.
    /// </summary>
    public void Save(PlaylistDocument? doc = null) => SaveOrAsk(doc ?? Active);

    public void SaveAs(PlaylistDocument? doc = null) => SaveAsAsk(doc ?? Active);

    /// <summary>Guarda en su archivo; sin archivo, pregunta dónde. False si no quedó guardada.</summary>
    private bool SaveOrAsk(PlaylistDocument doc)
        => doc.HasFile ? SaveTo(doc, doc.Path) : SaveAsAsk(doc);

    private bool SaveAsAsk(PlaylistDocument doc)
    {
        // The suggested name is the current file name, or the tab name plus .m3u when the list has
        // never been saved.
        var dlg = new SaveFileDialog
        {
            Filter = "Playlist M3U (*.m3u)|*.m3u",
            FileName = doc.HasFile ? System.IO.Path.GetFileName(doc.Path) : doc.Name + ".m3u",
            Title = "Guardar «" + doc.Name + "»"
        };
        // The start folder is set only when the list's folder still exists. Otherwise the dialog
        // picks its own.
        if (doc.HasFile && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(doc.Path)))
            dlg.InitialDirectory = System.IO.Path.GetDirectoryName(doc.Path);
        // The && short-circuits: cancelling the dialog returns false without writing anything.
        return dlg.ShowDialog(Owner) == true && SaveTo(doc, dlg.FileName);
    }

    /// <summary>
    /// Returns true only when SaveList did not throw. On failure the error is logged and shown, and
    /// callers stop.
    /// </summary>
    private bool SaveTo(PlaylistDocument doc, string path)
    {
        try
        {
            Vm.SaveList(doc, path);
            return true;
        }
        catch (System.Exception ex)
        {
            Vm.Logger.Error("No se pudo guardar la playlist " + path, ex);
            Fail("No se pudo guardar: " + ex.Message);
            return false;
        }
    }

    public void Close(PlaylistDocument? doc = null) => TryClose(doc ?? Active);

    /// <summary>Cierra una pestaña; con cambios sin guardar pregunta antes. False si se canceló.</summary>
    private bool TryClose(PlaylistDocument doc)
    {
        // Only a dirty list with rows triggers the question. A dirty but empty list closes without
        // asking.
        if (doc.IsDirty && doc.Items.Count > 0)
        {
            var answer = ThemedMessageBox.Show(Owner, $"«{doc.Name}» tiene cambios sin guardar. ¿Guardarlos antes de cerrar?",
                "Cerrar playlist", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
            // None is treated like Cancel, so the tab stays open.
            if (answer == System.Windows.MessageBoxResult.Cancel || answer == System.Windows.MessageBoxResult.None) return false;
            // Yes closes only after a successful save. If the save dialog is cancelled or the save
            // fails, the tab stays open. No closes without saving.
            if (answer == System.Windows.MessageBoxResult.Yes && !SaveOrAsk(doc)) return false;
        }
        Vm.CloseList(doc);
        return true;
    }

    public void CloseOthers(PlaylistDocument keep)
    {
        // The tabs are copied to a list before the loop, so closing them does not change what is
        // being enumerated. The first cancel stops the loop: tabs already closed stay closed, and
        // keep is not made active.
        foreach (var doc in Vm.Lists.Documents.Where(d => !ReferenceEquals(d, keep)).ToList())
            if (!TryClose(doc)) return;
        // Reached only when every other tab closed.
        Vm.Lists.Active = keep;
    }

    public void Rename(PlaylistDocument doc)
    {
        var dlg = new NameDialog("Renombrar playlist", "Nombre de la pestaña:", doc.Name) { Owner = Owner };
        // Nothing changes on cancel, or when the name is unchanged. The comparison is ordinal and
        // case-sensitive.
        if (dlg.ShowDialog() != true || dlg.Value == doc.Name) return;
        Vm.RenameList(doc, dlg.Value);
    }

    /// <summary>Pone la lista al aire desde <paramref name="from"/>: con <paramref name="cut"/>, ya; si no, al terminar lo que suena.</summary>
    public void PlayList(PlaylistDocument? doc, PlaylistItem? from, bool cut)
    {
        doc ??= Active;
        // An empty list is never handed to PutListOnAir. The user just gets a notice.
        if (doc.Items.Count == 0)
        {
            Info("«" + doc.Name + "» está vacía.");
            return;
        }
        Vm.PutListOnAir(doc, from, cut);
    }

    // ---- agregar ----

    public void AddFiles()
    {
        // The files go to the end of the visible tab.
        var dlg = new OpenFileDialog
        {
            Filter = ZenvaTec.Helpers.MediaTypeDetector.GetOpenFileFilter(),
            Multiselect = true,
            Title = "Agregar a " + Active.Name
        };
        if (dlg.ShowDialog(Owner) == true) Active.Service.AddFiles(dlg.FileNames);
    }

    public void AddFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta a agregar a " + Active.Name };
        if (dlg.ShowDialog(Owner) == true) Active.Service.AddDirectory(dlg.FolderName);
    }

    public void AddStream(PlaylistItem? after)
    {
        var dlg = new StreamUrlDialog { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // Stream, live input, block, time announcement, pause, stop and random rows all land where
        // IndexAfter says.
        Active.Service.AddSpecial(SpecialEntries.Stream(dlg.Url, dlg.ItemName, dlg.Duration, dlg.Until), IndexAfter(after));
    }

    public void AddLiveInput(PlaylistItem? after)
    {
        // The dialog offers the input definitions of the switcher's current tiles.
        var dlg = new LiveInputDialog(Vm.Switcher.Tiles.Select(t => t.Input.Definition)) { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        Active.Service.AddLiveInput(dlg.Input.Id, dlg.Input.Name, dlg.Duration, dlg.Until, IndexAfter(after));
    }

    public void AddBlock(PlaylistItem? after)
    {
        var dlg = new OpenFileDialog { Filter = PlaylistFilter, Title = "Playlist que entra como bloque" };
        if (dlg.ShowDialog(Owner) != true) return;
        // AddBlock returns null when the file is not a playlist. Nothing is inserted, and the user
        // is warned.
        if (Active.Service.AddBlock(dlg.FileName, IndexAfter(after)) == null)
            Warn("«" + System.IO.Path.GetFileName(dlg.FileName) + "» no es una playlist M3U.");
    }

    public void AddTimeAnnouncement(PlaylistItem? after)
        => Active.Service.AddSpecial(SpecialEntries.TimeAnnouncement(), IndexAfter(after));

    public void AddPause(PlaylistItem? after)
    {
        var dlg = new PauseDialog { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        Active.Service.AddSpecial(SpecialEntries.Pause(dlg.Seconds), IndexAfter(after));
    }

    public void AddStopCommand(PlaylistItem? after)
        => Active.Service.AddSpecial(SpecialEntries.StopCommand(), IndexAfter(after));

    public void AddRandomFromFolder(PlaylistItem? after)
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta de donde elegir una pista al azar" };
        if (dlg.ShowDialog(Owner) != true) return;
        // Una carpeta sin nada que elegir no entra.
        if (ZenvaTec.Services.RandomFolder.Files(dlg.FolderName).Count == 0)
        {
            // Checked before the row is inserted, so a folder that is empty now is refused.
            Warn("Esa carpeta no tiene archivos de audio ni video."); return;
        }
        Active.Service.AddSpecial(SpecialEntries.RandomFile(dlg.FolderName), IndexAfter(after));
    }

    // ---- ordenar ----

    public void Shuffle() => Active.Service.Shuffle(OnAirItemOf(Active));

    /// <summary>
    /// Each sort, like Shuffle, passes the on-air row so it stays at its place.
    /// </summary>
    public void SortByTitle() => Active.Service.SortByTitle(OnAirItemOf(Active));

    public void SortByArtist() => Active.Service.SortByArtist(OnAirItemOf(Active));

    public void SortByDuration() => Active.Service.SortByDuration(OnAirItemOf(Active));

    public void RefreshDurations() => Active.Service.RefreshDurations();

    public void RemoveDuplicates()
    {
        var doc = Active;
        // The count in the question comes from FindDuplicates, which is given the same on-air
        // argument as RemoveDuplicates.
        var count = doc.Service.FindDuplicates(OnAirItemOf(doc)).Count;
        if (count == 0) { Info("«" + doc.Name + "» no tiene duplicados."); return; }
        if (!Confirm($"¿Quitar {count} duplicado(s) de «{doc.Name}»?", "Quitar duplicados")) return;
        doc.Service.RemoveDuplicates(OnAirItemOf(doc));
    }

    public void RemoveMissing()
    {
        var doc = Active;
        // When nothing is missing, the user gets a notice and no confirmation is asked for.
        var count = doc.Service.CountMissing();
        if (count == 0) { Info("No falta ningún archivo de «" + doc.Name + "»."); return; }
        if (!Confirm($"¿Quitar {count} archivo(s) que ya no están en el disco?", "Quitar los que faltan")) return;
        doc.Service.RemoveMissing(OnAirItemOf(doc));
    }

    public void Clear()
    {
        var doc = Active;
        // Clearing an empty list does nothing and asks nothing.
        if (doc.Items.Count == 0) return;
        // When this list holds the on-air row, the question adds that the playing item carries on
        // to its end.
        if (!Confirm("¿Vaciar «" + doc.Name + "»?"
                     + (OnAirItemOf(doc) != null ? "\n\nLo que suena sigue hasta terminar." : ""), "Vaciar")) return;
        doc.Service.Clear();
    }

    public void ExportCsv()
    {
        var doc = Active;
        // An empty list is not exported.
        if (doc.Items.Count == 0) { Info("«" + doc.Name + "» está vacía."); return; }
        var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = doc.Name + ".csv",
            Title = "Exportar «" + doc.Name + "» a CSV"
        };
        if (dlg.ShowDialog(Owner) != true) return;
        // Export errors are shown to the user but not logged.
        try { doc.Service.ExportCsv(dlg.FileName); }
        catch (System.Exception ex) { Fail("No se pudo exportar: " + ex.Message); }
    }

    // ---- soltar ----

    /// <summary>Archivos, carpetas o playlists soltados sobre la lista activa (sobre la fila
    /// <paramref name="target"/> o fuera de las filas): los archivos entran juntos al final.</summary>
    public void Drop(System.Windows.IDataObject data, PlaylistItem? target)
    {
        // Active is read once, before dropped playlists are opened, so the gathered files go to
        // the list read here.
        var doc = Active;
        // A drop with no file list is ignored.
        if (data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths) return;

        var files = new List<string>();
        foreach (var path in paths)
        {
            // A folder is searched with all its subfolders. Supported media is kept and sorted by
            // name, ignoring case. If a folder cannot be read, the error is logged and the other
            // dropped paths are still handled.
            if (System.IO.Directory.Exists(path))
            {
                try
                {
                    files.AddRange(System.IO.Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories)
                        .Where(ZenvaTec.Helpers.MediaTypeDetector.IsSupportedMedia)
                        .OrderBy(f => f, System.StringComparer.CurrentCultureIgnoreCase));
                }
                catch (System.Exception ex) { Vm.Logger.Error("No se pudo leer la carpeta soltada", ex); }
            }
            else if (ZenvaTec.Helpers.M3UParser.IsPlaylistFile(path))
            {
                // Una playlist soltada se abre en su pestaña.
                OpenPath(path);
            }
            else if (System.IO.File.Exists(path) && ZenvaTec.Helpers.MediaTypeDetector.IsSupportedMedia(path))
            {
                // A loose file is kept only when it exists and is a supported media type. Anything
                // else is skipped.
                files.Add(path);
            }
        }
        // Los archivos reunidos entran de una vez, al final de la lista.
        if (files.Count > 0) doc.Service.AddFiles(files);
    }

    /// <summary>Filas arrastradas de una pestaña a otra: se copian (o se mueven) a <paramref name="target"/>,
    /// en <paramref name="at"/> o al final.</summary>
    public void DropTracks(TrackDrag drag, PlaylistDocument target, int? at, bool move)
    {
        // An empty drag changes nothing and logs nothing.
        if (drag.Items.Count == 0) return;
        // The copies go in at the given position, or at the end when it is null. This happens
        // before the source rows are removed, so a move into the same tab only copies.
        target.Service.InsertCopies(drag.Items, at);
        // Lo que suena no se va de su lista: se queda allá y acá entra la copia.
        if (move && drag.Source is { } source && !ReferenceEquals(source, target))
            source.Service.RemoveMany(drag.Items.Where(i => !ReferenceEquals(i, OnAirItemOf(source))));
        // The count logged is every dragged row, even when the on-air row stayed in its source
        // list.
        Vm.Logger.Info($"{drag.Items.Count} pista(s) {(move ? "movida(s)" : "copiada(s)")} a «{target.Name}»");
    }
}
