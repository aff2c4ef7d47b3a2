/*
 * Manages scheduled commercial breaks from the window: creating and editing them through
 * CommercialEditorDialog, deleting them, firing one immediately, and pausing, resuming, skipping
 * or cancelling the break on air. Storage goes through Vm.Commercial, whose save returns the
 * stored id; the in-memory schedule is updated after each store call. Playback control acts on
 * Vm.Playback and the status text.
 */
using System.Threading.Tasks;
using ZenvaTec.Dialogs;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

public sealed class CommercialsController : Controller
{
    private CommercialsController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    public static CommercialsController For(System.Windows.FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new CommercialsController(vm, owner);
    }

    public async Task NewAsync()
    {
        var dlg = new CommercialEditorDialog(Vm.Metadata) { Owner = Owner };
        // Cancelling the dialog or getting no result aborts before anything is stored.
        if (dlg.ShowDialog() != true || dlg.Result == null) return;

        var id = await Vm.Commercial.SaveCommercialBreakAsync(dlg.Result, dlg.ScheduleTime, dlg.ScheduleDays, dlg.PlayMode);
        // An id of zero or less is taken as a failed save, so nothing is added to the schedule.
        if (id <= 0) return;
        // The stored id is kept on the break so later deletes by sc.Break.Id reach the same
        // record.
        dlg.Result.Id = id;

        Vm.Commercial.AddScheduledBreak(new ScheduledCommercial
        {
            Break = dlg.Result, TriggerTime = dlg.ScheduleTime, Days = dlg.ScheduleDays,
            PlayMode = dlg.PlayMode, IsEnabled = dlg.Result.IsEnabled
        });
        Vm.Logger.Info($"Pauta creada: {dlg.Result.Name} ({dlg.Result.Spots.Count} spots) a las {dlg.ScheduleTime}");
    }

    /// <returns>True si hubo cambios.</returns>
    public async Task<bool> EditAsync(ScheduledCommercial sc)
    {
        // A null entry or one without a break shows a hint and reports no change.
        if (sc?.Break == null) { Info("Selecciona una pauta de la lista."); return false; }

        var dlg = new CommercialEditorDialog(Vm.Metadata, sc) { Owner = Owner };
        if (dlg.ShowDialog() != true || dlg.Result == null) return false;

        // Values are copied onto the existing Break object instead of replacing it, so the
        // scheduled entry keeps the same reference; IsEnabled is set on both break and entry.
        var b = sc.Break; var r = dlg.Result;
        b.Name = r.Name; b.Client = r.Client; b.ExtraTimes = r.ExtraTimes;
        b.StartDate = r.StartDate; b.EndDate = r.EndDate; b.IsEnabled = r.IsEnabled;
        sc.IsEnabled = r.IsEnabled;
        b.Spots = r.Spots; b.TotalDuration = r.TotalDuration;
        b.AfterBreak = r.AfterBreak; b.RewindSeconds = r.RewindSeconds;
        sc.TriggerTime = dlg.ScheduleTime; sc.Days = dlg.ScheduleDays; sc.PlayMode = dlg.PlayMode;

        // The save result is not checked here; the method reports a change either way.
        await Vm.Commercial.SaveCommercialBreakAsync(sc.Break, sc.TriggerTime, sc.Days, sc.PlayMode);
        Vm.Logger.Info($"Pauta actualizada: {sc.Break.Name} a las {sc.TriggerTime}");
        return true;
    }

    public async Task DeleteAsync(ScheduledCommercial sc)
    {
        if (sc?.Break == null || !Confirm("¿Eliminar la pauta «" + sc.Break.Name + "»?", "Eliminar pauta")) return;
        await Vm.Commercial.DeleteCommercialBreakAsync(sc.Break.Id);
        // The entry leaves the in-memory schedule after the store delete has been awaited.
        Vm.Commercial.RemoveScheduledBreak(sc);
    }

    public async Task RunNowAsync(ScheduledCommercial sc)
    {
        if (sc?.Break == null) { Info("Selecciona una pauta para emitir."); return; }
        if (!Confirm($"¿Emitir «{sc.Break.Name}» ahora?\n\n{sc.Break.Spots.Count} spots — modo: {sc.PlayModeDisplay}\n" +
                     "La playlist se pausa y vuelve donde estaba.", "Emitir pauta")) return;
        // The break is started by the main view model.
        await Vm.StartCommercialBreakAsync(sc.Break);
    }

    public void Pause()
    {
        Vm.Playback.Pause();
        // The status text is set after pausing so it reflects the paused break.
        Vm.PlaybackStatus = "COMERCIAL PAUSADO";
    }

    public void Resume()
    {
        Vm.Playback.Resume();
        Vm.PlaybackStatus = "COMERCIAL";
    }

    /// <summary>El reproductor avanza solo al acabar el spot.</summary>
    public void SkipSpot() => Vm.Playback.Stop();

    /// <summary>La unica forma de sacar la playlist de la pausa a la fuerza.</summary>
    public void Cancel()
    {
        // Uses a Warning icon instead of Confirm's Question icon; only Yes cancels the break.
        if (ThemedMessageBox.Show(Owner, "¿Cancelar la pauta y volver a la playlist?", "Cancelar pauta",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            == System.Windows.MessageBoxResult.Yes)
            Vm.CancelCommercialBreak();
    }
}
