using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Streaming;
using ZenvaTec.ViewModels;
using Media = System.Windows.Media;

namespace ZenvaTec.Views;

/// <summary>
/// La franja VIVA de la ventana: todo lo que necesitas saber del programa y de las salidas
/// se ve y se alcanza desde aquí, sin abrir ningún modo para mirarlo. Un botón por salida —
/// HDMI, grabar, radio web, emitir—, cada uno con su luz (apagada · emitiendo · con aviso) y
/// CLIC DERECHO en grabar, para elegir carpeta y formato.
/// </summary>
public partial class AppStatusBar : UserControl
{
    private MainViewModel? _vm;
    private DispatcherTimer? _recordClock;
    private DateTime _recordStartedAt;

    public AppStatusBar()
    {
        InitializeComponent();
    }

    /// <summary>Toda la lógica de las salidas vive en el <c>OutputsController</c>; esta franja
    /// solo PINTA y reenvía los clics.</summary>
    public OutputsController? Outputs { get; private set; }

    /// <summary>Ancho para la línea grande de estado.</summary>
    private void Bar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1400 px the summary line is collapsed. Visibility is written only when it differs,
        // so ordinary resizes set nothing.
        var want = e.NewSize.Width < 1400 ? Visibility.Collapsed : Visibility.Visible;
        if (EngineSummary.Visibility != want)
            EngineSummary.Visibility = want;
    }

    public void Initialize(MainViewModel vm)
    {
        _vm = vm;
        // The controller's Changed calls Repaint directly, so it must be raised on the UI thread.
        // The other events go through BeginInvoke because Repaint touches controls.
        Outputs = OutputsController.For(this);
        // Cada cambio de SALIDA del controlador repinta la franja.
        Outputs.Changed += (_, _) => Repaint();

        vm.Streaming.StatusChanged += (_, _) => Dispatcher.BeginInvoke(Repaint);
        vm.Recording.StatusChanged += (_, _) => Dispatcher.BeginInvoke(Repaint);
        // El «Abrir» de la franja aparece solo tras una grabación terminada: aviso «Grabado:»
        // y un archivo al que ir.
        vm.PropertyChanged += (_, e) =>
        {
            // Any new notice re-decides the button. It shows only for a notice starting with
            // "Grabado:" that also has a LastFile, and any other notice hides it again.
            if (e.PropertyName == nameof(MainViewModel.OperatorNotice))
                OpenRecordingButton.Visibility = vm.OperatorNotice.StartsWith("Grabado:") && vm.Recording.LastFile != null
                    ? Visibility.Visible : Visibility.Collapsed;
        };
        // El programa cambió de fuentes o de opciones: lo que la franja anuncia ya no es lo mismo.
        vm.Outputs.Changed += (_, _) => Dispatcher.BeginInvoke(Repaint);

        // HDMI is restored before the first Repaint so the first paint already shows its state.
        Outputs.RestoreHdmi();
        Repaint();

        // Reloj de SALUD: cada 2 s mira la señal del programa (silencio), los destinos, los
        // reintentos y el CPU.
        _healthClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _healthClock.Tick += (_, _) => PaintHealth();
        _healthClock.Start();
        // Paint once now so the health texts are not empty for the first two seconds.
        PaintHealth();
    }

    // ===== Reloj de salud: silencio · destinos · reintentos · CPU =====================================

    private DispatcherTimer? _healthClock;
    private readonly Stopwatch _cpuClock = Stopwatch.StartNew();
    /// <summary>
    /// The CPU baseline is taken when the control is built, so the first reading covers everything
    /// since then, not just two seconds.
    /// </summary>
    private TimeSpan _cpuLast = Process.GetCurrentProcess().TotalProcessorTime;

    private void PaintHealth()
    {
        if (_vm == null) return;

        // Silencio: del vigilante de silencio del programa.
        var silence = _vm.Silence;
        // Silence is reported only from 5 s on while watching. Shorter gaps still read "Audio OK".
        var silent = silence.Watching && silence.SilentSeconds >= 5;
        SetHealth(HealthAudio, silent ? $"SILENCIO {silence.SilentSeconds} s" : silence.Watching ? "Audio OK" : "Audio —",
            silent ? "OnAirBrush" : silence.Watching ? "PreviewBrush" : "SecondaryText");

        // Relés: cuántos retransmiten ahora de todos los que hay.
        var (up, total) = _vm.Streaming.RelayCount();
        // No relays at all reads "Stream off". All up is green, and any relay down turns it to
        // warning.
        SetHealth(HealthStream, total == 0 ? "Stream off" : $"Stream {up}/{total}",
            total == 0 ? "SecondaryText" : up == total ? "PreviewBrush" : "WarningBrush");

        // Los reintentos se VEN a la izquierda del CPU, amarillos, y desaparecen cuando no hay ninguno.
        var retries = DestinationRelay.SessionRetries;
        // The separator follows the retries text, so no doubled " · " is left when it hides.
        HealthRetries.Visibility = HealthRetriesSep.Visibility = retries > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (retries > 0) SetHealth(HealthRetries, $"Reintentos {retries}", "WarningBrush");

        // CPU de este proceso, medido sobre el intervalo.
        using var self = Process.GetCurrentProcess();
        var now = self.TotalProcessorTime;
        // Process CPU time over wall time, spread across all cores. For example, 1600 ms of CPU in
        // 2000 ms on 8 cores gives 1600/2000/8×100 = 10%. Math.Max keeps the divisor at 1 ms or
        // more.
        var pct = (now - _cpuLast).TotalMilliseconds / Math.Max(1, _cpuClock.Elapsed.TotalMilliseconds)
                  / Environment.ProcessorCount * 100;
        _cpuLast = now;
        // Restart together with _cpuLast so the next reading covers only the next interval.
        _cpuClock.Restart();
        SetHealth(HealthCpu, $"CPU {pct:0}%", pct >= 80 ? "WarningBrush" : "SecondaryText");
    }

    private static void SetHealth(TextBlock block, string text, string brush)
    {
        // Text is written only on change. The brush is re-referenced every time because the colour
        // can change while the text stays the same.
        if (block.Text != text) block.Text = text;
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    // Clic izquierdo: empezar o parar. Clic derecho: las OPCIONES de la salida
    // (carpeta · nombre · formato), válidas parado o grabando.
    private void Record_Click(object sender, RoutedEventArgs e) => Outputs?.ToggleRecording();
    /// <summary>
    /// Handled keeps the right click from bubbling to parent elements.
    /// </summary>
    private void Record_RightClick(object sender, MouseButtonEventArgs e) { e.Handled = true; Outputs?.RecordingOptions(); }
    /// <summary>«Abrir» tras grabar: muestra el archivo recién hecho.</summary>
    private void OpenRecording_Click(object sender, RoutedEventArgs e)
    {
        // LastFile is read at click time, and nothing happens when it is null.
        if (_vm?.Recording.LastFile is { } file) Outputs?.ShowRecordedFile(file);
    }

    /// <summary>Emitir o dejar de emitir, por el controlador de salidas.</summary>
    private void Stream_Click(object sender, RoutedEventArgs e) => Outputs?.ToggleStreaming();

    /// <summary>La radio web en marcha o parada, sin entrar a Streaming: ES su mismo perfil, a
    /// través de su mismo comando (aquí no se duplica nada).</summary>
    private void RadioWeb_Click(object sender, RoutedEventArgs e)
        => StreamingController.For(this).ToggleRadioWeb();

    /// <summary>Muestra u oculta el botón de la radio web.</summary>
    public void ShowRadioWeb(bool visible)
    {
        RadioWebButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Repaint();
    }

    /// <summary>La salida HDMI: encendida, el clic la apaga; apagada, pregunta a qué pantalla
    /// y la enciende allí.</summary>
    private void Hdmi_Click(object sender, RoutedEventArgs e) => ToggleHdmi();

    public void ToggleHdmi()
    {
        if (Outputs == null) return;
        // A live HDMI output turns off straight away. The gate and the screen choice apply only to
        // turning it on.
        if (Outputs.HdmiOn)
        {
            Outputs.TurnHdmiOff();
            return;
        }
        if (!ProGate.For(this).Hdmi()) return;
        ScreenChoice.ItemsSource = Outputs.OutputScreens();
        ScreenChoice.SelectedItem = Outputs.PreferredScreen();
        HdmiPopup.IsOpen = true;
    }

    private void HdmiOn_Click(object sender, RoutedEventArgs e)
    {
        HdmiPopup.IsOpen = false;
        // The popup closes first. With no screen selected, "Encender" only closes it.
        if (ScreenChoice.SelectedItem is ScreenInfo screen)
            Outputs?.TurnHdmiOn(screen);
    }

    private void HdmiCancel_Click(object sender, RoutedEventArgs e) => HdmiPopup.IsOpen = false;

    /// <summary>Pinta los cuatro vivos: color + texto, y resuelve la disponibilidad honesta.</summary>
    private void Repaint()
    {
        if (_vm == null || Outputs == null) return;

        // ----- HDMI: sin otra pantalla se deshabilita con su razón escrita -----
        if (!Outputs.HdmiAvailable && !Outputs.HdmiOn)
        {
            Paint(HdmiButton, HdmiDot, HdmiText, Look.Unavailable, "HDMI");
            HdmiButton.ToolTip = "No hay otra pantalla conectada. Conecta un monitor, TV o proyector.";
            HdmiButton.IsEnabled = false;
        }
        else
        {
            HdmiButton.IsEnabled = true;
            Paint(HdmiButton, HdmiDot, HdmiText, Outputs.HdmiOn ? Look.Live : Look.Off, "HDMI");
            HdmiButton.ToolTip = Outputs.HdmiOn
                ? $"Salida HDMI encendida ({_vm.Engine.Format.Height}p, la del programa). Clic para apagarla."
                : "Salida HDMI apagada. Clic para elegir la pantalla y encenderla.";
        }

        // ----- Grabar: el cronómetro del tiempo en marcha, la carpeta en la punta -----
        var rec = _vm.Recording;
        if (rec.IsRecording)
        {
            // One timer per recording. The start time is captured on the first repaint that sees
            // IsRecording, and each tick repaints the whole strip.
            if (_recordClock == null)
            {
                _recordStartedAt = rec.StartedAt;
                _recordClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _recordClock.Tick += (_, _) => Repaint();
                _recordClock.Start();
            }
            // hh is the hours part within a day, so 25 h of recording reads 01:00:00.
            Paint(RecordButton, RecordDot, RecordText, Look.Live, $"REC {DateTime.Now - _recordStartedAt:hh\\:mm\\:ss}");
            RecordButton.ToolTip = $"Grabando {DateTime.Now - _recordStartedAt:hh\\:mm\\:ss}\n{rec.CurrentFile}\nClic: detener. Clic derecho: opciones.";
        }
        else
        {
            _recordClock?.Stop();
            // Dropping the timer makes the next recording capture its own start time.
            _recordClock = null;
            Paint(RecordButton, RecordDot, RecordText, Look.Off, "GRABAR");
            RecordButton.ToolTip = _vm.Settings.Recording.Chosen
                ? $"Grabar ({_vm.Settings.Recording.Format.ToUpperInvariant()}) en {RecordingService.FolderOf(_vm.Settings)}\nClic derecho: carpeta, nombre y formato."
                : "Grabar el programa: elige carpeta, nombre y formato.";
        }

        // ----- Emitir: el mismo color del panel de Streaming y el MISMO comando sin ventana -----
        switch (_vm.Streaming.Health)
        {
            case StreamHealth.Live:
                Paint(StreamButton, StreamDot, StreamText, Look.Live, "EMITIENDO");
                break;
            case StreamHealth.Partial:
                Paint(StreamButton, StreamDot, StreamText, Look.Warning, "CONECTANDO…");
                break;
            default:
                Paint(StreamButton, StreamDot, StreamText, Look.Off, "EMITIR");
                break;
        }
        // The tooltip follows IsStreaming, not Health, so a partial start already offers to stop.
        StreamButton.ToolTip = _vm.Streaming.IsStreaming
            ? "Transmitiendo. Clic para detener todos los perfiles (el detalle está en el modo Streaming)."
            : "Encender los perfiles de transmisión que tienen destinos.";

        // ----- La línea GRANDE: QUÉ sale ahora. -----
        EngineSummary.Text = "Programa " + _vm.Outputs.Summary;

        // ----- Radio web: la emisora, con sus kbps en el color de su estado ------
        if (RadioWebButton.Visibility == Visibility.Visible)
            PaintRadioWeb();
    }

    /// <summary>El color y el texto de la radio web, con su medidor en los kbps de verdad.</summary>
    private void PaintRadioWeb()
    {
        // Reached only from Repaint, after _vm was checked.
        var hub = _vm!.Streaming;
        var profile = StreamingController.RadioProfile(hub);
        if (profile == null)
        {
            Paint(RadioWebButton, RadioWebDot, RadioWebText, Look.Off, "RADIO WEB");
            RadioWebButton.ToolTip = "Radio por internet (Icecast o Shoutcast, solo audio). Clic para configurarla y transmitir.";
            return;
        }

        var item = new StreamProfileItem(profile, hub, _vm.Engine.Format);
        // An enabled radio destination is preferred, then any radio destination. The result can be
        // null.
        var radio = item.Destinations.FirstOrDefault(d => d.Destination.IsRadio && d.Enabled)
                    ?? item.Destinations.FirstOrDefault(d => d.Destination.IsRadio);
        // Relay may be null. Kbps is shown only for a relay reporting more than zero.
        var relay = hub.RunnerOf(profile)?.Relays.FirstOrDefault(r => r.Destination.Id == radio?.Destination.Id);

        switch (item.State)
        {
            // The states are strings. Anything but "live" or "warn" paints as off.
            case "live":
                Paint(RadioWebButton, RadioWebDot, RadioWebText, Look.Live,
                    relay is { Kbps: > 0 } ? $"RADIO WEB · {relay.Kbps:0} kbps" : "RADIO WEB");
                break;
            case "warn":
                Paint(RadioWebButton, RadioWebDot, RadioWebText, Look.Warning, "RADIO WEB · CONECTANDO");
                break;
            default:
                Paint(RadioWebButton, RadioWebDot, RadioWebText, Look.Off, "RADIO WEB");
                break;
        }
        // With no radio destination the address and status lines are left out.
        var where = radio is null ? "" : $"{radio.KindName} · {radio.Address}\n{radio.StatusText}\n";
        RadioWebButton.ToolTip = $"Radio por internet «{profile.Name}»\n{where}{(item.IsRunning ? "Clic para apagarla." : "Clic para transmitir.")}";
    }

    private enum Look { Off, Active, Live, Warning, Unavailable }

    private static void Paint(Button button, Ellipse dot, TextBlock text, Look look, string label)
    {
        // Each look is a background key, a border key and an ink key. Keys go through
        // SetResourceReference so theme changes follow.
        var (back, border, ink) = look switch
        {
            Look.Live => ("OnAirTint", "OnAirBrush", "OnAirBrush"),
            Look.Active => ("PreviewTint", "PreviewBrush", "PreviewBrush"),
            Look.Warning => ("WarningTint", "WarningBrush", "WarningBrush"),
            Look.Unavailable => ("ControlDisabledBackground", "PanelBorder", "MutedText"),
            _ => ("ControlBackground", "ControlBorder", "PrimaryText"),
        };
        button.SetResourceReference(Button.BackgroundProperty, back);
        button.SetResourceReference(Button.BorderBrushProperty, border);
        // When off, the dot is muted while the label keeps the normal text colour.
        dot.SetResourceReference(Ellipse.FillProperty, look == Look.Off ? "MutedText" : ink);
        text.SetResourceReference(TextBlock.ForegroundProperty, ink);
        text.Text = label;
    }

    // ===== Hora: un toque la dice EN ALTO =====

    private void Clock_Click(object sender, MouseButtonEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.SayTime();
}
