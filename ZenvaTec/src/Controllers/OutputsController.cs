using System.Windows;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Salidas de video, grabación y transmisión: la salida externa (HDMI), la grabación del
/// programa y la transmisión. Los cambios de estado se avisan con <see cref="Changed"/>.
/// </summary>
public sealed class OutputsController : Controller
{
    // La ventana de la salida HDMI; null mientras está apagada.
    private ZenvaTec.Dialogs.ExternalPlayoutWindow? _externalWindow;

    // Avisa que cambió el estado de la salida HDMI, la grabación o la transmisión.
    public event EventHandler? Changed;

    private OutputsController(MainViewModel vm, Window owner) : base(vm, owner)
    {
    }

    public static OutputsController For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new OutputsController(vm, owner);
    }

    // -------- salida externa (HDMI) --------

    /// <summary>Las pantallas conectadas.</summary>
    public static IReadOnlyList<ScreenInfo> Screens() => ScreenHelper.GetScreens();

    /// <summary>Hay dos pantallas o más: si hay una sola, no hay HDMI que prender.</summary>
    public bool HdmiAvailable => Screens().Count > 1;

    public bool HdmiOn => _externalWindow != null;

    /// <summary>
    /// La pantalla que se ofrece desde más arriba: la que el operador eligió antes si sigue
    /// conectada, la que no es la principal, y cualquiera en último caso.
    /// </summary>
    public ScreenInfo? PreferredScreen()
    {
        var screens = OutputScreens();
        // Example: if the saved device number is no longer connected, the first non-primary screen
        // is offered. The result is null when the control screen is the only one.
        return screens.FirstOrDefault(s => s.DeviceNumber == Vm.Settings.ExternalPlayoutMonitorIndex)
               ?? screens.FirstOrDefault(s => !s.IsPrimary)
               ?? screens.FirstOrDefault();
    }

    /// <summary>Las que pueden ser salida: todas menos la del control.</summary>
    public IReadOnlyList<ScreenInfo> OutputScreens() => Screens().Where(s => !IsOwnScreen(s)).ToList();

    // La pantalla de ESTA ventana. Si la del control se eligiera de salida, el programa
    // reemplazaría a la interfaz del operador.
    private bool IsOwnScreen(ScreenInfo screen)
    {
        var own = ScreenHelper.ScreenOf(new System.Windows.Interop.WindowInteropHelper(Owner).Handle);
        // Screens are matched by their top-left corner, not by device number. If this window's
        // screen cannot be resolved, no screen counts as the control screen.
        return own != null && own.X == screen.X && own.Y == screen.Y;
    }

    /// <summary>
    /// Al arrancar: si la salida estaba encendida y su pantalla sigue ahí, se enciende de
    /// nuevo. Si no, queda apagada, se guarda y se registra por qué.
    /// </summary>
    public void RestoreHdmi()
    {
        if (!Vm.Settings.ExternalPlayoutEnabled) return;

        // La pantalla elegida la vez anterior, si sigue conectada.
        var screen = Screens().FirstOrDefault(s => s.DeviceNumber == Vm.Settings.ExternalPlayoutMonitorIndex);

        // HdmiAvailable needs at least two screens, so with a single monitor the output stays off
        // even when the saved screen is found.
        if (screen != null && HdmiAvailable && !IsOwnScreen(screen))
        {
            TurnHdmiOn(screen);
            return;
        }

        Vm.Settings.ExternalPlayoutEnabled = false;
        Vm.Storage.SaveSettings(Vm.Settings);
        // The first message covers both a vanished screen and a setup left with a single screen.
        // The second message means the saved screen is now the control screen.
        Vm.Logger.Warn(screen == null || !HdmiAvailable
            ? "La salida HDMI estaba encendida, pero esa pantalla ya no está conectada."
            : "Salida HDMI apagada: esa pantalla es la de ZenvaTec.");

        // Changed is raised here only on the failure path, because TurnHdmiOn raises its own.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void TurnHdmiOn(ScreenInfo screen)
    {
        // La pantalla del control no puede ser la salida: taparía la interfaz del operador.
        if (IsOwnScreen(screen))
        {
            Warn("Esa pantalla es la de ZenvaTec.\n\nElige otra.", "ZenvaTec");
            return;
        }

        try
        {
            // An open window is reused and moved, so calling this again switches screens instead
            // of opening a second output.
            if (_externalWindow == null)
            {
                _externalWindow = new ZenvaTec.Dialogs.ExternalPlayoutWindow(Vm.Engine);
                _externalWindow.Closed += OnExternalWindowClosed;
            }

            // La pantalla entera, sin barra de título: en el aire no se quiere.
            _externalWindow.Left = screen.X;
            _externalWindow.Top = screen.Y;
            _externalWindow.Width = screen.Width;
            _externalWindow.Height = screen.Height;
            _externalWindow.WindowStyle = WindowStyle.None;
            // Normal state makes the explicit bounds apply; a maximized window would ignore Left,
            // Top, Width and Height.
            _externalWindow.WindowState = WindowState.Normal;
            _externalWindow.Topmost = true;

            // La salida se registra en el gestor de salidas.
            Vm.Outputs.Require("Salida HDMI", Vm.Engine.Format);

            _externalWindow.Show();

            // The settings are written only after Show succeeds. A failure leaves them to
            // TurnHdmiOff.
            Vm.Settings.ExternalPlayoutMonitorIndex = screen.DeviceNumber;
            Vm.Settings.ExternalPlayoutEnabled = true;
            Vm.Storage.SaveSettings(Vm.Settings);
            Vm.Logger.Info($"Salida HDMI encendida en {screen.DisplayName} ({screen.ResolutionDisplay})");
        }
        catch (Exception e)
        {
            Vm.Logger.Error("No se pudo encender la salida HDMI", e);
            // Closing the window raises Closed, and its handler releases the output and raises
            // Changed.
            TurnHdmiOff();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void TurnHdmiOff()
    {
        // The flag is cleared even when no window exists, so a stale "enabled" cannot bring the
        // output back at the next start.
        Vm.Settings.ExternalPlayoutEnabled = false;
        Vm.Storage.SaveSettings(Vm.Settings);

        // No Changed is raised here; it comes from OnExternalWindowClosed once the window has
        // closed.
        if (_externalWindow == null) return;
        try
        {
            _externalWindow.Close();
        }
        catch (Exception e)
        {
            Vm.Logger.Warn("Cerrando la salida HDMI: " + e.Message);
        }
    }

    /// <summary>
    /// This handler runs on every close of the output window, including one not started from
    /// TurnHdmiOff. The flag is saved only if it was still set, which avoids a redundant write.
    /// </summary>
    private void OnExternalWindowClosed(object? sender, EventArgs e)
    {
        _externalWindow = null;
        Vm.Outputs.Release("Salida HDMI");

        if (Vm.Settings.ExternalPlayoutEnabled)
        {
            Vm.Settings.ExternalPlayoutEnabled = false;
            Vm.Storage.SaveSettings(Vm.Settings);
        }

        Vm.Logger.Info("Salida HDMI apagada");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// La salida debe verse en todo momento: si se minimizó u ocultó, vuelve a mostrarse.
    /// </summary>
    public void KeepHdmiVisible()
    {
        if (_externalWindow == null) return;

        _externalWindow.WindowState = WindowState.Normal;
        _externalWindow.Show();
    }

    /// <summary>Al cerrar la app: la salida se apaga sin borrar la elección de pantalla.</summary>
    public void Shutdown()
    {
        if (_externalWindow == null) return;

        // The handler is detached before closing so that OnExternalWindowClosed does not clear
        // ExternalPlayoutEnabled. The screen choice and the enabled flag survive, and RestoreHdmi
        // can turn the output back on at the next start.
        _externalWindow.Closed -= OnExternalWindowClosed;
        try
        {
            _externalWindow.Close();
        }
        catch
        {
            // Si ya se había cerrado, da lo mismo.
        }

        _externalWindow = null;
    }

    // -------- grabación --------

    /// <summary>Inicia o detiene la grabación con lo último que se eligió.</summary>
    public void ToggleRecording()
    {
        if (Vm.Recording.IsRecording)
        {
            Vm.Recording.Stop();
        }
        else if (!Vm.Settings.Recording.Chosen)
        {
            // Nunca se ha dicho dónde ni cómo grabar: se pregunta antes de arrancar.
            RecordingOptions();
            // RecordingOptions starts the recording and raises Changed itself when it is accepted,
            // so nothing more happens here.
            return;
        }
        else
        {
            StartRecording();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// El diálogo de carpeta, formato, códec y calidad. Al aceptar, si no se está grabando,
    /// arranca la grabación.
    /// </summary>
    public void RecordingOptions()
    {
        var dialog = new ZenvaTec.Dialogs.RecordDialog(
            ZenvaTec.Services.RecordingService.FolderOf(Vm.Settings),
            Vm.Settings.Recording,
            Vm.Settings.RecordingBitrate)
        {
            Owner = Owner
        };

        if (dialog.ShowDialog() != true) return;

        Vm.Settings.RecordingFolder = dialog.Folder;
        Vm.Settings.Recording = dialog.Options;
        // Un bitrate de 0 no se guarda.
        if (dialog.Bitrate > 0) Vm.Settings.RecordingBitrate = dialog.Bitrate;
        Vm.SaveSettings();

        // Starting happens only when not already recording. A running recording is not restarted
        // by new options.
        if (!Vm.Recording.IsRecording)
        {
            StartRecording();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void StartRecording()
    {
        var folder = ZenvaTec.Services.RecordingService.FolderOf(Vm.Settings);
        if (!FolderUsable(folder))
        {
            // No hay dónde grabar: no se falla en silencio, ni se graba a otro lado a
            // oscuras — se pregunta.
            Vm.Logger.Error($"No se puede guardar la grabación en «{folder}»: se pide otra carpeta");
            // A cancelled folder choice returns without starting and without showing an error
            // dialog.
            if (!ChooseRecordingFolder()) return;
        }

        // The folder is read again from the settings, because ChooseRecordingFolder may have just
        // changed it.
        if (!Vm.Recording.Start(Vm.Settings))
        {
            Fail("No se pudo iniciar la grabación en:\n" + ZenvaTec.Services.RecordingService.FolderOf(Vm.Settings)
                 + "\n\nSi sigue pasando, mándanos tu registro: botón Comunidad → Soporte ELVEVAN → Enviar mi registro.", "ZenvaTec");
        }
    }

    /// <summary>
    /// «Mostrar en la carpeta»: abre el Explorador de Windows en la carpeta del archivo, con
    /// el archivo seleccionado.
    /// </summary>
    public void ShowRecordedFile(string file)
    {
        try
        {
            // The path is quoted so that paths with spaces reach "/select," as one argument.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{file}\"");
        }
        catch (Exception e)
        {
            Vm.Logger.Warn("No se pudo abrir la carpeta: " + e.Message);
        }
    }

    // La carpeta existe y se puede escribir en ella; el criterio es el de FolderGuard.
    private static bool FolderUsable(string folder) => FolderGuard.Usable(folder);

    /// <summary>
    /// «No hay dónde grabar»: pregunta por otra carpeta y la recuerda.
    /// </summary>
    private bool ChooseRecordingFolder()
    {
        var chosen = ZenvaTec.Helpers.FolderGuard.Ask(Owner, ZenvaTec.Services.RecordingService.FolderOf(Vm.Settings), "las grabaciones");
        if (chosen == null) return false;

        Vm.Settings.RecordingFolder = chosen;
        Vm.SaveSettings();
        Vm.Logger.Info($"Carpeta de grabación cambiada a {chosen}");
        return true;
    }

    // -------- transmisión --------

    public void ToggleStreaming()
    {
        // Apagar la transmisión se confirma antes.
        if (Vm.Streaming.IsStreaming
            && !Confirm("¿Apagar toda la transmisión?\n\nSe cortan todos los perfiles y sus destinos (YouTube, Facebook, la red...).", "ZenvaTec"))
        {
            return;
        }

        // The result is null on success, otherwise the reason shown to the operator. Changed is
        // raised either way.
        var failed = Vm.ToggleStreaming();
        if (failed != null)
        {
            Warn("No se pudo iniciar la transmisión.\n\n" + failed, "ZenvaTec");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
