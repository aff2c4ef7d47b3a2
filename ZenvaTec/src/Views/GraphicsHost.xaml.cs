using System.Windows;
using System.Windows.Controls;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Contenedor de Gráficos: LISTA (GraphicsPanel, con zapping) o FICHAS (GraphicsStrip). La vista se
/// recuerda por perfil y el perfil TV arranca con fichas.
/// </summary>
public partial class GraphicsHost : UserControl
{
    private GraphicsPanel? _list;
    private GraphicsStrip? _tiles;

    public GraphicsHost()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => ApplyDefault();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    public void ApplyDefault()
    {
        // Runs on every DataContext change; without a MainViewModel the current view stays.
        if (Vm is not { } vm) return;
        var s = vm.Settings;
        // Por perfil: si nunca se tocó el botón en el perfil actual, manda el perfil (fichas por
        // defecto en TV); si se tocó, la preferencia explícita del usuario gana.
        var view = s.GraphicsViewByWorkspace.GetValueOrDefault(s.WorkspacePreset)
                   ?? (s.WorkspacePreset == "TV" ? "Fichas" : "Lista");
        // Any stored value other than Fichas shows the list.
        Show(view == "Fichas");
    }

    private void List_Click(object sender, RoutedEventArgs e) => Choose(false);
    private void Tiles_Click(object sender, RoutedEventArgs e) => Choose(true);

    private void Choose(bool tiles)
    {
        // The view changes even without a view model; the choice is saved for the current preset
        // only when there is one.
        Show(tiles);
        if (Vm is not { } vm) return;
        vm.Settings.GraphicsViewByWorkspace[vm.Settings.WorkspacePreset] = tiles ? "Fichas" : "Lista";
        vm.SaveSettings();
    }

    private void Show(bool tiles)
    {
        // Each view is built on first use and then reused, so it keeps its state across switches.
        // It takes the DataContext in place at that moment.
        Body.Content = tiles
            ? _tiles ??= new GraphicsStrip { DataContext = DataContext }
            : _list ??= new GraphicsPanel { DataContext = DataContext };
        // The button for the view not shown is dimmed.
        BtnTiles.Opacity = tiles ? 1.0 : 0.55;
        BtnList.Opacity = tiles ? 0.55 : 1.0;
    }
}
