using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenvaTec.Dialogs;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Programación de la emisora: nueva, editar, borrar, la serie y la bitácora de lo emitido.
/// </summary>
public sealed class ScheduleController : Controller
{
    private ScheduleController(MainViewModel vm, Window owner) : base(vm, owner) { }

    public static ScheduleController For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new ScheduleController(vm, owner);
    }

    /// <summary>Un evento nuevo. Si se acepta el editor, queda agregado.</summary>
    public void New()
    {
        var dlg = new EventEditorDialog { Owner = Owner, SavedBreaks = SavedBreaks(), AuxPlayers = AuxList() };
        // Only an accepted dialog with a result adds an event. Cancelling leaves the schedule
        // untouched.
        if (dlg.ShowDialog() == true && dlg.Result is not null) Vm.Scheduler.AddEvent(dlg.Result);
    }

    /// <summary>Editar el evento seleccionado; sin evento, se avisa.</summary>
    public void Edit(ScheduledEvent? ev)
    {
        if (ev is null) { Info("Selecciona un evento de la lista.", "ZenvaTec"); return; }
        // Saved breaks and auxiliary players are rebuilt on each open, so the editor reflects the
        // current lists.
        var dlg = new EventEditorDialog(ev) { Owner = Owner, SavedBreaks = SavedBreaks(), AuxPlayers = AuxList() };
        if (dlg.ShowDialog() == true && dlg.Result is not null) Vm.Scheduler.UpdateEvent(ev);
    }

    /// <summary>Los reproductores auxiliares (id y nombre), para el editor.</summary>
    private List<(string Id, string Name)> AuxList() =>
        Vm.AuxPlayers.Select(a => (a.Id.ToString(), a.Name)).ToList();

    /// <summary>Los cortes guardados, para el desplegable del editor.</summary>
    private List<CommercialBreak> SavedBreaks() => Vm.Commercial.ScheduledBreaks
        .Select(sc => sc.Break).OfType<CommercialBreak>().ToList();

    /// <summary>Borra el evento seleccionado, con confirmación. Un evento pasado llega por parámetro.</summary>
    public void Delete(ScheduledEvent? ev)
    {
        // A null event does nothing here, with no notice, unlike Edit.
        if (ev is not null && Confirm($"¿Eliminar el evento «{ev.Name}»?", "Eliminar evento")) Vm.Scheduler.RemoveEvent(ev);
    }

    /// <summary>La serie: los episodios que genera el diálogo, todos agregados a la programación.</summary>
    public void ScheduleSeries()
    {
        var dlg = new SeriesSchedulerDialog { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // Each generated episode goes through AddEvent separately. The notice shows the list size,
        // even when it is zero.
        foreach (var ev in dlg.GeneratedEvents) Vm.Scheduler.AddEvent(ev);
        Info($"Se programaron {dlg.GeneratedEvents.Count} episodios.", "Serie programada");
    }

    /// <summary>Lo que salió al aire, para imprimir o archivar.</summary>
    public void ShowTransmissionLog() =>
        new TransmissionLogDialog(Vm.TransmissionLog, Vm.Settings.StationName) { Owner = Owner }.ShowDialog();
}
