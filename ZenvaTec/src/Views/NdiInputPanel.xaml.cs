using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Dialogs;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Views;

/// <summary>
/// Panel para dar de alta (o reeditar) una entrada NDI: se eligen las fuentes
/// que ya están en la red —buscando en el acto, con la lista recargada mientras
/// sigue abierto— y el grupo del que se quieren ver, sin tener que escribir el
/// nombre a mano.
/// </summary>
public partial class NdiInputPanel : UserControl
{
    // Grupo por el que está filtrado el buscador en marcha. Mientras coincide con
    // la caja, el descubrimiento sigue vivo y el panel no hace nada; al cambiarlo
    // se suelta el buscador y se arranca otro.
    private NdiFinder? _finder;
    /// <summary>
    /// Holds the trimmed group text the running finder was started with. Open and Groups_LostFocus
    /// compare the box against it.
    /// </summary>
    private string _groups = string.Empty;

    public NdiInputPanel()
    {
        InitializeComponent();
        // Discovery is released when the panel leaves the tree, so the finder never outlives it.
        Unloaded += (_, _) => Close();
    }

    /// <summary>
    /// Cada cambio del nombre de la fuente se pasa al llamador, que es el único
    /// dueño de qué campo rellenar.
    /// </summary>
    public event Action<string>? SourceChosen;

    /// <summary>Nombre del generador, sea elegido del listado o a mano —la misma caja hace las dos cosas—.</summary>
    public string Source => TxtSource.Text.Trim();

    public string Groups => TxtGroups.Text.Trim();

    /// <summary>"" = completa (la calidad del anunciante) · "proxy" = proxy nativo del SDK.</summary>
    public string Quality => CmbQuality.SelectedIndex == 1 ? "proxy" : "";

    /// <summary>
    /// Recibir el alfa de los generadores que lo mandan. Es un interruptor
    /// aparte, no un modo de la calidad.
    /// </summary>
    public bool UseAlpha => ChkAlpha.IsChecked == true;

    /// <summary>
    /// Nombre propuesto para la entrada: lo que va entre paréntesis en el nombre
    /// de la fuente o, si no hay, "NDI" seguido de la fuente.
    /// </summary>
    public string SuggestedName
    {
        get
        {
            string source = Source;
            int paren = source.IndexOf('(');
            int close = source.LastIndexOf(')');
            // Needs at least one character between the parentheses. "PC1 (Cam 2)" gives "Cam 2",
            // "PC1 ()" gives "NDI PC1 ()", and an empty source gives "NDI".
            if (paren >= 0 && close > paren + 1)
                return source[(paren + 1)..close].Trim();
            return source.Length > 0 ? "NDI " + source : "NDI";
        }
    }

    /// <summary>Rellena el panel con una entrada ya dada de alta, para reeditarla.</summary>
    public void Load(InputDefinition existing)
    {
        TxtSource.Text     = existing.Source;
        TxtGroups.Text     = existing.NdiGroups;
        CmbQuality.SelectedIndex = existing.Quality == "proxy" ? 1 : 0;
        ChkAlpha.IsChecked = existing.UseAlpha;
    }

    /// <summary>
    /// Arranca el buscador en el acto para los grupos de la caja. Si ya hay uno
    /// en marcha con esos mismos grupos, no hace nada. La lista se rellena sola
    /// mientras se decide, no solo al abrirlo.
    /// </summary>
    public void Open()
    {
        if (_finder is not null && _groups == Groups)
            return;

        // The old finder is disposed before the new one replaces it, so only one search runs at a
        // time.
        Close();
        _groups = Groups;
        TxtSearch.Text = "Buscando…";
        var finder = new NdiFinder(_groups);
        // Results are marshalled to the UI thread before any control is touched.
        finder.Changed += (sources, problem) => Dispatcher.BeginInvoke(() =>
        {
            // Drops results queued by a finder that has since been replaced or closed, so stale
            // lists never overwrite current ones.
            if (_finder == finder) Show(sources, problem);
        });
        _finder = finder;
        finder.Start();
    }

    /// <summary>Suelta el descubrimiento. Idempotente: Closing y Unloaded pueden llegar los dos.</summary>
    public void Close()
    {
        // Safe to call twice: the field is nulled, so the second call finds nothing to dispose.
        _finder?.Dispose();
        _finder = null;
    }

    private void Show(IReadOnlyList<string> sources, string? problem)
    {
        RuntimeWarning.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        TxtRuntime.Text = problem ?? string.Empty;

        // La fuente seleccionada se conserva si sigue en la lista recargada.
        string? keep = SourceList.SelectedItem as string;
        SourceList.ItemsSource = sources;
        if (keep is not null && sources.Contains(keep))
            SourceList.SelectedItem = keep;
        // When there is a problem, its text already shows in RuntimeWarning, so the search status
        // is left blank.
        TxtSearch.Text = problem is not null ? "" :
            sources.Count switch { 0 => "Ninguna a la vista todavía (sigue buscando)", 1 => "1 fuente", _ => $"{sources.Count} fuentes" };
    }

    private void SourceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips rewriting identical text, which would raise a redundant TextChanged and notify the
        // caller again.
        if (SourceList.SelectedItem is string picked && picked != TxtSource.Text)
            TxtSource.Text = picked;
    }

    // Va por TextChanged y no por Click: la lista rellena la caja por programa y
    // un cambio hecho así tiene que llegar al llamador igual que si se hubiera
    // tecleado.
    private void Source_TextChanged(object sender, TextChangedEventArgs e) => SourceChosen?.Invoke(Source);

    private void Groups_LostFocus(object sender, RoutedEventArgs e)
    {
        // Restarts only while shown, and only when the groups actually changed since the finder
        // started.
        if (IsVisible && _groups != Groups) Open();
    }

    private void InstallRuntime_Click(object sender, RoutedEventArgs e)
        => LicenseDialog.Open(NdiFinder.RuntimeDownloadUrl);
}
