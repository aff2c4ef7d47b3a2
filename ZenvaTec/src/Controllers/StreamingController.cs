using System.Linq;
using System.Windows;
using ZenvaTec.Dialogs;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;
using ZenvaTec.Services.Streaming;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Transmisiones (Twitch/YouTube/Facebook/rtmp) y los perfiles. La OPERACIÓN corre el
/// <see cref="StreamHub"/> — esto es el mando: qué se pregunta y qué se cumple.
/// </summary>
public sealed class StreamingController : Controller
{
    private StreamingController(MainViewModel vm, Window owner) : base(vm, owner) { }

    public static StreamingController For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new StreamingController(vm, owner);
    }

    private StreamHub Hub => Vm.Streaming;

    /// <summary>Un perfil nuevo para televisión, o el de radio si <paramref name="radio"/>. El límite del plan queda escrito.</summary>
    public void AddProfile(bool radio)
    {
        // The plan limit is checked against the current profile count before the dialog opens.
        if (!ProGate.For(Owner).MoreStreamProfiles(Hub.Profiles.Count)) return;
        var profile = radio
            ? new StreamProfile { Name = "Radio", Type = "Radio", AudioOnly = true, AudioKbps = 128 }
            : new StreamProfile { Name = Hub.Profiles.Count == 0 ? "Principal" : $"TV {Hub.Profiles.Count + 1}", Type = "TV" };
        // Las fuentes posibles: las entradas que no son solo capa.
        var sources = Vm.Engine.Inputs
            .Where(i => !i.Definition.LayerOnly)
            .Select(i => i.Definition).ToList();
        var dlg = new StreamProfileDialog(profile, Vm.Settings.DetectedEncoders, Vm.Engine.Format, sources) { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // The profile is added and saved only when the dialog is accepted. Cancelling leaves
        // Hub.Profiles unchanged.
        Hub.Profiles.Add(profile);
        Hub.Save();
        Vm.Logger.Info($"Streaming: perfil «{profile.Name}» creado ({profile.Summary})");
    }

    /// <summary>
    /// Editar un perfil. Si está transmitiendo y se cambiaron nombre, resolución, calidad,
    /// encoder o la fuente, la codificación se reinicia (los destinos se cortan unos
    /// segundos y vuelven) — se avisa antes. Si solo cambia el tipo, no: eso es
    /// solo papel.
    /// </summary>
    public void EditProfile(StreamProfile profile)
    {
        bool wasRunning = Hub.IsRunning(profile);
        // The dialog edits a copy, so cancelling leaves the live profile untouched. Destinations
        // and AutoStart are not copied and stay as they are. Type is taken from IsRadio, so it is
        // always "Radio" or "TV".
        var draft = new StreamProfile
        {
            Name = profile.Name, Resolution = profile.Resolution, Fps = profile.Fps,
            VideoKbps = profile.VideoKbps, AudioKbps = profile.AudioKbps,
            Encoder = profile.Encoder, SourceInputId = profile.SourceInputId,
            SourceInputName = profile.SourceInputName, SourceAuxId = profile.SourceAuxId,
            SourceAuxName = profile.SourceAuxName, AudioOnly = profile.AudioOnly,
            Type = profile.IsRadio ? "Radio" : "TV", AudioCodec = profile.AudioCodec,
            SampleRate = profile.SampleRate, Mono = profile.Mono,
        };
        var sources = Vm.Engine.Inputs
            .Where(i => !i.Definition.LayerOnly)
            .Select(i => i.Definition).ToList();
        var dlg = new StreamProfileDialog(draft, Vm.Settings.DetectedEncoders, Vm.Engine.Format, sources) { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // Type and SourceInputName are not compared, so changing only those never interrupts a
        // running profile.
        bool needsRestart = draft.Resolution != profile.Resolution || draft.Fps != profile.Fps
                            || draft.VideoKbps != profile.VideoKbps || draft.AudioKbps != profile.AudioKbps
                            || draft.Encoder != profile.Encoder || draft.Name != profile.Name || draft.AudioOnly != profile.AudioOnly
                            || draft.SourceInputId != profile.SourceInputId || draft.SourceAuxId != profile.SourceAuxId
                            || draft.AudioCodec != profile.AudioCodec || draft.SampleRate != profile.SampleRate || draft.Mono != profile.Mono;
        if (wasRunning && needsRestart && !Confirm(
                "El perfil está transmitiendo. Para aplicar los cambios se reinicia su codificación (sus destinos se cortan unos segundos). ¿Continuar?",
                "Editar perfil")) return;
        // The profile is stopped before its fields are overwritten, so the running encoding is
        // stopped with its old settings. It starts again below only after Save.
        if (wasRunning && needsRestart) Hub.Stop(profile, operatorStopped: false);
        // Every field copied into the draft must also be copied back here. Otherwise a dialog
        // change to it is dropped.
        profile.Name = draft.Name;
        profile.Resolution = draft.Resolution;
        profile.Fps = draft.Fps;
        profile.VideoKbps = draft.VideoKbps;
        profile.AudioKbps = draft.AudioKbps;
        profile.Encoder = draft.Encoder;
        profile.AudioOnly = draft.AudioOnly;
        profile.Type = draft.Type;
        profile.AudioCodec = draft.AudioCodec;
        profile.SampleRate = draft.SampleRate;
        profile.Mono = draft.Mono;
        profile.SourceInputId = draft.SourceInputId;
        profile.SourceInputName = draft.SourceInputName;
        profile.SourceAuxId = draft.SourceAuxId;
        profile.SourceAuxName = draft.SourceAuxName;
        Hub.Save();
        if (wasRunning && needsRestart) Report(Hub.Start(profile));
    }

    /// <summary>Borrar un perfil — se apaga antes si seguía transmitiendo. Un perfil pasado llega por parámetro.</summary>
    public void DeleteProfile(StreamProfile profile)
    {
        if (!Confirm($"¿Eliminar el perfil «{profile.Name}» y sus {profile.Destinations.Count} destino(s)?" +
                     (Hub.IsRunning(profile) ? "\n\nEstá transmitiendo: se apaga." : ""), "Eliminar perfil")) return;
        // Stop is called whether or not the profile is running, and before removal, while the hub
        // still lists the profile.
        Hub.Stop(profile);
        Hub.Profiles.Remove(profile);
        Hub.Save();
    }

    /// <summary>Prender o apagar, como los botones del programa. Un perfil pasado llega por parámetro.</summary>
    public void Toggle(StreamProfile profile)
    {
        if (Hub.IsRunning(profile)) Hub.Stop(profile);
        else Report(Hub.Start(profile));
    }

    /// <summary>Marcar o desmarcar un perfil para arrancar solo al encender.</summary>
    public void SetAutoStart(StreamProfile profile, bool on)
    {
        profile.AutoStart = on;
        Hub.Save();
    }

    /// <summary>Todas las transmisiones a la vez.</summary>
    public void StartAll()
    {
        // Hub.Start returns an error string or null, and the nulls are dropped. Profiles already
        // running are skipped rather than restarted.
        var errors = Hub.Profiles.Where(p => !Hub.IsRunning(p)).Select(Hub.Start).Where(e => e != null).ToList();
        if (errors.Count > 0) Warn("Algunos perfiles no arrancaron:\n\n" + string.Join("\n", errors!), "ZenvaTec");
    }

    /// <summary>Apagarlas todas, con confirmación.</summary>
    public void StopAll()
    {
        // When nothing is streaming, this returns without asking.
        if (!Hub.IsStreaming || !Confirm("¿Apagar todas las transmisiones?", "Streaming")) return;
        // The running profiles are collected into a list before any is stopped, so stopping does
        // not change the sequence being looped over.
        foreach (var p in Hub.Profiles.Where(Hub.IsRunning).ToList()) Hub.Stop(p);
    }

    /// <summary>Un destino más — el límite del plan queda escrito. Un perfil pasado llega por parámetro.</summary>
    public void AddDestination(StreamProfile profile)
    {
        if (!ProGate.For(Owner).MoreDestinations(profile.Destinations.Count)) return;
        var d = new StreamDestination { Name = "Destino" };
        if (new StreamDestinationDialog(d, ProGate.For(Owner).Ndi) { Owner = Owner }.ShowDialog() != true) return;
        profile.Destinations.Add(d);
        Hub.ApplyDestination(profile, d);
    }

    /// <summary>Editar un destino de un perfil. El perfil llega por parámetro.</summary>
    public void EditDestination(StreamProfile profile, StreamDestination d)
    {
        if (new StreamDestinationDialog(d, ProGate.For(Owner).Ndi) { Owner = Owner }.ShowDialog() != true) return;
        Hub.ApplyDestination(profile, d);
    }

    public void DeleteDestination(StreamProfile profile, StreamDestination d)
    {
        if (!Confirm($"¿Eliminar el destino «{d.Name}»?", "Eliminar destino")) return;
        // The destination is disabled and applied while it is still in the profile, and only then
        // removed.
        d.Enabled = false;
        Hub.ApplyDestination(profile, d);
        profile.Destinations.Remove(d);
        Hub.Save();
    }

    public void ToggleDestination(StreamProfile profile, StreamDestination d)
    {
        // Each toggle is applied to the hub immediately.
        d.Enabled = !d.Enabled;
        Hub.ApplyDestination(profile, d);
    }

    #region Radio por internet

    /// <summary>
    /// El perfil de audio que lleva la radio por internet: primero el que tiene un destino
    /// de radio encendido, y si no hay, el que tenga uno aunque esté apagado. Sin ninguno, null.
    /// </summary>
    public static StreamProfile? RadioProfile(StreamHub hub) =>
        hub.Profiles.FirstOrDefault(p => p.AudioOnly && p.Destinations.Any(d => d.IsRadio && d.Enabled))
        ?? hub.Profiles.FirstOrDefault(p => p.AudioOnly && p.Destinations.Any(d => d.IsRadio));

    /// <summary>
    /// El botón del tablero: prende o apaga la radio por internet; si no hay ninguna
    /// configurada, la crea.
    /// </summary>
    public void ToggleRadioWeb()
    {
        var profile = RadioProfile(Hub);
        if (profile is null) { CreateRadioWeb(); return; }
        // Apagarla pregunta; prenderla no.
        if (Hub.IsRunning(profile))
        {
            if (!Confirm($"¿Apagar la radio por internet «{profile.Name}»?\n\nLos oyentes dejan de escucharte.",
                    "Radio por internet")) return;
            Hub.Stop(profile);
            Vm.Logger.Info($"Radio por internet: el operador apagó «{profile.Name}»");
        }
        else
        {
            // The log entry is written before Start, so it records the request even when starting
            // fails.
            Vm.Logger.Info($"Radio por internet: el operador encendió «{profile.Name}»");
            Report(Hub.Start(profile));
        }
    }

    /// <summary>
    /// Prende (o reconfigura) la radio por internet con lo mínimo: un perfil de audio
    /// que va solo, y un destino Shoutcast o Icecast.
    /// </summary>
    private void CreateRadioWeb()
    {
        // An existing audio-only profile is reused. The plan check is then about destinations on
        // that profile, and otherwise about the profile count.
        var profile = Hub.Profiles.FirstOrDefault(p => p.AudioOnly);
        if (profile is not null ? !ProGate.For(Owner).MoreDestinations(profile.Destinations.Count)
            : !ProGate.For(Owner).MoreStreamProfiles(Hub.Profiles.Count)) return;
        // Dialog defaults are Shoutcast on port 8000 at 128 kbps.
        var d = new StreamDestination { Name = "Mi radio", Kind = "SHOUTCAST", Port = 8000, AudioKbps = 128 };
        if (new StreamDestinationDialog(d, null, true) { Owner = Owner }.ShowDialog() != true) return;
        // The destination is forced on after acceptance, whatever the dialog left.
        d.Enabled = true;
        // The profile is created only after the dialog is accepted, so cancelling creates nothing.
        if (profile is null)
        {
            profile = new StreamProfile { Name = "Radio por internet", Type = "Radio", AudioOnly = true, AudioKbps = 128 };
            Hub.Profiles.Add(profile);
        }
        profile.Destinations.Add(d);
        Hub.Save();
        Vm.Logger.Info($"Radio por internet: «{d.Name}» configurada ({d.KindName}, {d.AudioKbps} kbps) en el perfil «{profile.Name}»");
        // Prenderla ahora mismo, sin el paso de Destinos.
        if (Hub.IsRunning(profile)) Hub.ApplyDestination(profile, d);
        else Report(Hub.Start(profile));
    }

    /// <summary>Abre la página de descarga del NDI Runtime.</summary>
    public void OpenNdiRuntimeDownload()
    {
        Vm.Logger.Info("Streaming: el operador abrió la descarga del NDI Runtime");
        LicenseDialog.Open(StreamDestinationItem.NdiRuntimeUrl);
    }

    #endregion

    /// <summary>Un mensaje si un destino no pudo conectarse.</summary>
    private void Report(string? error) { if (error != null) Warn(error, "Streaming"); }
}
