/*
 * Answers each Pro check for the main view model. Every public check turns an entitlement or a
 * count into a bool through Allow, which returns true at once when allowed; otherwise it shows the
 * upgrade dialog and, if asked, the license dialog, then returns false. An instance is built for a
 * view by For.
 */
using System.Linq;
using System.Windows;
using ZenvaTec.Dialogs;
using ZenvaTec.Services.Licensing;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Las comprobaciones de Pro en un solo lugar. Aquí se dice lo que importa, y siempre por escrito.
/// </summary>
public sealed class ProGate : Controller
{
    private ProGate(MainViewModel vm, Window owner) : base(vm, owner) { }

    public static ProGate For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new ProGate(vm, owner);
    }

    /// <summary>
    /// Read on each use, so later checks see whatever entitlements the license holds at that
    /// moment.
    /// </summary>
    private Entitlements Can => Vm.License.Entitlements;

    /// <summary>Si no está permitido, explica qué trae Pro y ofrece la licencia.</summary>
    public bool Allow(bool allowed, string what)
    {
        // An allowed check shows nothing, so callers can run these before every action.
        if (allowed) return true;
        var dlg = new ProUpgradeDialog(what) { Owner = Owner };
        dlg.ShowDialog();
        // Even when the license dialog is opened here, Allow still returns false, so the caller
        // must repeat the action.
        if (dlg.WantsPro) ShowLicense();
        return false;
    }

    public void ShowLicense() => new LicenseDialog(Vm.License) { Owner = Owner }.ShowDialog();

    public bool MoreInputs(int current) =>
        Allow(Entitlements.Fits(Can.MaxInputs, current), $"Tener más de {Can.MaxInputs} entradas");

    public bool YouTube()
    {
        // Counts the YouTube inputs that already exist and passes that count to Fits with the plan
        // limit.
        var current = Vm.Engine.Inputs.Count(i => i.Kind == Engine.Inputs.InputKind.YouTube);
        var fits = Can.YouTube && Entitlements.Fits(Can.MaxYouTubeInputs, current);
        // With YouTube enabled and a limit of 3, the message is the "more than 3 YouTube inputs"
        // wording; with YouTube off, it is just "YouTube".
        var what = !Can.YouTube ? "YouTube" : Can.MaxYouTubeInputs == 1 ? "Tener más de una entrada de YouTube" : $"Tener más de {Can.MaxYouTubeInputs} entradas de YouTube";
        return Allow(fits, what);
    }

    public bool CanYouTubeDownload => Can.YouTubeDownload;

    public bool YouTubeDownload() => Allow(Can.YouTubeDownload, "Descargar videos de YouTube");

    public bool MoreStreamProfiles(int current) => Allow(Entitlements.Fits(Can.MaxStreamProfiles, current), Can.MaxStreamProfiles == 1 ? "Transmitir con más de un perfil" : $"Tener más de {Can.MaxStreamProfiles} perfiles de transmisión");

    public bool MoreDestinations(int current) => Allow(Entitlements.Fits(Can.MaxDestinationsPerProfile, current), Can.MaxDestinationsPerProfile == 1 ? "Mandar un perfil a varios destinos a la vez" : $"Más de {Can.MaxDestinationsPerProfile} destinos por perfil");

    public bool MoreGraphics(int current) => Allow(Entitlements.Fits(Can.MaxGraphics, current), $"Tener más de {Can.MaxGraphics} gráficos");

    /// <summary>
    /// A limit of zero means no limit. With a limit of 3, pages 0 to 2 pass and page 3 is refused.
    /// </summary>
    public bool PadPage(int page) => Allow(page < Can.MaxPadPages || Can.MaxPadPages == 0, "Usar más páginas de la botonera");

    public bool Layers() => Allow(Can.Layers, "Poner entradas encima de otras (recuadros y capas)");

    public bool VirtualSets() => Allow(Can.Layers, "Los sets virtuales (cámaras y videos dentro de un estudio armado)");

    public bool Commercials() => Allow(Can.Commercials, "Las tandas comerciales con comprobante por anunciante");

    public bool Witness() => Allow(Can.WitnessRecording, "La grabación de respaldo");

    public bool Hdmi() => Allow(Can.HdmiOutput, "La salida HDMI a otra pantalla");

    public bool Ndi() => Allow(Can.NdiOutput, "NDI (entrada y salida)");
}
