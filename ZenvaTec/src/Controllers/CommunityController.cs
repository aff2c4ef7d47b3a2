/*
 * Runs the community panel's actions: sending, verifying the account through the license dialog,
 * copying a message, reporting one, and sending a support log. Network work goes through
 * Vm.Community or Vm.CommunityApi, and results are shown as a notice on the community view model
 * instead of message boxes; a NOT_VERIFIED failure passes true as the notice's second argument.
 * The awaiting actions are async void, so callers cannot await them.
 */
using System.Threading.Tasks;
using ZenvaTec.Dialogs;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

public sealed class CommunityController : Controller
{
    private CommunityController(MainViewModel vm, System.Windows.Window owner) : base(vm, owner) { }

    public static CommunityController For(System.Windows.FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new CommunityController(vm, owner);
    }

    private CommunityViewModel Community => Vm.Community;

    public async void Send() => await Community.SendAsync();

    /// <summary>El abre la licencia y vuelve a preguntar si entro.</summary>
    public async void VerifyAccount()
    {
        // The dialog is modal; the notice is cleared and a poll runs after it closes, whatever the
        // result.
        new LicenseDialog(Vm.License) { Owner = Owner }.ShowDialog();
        Community.ClearNotice();
        await Community.PollNowAsync();
    }

    public void Copy(CommunityMessageItem item)
    {
        // A clipboard failure is only logged at info level.
        try { System.Windows.Clipboard.SetText(item.Text); }
        catch (System.Exception ex) { Vm.Logger.Info("Comunidad: no se pudo copiar (" + ex.Message + ")"); }
    }

    public async void Report(CommunityMessageItem item, string reason)
    {
        var r = await Vm.CommunityApi.ReportMessageAsync(item.Id, reason);
        if (r.Ok)
        {
            Vm.Logger.Info($"Comunidad: mensaje {item.Id} reportado ({reason})");
            Community.ShowNotice("Gracias: ELVEVAN va a revisar ese mensaje.", false);
        }
        else
            Community.ShowNotice(CommunityService.Explain(r, Community.Me), r.Reason == "NOT_VERIFIED");
    }

    public async void SendLog()
    {
        var summary = Vm.SupportSummary();
        var path = Vm.Logger.CurrentLogPath;
        // The bundle is built on the thread pool from the summary and current log path.
        var bundle = await Task.Run(() => SupportBundle.Build(summary, path));

        var what = "Se va a mandar a Soporte ELVEVAN:\n\n"
            + bundle.Summary + "\n\n"
            + $"Y las últimas {bundle.LogLines} líneas del Log de ZenvaTec"
            + (bundle.Errors.Count > 0 ? $" ({bundle.Errors.Count} errores recientes)" : "") + ".\n\n"
            + "Tu carpeta de usuario se cambia por %USER%, y las claves de transmisión, "
            + "contraseñas y correos por ****.\n\n¿Enviarlo?";
        // The user sees the summary, the log line count and the recent error count before anything
        // is sent; No sends nothing.
        if (!Confirm(what, "Enviar Log")) return;

        var r = await Community.SendLogAsync(bundle);
        if (r.Ok)
        {
            Vm.Logger.Info($"Comunidad: registro enviado a Soporte ELVEVAN ({bundle.LogLines} líneas)");
            Community.ShowNotice("Registro enviado. ELVEVAN te responde aquí mismo.", false);
        }
        else
            Community.ShowNotice(CommunityService.Explain(r, Community.Me), r.Reason == "NOT_VERIFIED");
    }
}
