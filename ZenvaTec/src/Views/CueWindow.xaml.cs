using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Mini-reproductor no modal para cuear un archivo desde el panel Archivos: se abre junto a la
/// ventana principal y deja esta libre. Una sola instancia; cerrarla apaga el sonido.
/// </summary>
public partial class CueWindow : Window
{
    /// <summary>
    /// The single open instance; OnClosed clears it so the next ShowFor builds a new window.
    /// </summary>
    private static CueWindow? _open;
    private readonly CueViewModel _vm;
    private bool _dragging;

    private CueWindow(CueViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Binding manual: el deslizador se actualiza con cada tick del audio, pero no repinta su
        // valor mientras el usuario está arrastrando el pulgar.
        SldPosition.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new System.Windows.Data.Binding(nameof(vm.PositionSeconds)) { Mode = System.Windows.Data.BindingMode.OneWay });
        vm.PropertyChanged += Vm_PropertyChanged;
        vm.Attach();
    }

    public static void ShowFor(Window owner, CueViewModel vm)
    {
        // If a window is already open, it is restored and brought forward and keeps its own view
        // model.
        if (_open is null)
        {
            _open = new CueWindow(vm) { Owner = owner };
            _open.WindowStartupLocation = WindowStartupLocation.Manual;
            // Width is used because ActualWidth is still zero before Show. With owner Left 100 and
            // ActualWidth 1600, Left is 100 + 1600 - 420 - 40 = 1240.
            _open.Left = owner.Left + owner.ActualWidth - _open.Width - 40;
            _open.Top = owner.Top + owner.ActualHeight - 260;
            _open.Show();
        }
        else
        {
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
    }

    public static void CloseIfOpen() => _open?.Close();

    // Los íconos son el invariante visual del control: suspender y seguir NO usan el mismo glifo.
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(CueViewModel.IsPaused) or nameof(CueViewModel.Ended)))
            return;
        // Paused and ended both show the resume glyph and name.
        bool toResume = _vm.IsPaused || _vm.Ended;
        BtnPause.Content = toResume ? "\uE768" : "\uE769";
        // The automation name changes with the glyph so assistive tools read the current action.
        AutomationProperties.SetName(BtnPause, toResume ? "Seguir" : "Pausa");
    }

    // Mientras se arrastra solo se previsualiza el tiempo; el salto se cobra al soltar.
    private void Position_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _dragging = true;

    private void Position_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Seek only when the press started on the slider.
        if (!_dragging)
            return;
        _dragging = false;
        _vm.Seek(SldPosition.Value);
        // Dragging sets Value locally, which replaces the OneWay binding; binding again after the
        // seek makes the slider follow playback.
        SldPosition.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new System.Windows.Data.Binding(nameof(_vm.PositionSeconds)) { Mode = System.Windows.Data.BindingMode.OneWay });
    }

    private void FromStart_Click(object sender, RoutedEventArgs e) => _vm.FromStart();
    private void Pause_Click(object sender, RoutedEventArgs e) => _vm.TogglePause();
    private void LastSeconds_Click(object sender, RoutedEventArgs e) => _vm.LastSeconds(10);
    private void Stop_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Handled at window level in Preview, so these keys work whatever control has focus, and
        // Handled keeps Space from also clicking a focused button.
        switch (e.Key)
        {
            case System.Windows.Input.Key.Space: _vm.TogglePause(); break;
            case System.Windows.Input.Key.Home: _vm.FromStart(); break;
            case System.Windows.Input.Key.End: _vm.LastSeconds(10); break;
            case System.Windows.Input.Key.Escape: Close(); break;
            default: base.OnPreviewKeyDown(e); return;
        }
        e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.PropertyChanged -= Vm_PropertyChanged;
        // Every close path (Detener, Escape, CloseIfOpen, title bar) ends here, so each goes
        // through Detach.
        _vm.Detach();
        _open = null;
        base.OnClosed(e);
    }
}
