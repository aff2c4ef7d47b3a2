using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZenvaTec.Controls;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Franja "ON AIR": reloj | medidor a ancho completo con el progreso de la pista
/// y el espectro del audio. Un clic en el medidor salta a esa posición.
/// </summary>
public partial class OnAirHeader : UserControl
{
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render);
    private readonly Stopwatch _clock = new();

    public OnAirHeader()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Tick();

        // Arrancar/parar por visibilidad: con la franja oculta no se sigue
        // leyendo espectro ni posiciones para nadie.
        IsVisibleChanged += (_, _) => UpdateRunning();
        Loaded += (_, _) =>
        {
            // IsVisibleChanged no cae cuando una VENTANA ENTERA se minimiza (sus
            // contenidos siguen «visibles»), así que hay que escuchar también
            // StateChanged de la ventana.
            if (_window is null && Window.GetWindow(this) is { } wnd)
            {
                _window = wnd;
                wnd.StateChanged += (_, _) => UpdateRunning();
            }

            UpdateRunning();
        };
        Unloaded += (_, _) => Stop();

        // Nulling forces a fresh analyzer on the next tick. Tick also rebuilds when the band count
        // changes.
        NowBox.SizeChanged += (_, _) => _analyzer = null; // ancho nuevo → análisis nuevo
    }

    private Window? _window;

    private SpectrumTap? _tap;
    private SpectrumAnalyzer? _analyzer;
    private bool _pressed;

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void UpdateRunning()
    {
        // Vm must be present because Start dereferences Vm.Engine without a check.
        if (IsVisible && Vm != null && _window?.WindowState != WindowState.Minimized)
            Start();
        else
            Stop();
    }

    private void Start()
    {
        // Repeated calls from visibility, load and window state changes are no-ops while the timer
        // runs.
        if (_timer.IsEnabled) return;
        _tap = Vm!.Engine.Audio.Spectrum;
        _tap.Enabled = true;
        // 25 Hz tope.
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Min(25, Performance.Current.PreviewFps));
        _clock.Restart();
        _timer.Start();
    }

    private void Stop()
    {
        if (!_timer.IsEnabled) return;
        _timer.Stop();
        if (_tap != null) _tap.Enabled = false;
        Meter.SetBands(null);
    }

    private void Tick()
    {
        var vm = Vm;
        if (vm == null || _tap == null) return;

        // Real elapsed time is used rather than the interval, since dispatcher ticks can arrive
        // late.
        double dt = _clock.Elapsed.TotalSeconds;
        _clock.Restart();

        Meter.Progress = vm.ProgressPercent / 100.0;

        // One band per 12 px, kept within 24–72. A width of 600 gives 50 bands, 200 gives 24, and
        // 1200 gives 72.
        int bandCount = Math.Clamp((int)(NowBox.ActualWidth / 12.0), 24, 72);
        if (_analyzer is null || _analyzer.Bands.Length != bandCount)
            _analyzer = new SpectrumAnalyzer(bandCount, 48000);

        bool was = _analyzer.IsActive;
        _analyzer.Update(_tap, dt);
        // Also draws on the tick the analyzer goes inactive, so the final decayed frame is shown.
        if (_analyzer.IsActive || was) Meter.SetBands(_analyzer.Bands); // el último cuadro se pinta siempre
    }

    // ── Buscar: clic en el medidor = saltar a esa posición de la pista.
    private double FractionAt(MouseEventArgs e)
        => NowBox.ActualWidth > 0 ? Math.Clamp(e.GetPosition(NowBox).X / NowBox.ActualWidth, 0.0, 1.0) : 0.0;

    /// <summary>Duración de la pista en curso; 0 si no hay nada sonando ni en pausa.</summary>
    private long LengthMs => Vm is { } vm && (vm.Playback.IsPlaying || vm.Playback.GetState() == PlaybackState.Paused)
        ? vm.Playback.GetLengthMs()
        : 0L;

    private void NowBox_MouseMove(object sender, MouseEventArgs e)
    {
        long length = LengthMs;
        // With nothing loaded there is no position to show, so the hover is cleared instead.
        if (length <= 0) { NowBox_MouseLeave(sender, e); return; }
        double fraction = FractionAt(e);
        Meter.Hover = fraction;
        HoverText.Text = "→ " + TimeFormatter.FormatDuration(TimeSpan.FromMilliseconds(length * fraction));
        HoverTip.Visibility = Visibility.Visible;
        // Forces a layout pass so ActualWidth reflects the new text before placement.
        HoverTip.UpdateLayout();
        double x = fraction * NowBox.ActualWidth;
        // Colgando a la derecha del cursor, o a la izquierda si no cabe por allí.
        double left = x + 4 + HoverTip.ActualWidth > NowBox.ActualWidth - 2 ? x - 4 - HoverTip.ActualWidth : x + 4;
        HoverTip.Margin = new Thickness(Math.Max(0, left), 2, 0, 0);
    }

    private void NowBox_MouseLeave(object sender, MouseEventArgs e)
    {
        Meter.Hover = -1;
        HoverTip.Visibility = Visibility.Collapsed;
    }

    private void NowBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (LengthMs <= 0) return; // no hay nada que buscar
        _pressed = true;
        // Capture makes the button-up arrive here even if released outside the box.
        NowBox.CaptureMouse();
        e.Handled = true;
    }

    private void NowBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false;
        NowBox.ReleaseMouseCapture();
        var pos = e.GetPosition(NowBox);
        // Releasing outside the box cancels the seek.
        if (pos.X >= 0 && pos.Y >= 0 && pos.X <= NowBox.ActualWidth && pos.Y <= NowBox.ActualHeight)
        {
            Vm?.SeekToPercent(FractionAt(e));
            // Falls back to 0 when there is no view model.
            Meter.Progress = Vm?.ProgressPercent / 100.0 ?? 0; // sin esperar al siguiente tick
            e.Handled = true;
        }
    }

    /// <summary>Clic en el reloj: la ventana principal dice la hora.</summary>
    private void Clock_Click(object sender, MouseButtonEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.SayTime();
}
