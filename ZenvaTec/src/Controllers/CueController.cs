/*
 * Gates pre-listening on a cue output and starts it. EnsureAvailable checks Vm.CueAvailable and
 * otherwise offers to open the audio settings; Listen uses it before handing a file to Vm.Cue and
 * showing the cue window. AuxController also calls EnsureAvailable before routing an AUX to the
 * cue.
 */
using System.IO;
using ZenvaTec.ViewModels;
using ZenvaTec.Views;

namespace ZenvaTec.Controllers;

public sealed class CueController : Controller
{
    private CueController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    public static CueController For(System.Windows.FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new CueController(vm, owner);
    }

    /// <summary>Si no hay salida propia, explica y ofrece el panel. True si se puede seguir.</summary>
    public bool EnsureAvailable()
    {
        // With a cue output configured, no prompt is shown.
        if (Vm.CueAvailable) return true;

        if (Confirm("Para escuchar antes de que salga al aire, elige los auriculares en " +
                    "Preferencias → Audio → Cue.\n\n" +
                    "Tiene que ser otra salida que la del aire (por ejemplo unos auriculares " +
                    "USB o la segunda salida de la placa de sonido).\n\n" +
                    "¿Abrir Preferencias ahora?", "Cue"))
            (Owner as MainWindow)?.OpenSettings("Audio");
        // False even if the settings were opened, so the caller stops and the user retries after
        // choosing a device.
        return false;
    }

    public void Listen(string path)
    {
        // The file is checked first, so a missing file warns before any cue prompt.
        if (!File.Exists(path)) { Warn("No se encuentra el archivo:\n" + path, "Cue"); return; }
        if (!EnsureAvailable()) return;

        // Listen returns null on success, otherwise a message explaining the problem.
        var problem = Vm.Cue.Listen(path);
        if (problem != null)
        {
            Warn("No se puede escuchar «" + Path.GetFileName(path) + "».\n\n" + problem, "Cue");
            return;
        }
        // The cue window opens only after listening has started without a problem.
        CueWindow.ShowFor(Owner, Vm.Cue);
    }
}
