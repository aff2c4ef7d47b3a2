using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ZenvaTec.Dialogs;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Panel "Virtual Set" del particularizador de una entrada: la lista de
/// sets importados, el de esta entrada marcado, y —al elegirlo— sus cajas,
/// cada una con un enlace propio que se edita justo en su fila.
/// </summary>
public partial class VirtualSetInputPanel : UserControl
{
    public VirtualSetInputPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Se eligió un set virtual: lleva su nombre.
    /// </summary>
    public event System.Action<string>? SetChosen;

    /// <summary>El set virtual seleccionado (null si ninguno).</summary>
    public VirtualSetConfig? Selected => (SetList.SelectedItem as SetItem)?.Config;

    private static MainViewModel? Vm => System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;

    private InputDefinition? _existing;
    private bool _loaded;

    /// <summary>
    /// La cartelera de sets se consulta y se rinde la primera vez que se
    /// abre el panel, no en cada apertura del diálogo.
    /// </summary>
    public void Open()
    {
        // The list loads only once per panel, so Load must run before the first Open for the
        // input's set to be preselected. Later Load calls do not refresh the list.
        if (_loaded) return;
        _loaded = true;
        _ = RefreshAsync(_existing?.Source);
    }

    public void Load(InputDefinition existing)
    {
        _existing = existing;
    }

    /// <summary>
    /// Las cajas elegidas (slot → entrada), para que el diálogo las meta en
    /// la entrada junto con el resto de propiedades.
    /// </summary>
    public List<SetBox> Boxes =>
        BoxList.ItemsSource is not IEnumerable<BoxRow> rows
            ? []
            : rows.Where(r => r.IsBox).Select(r => new SetBox { Slot = r.Name, Input = r.Choice?.Id ?? System.Guid.Empty })
                .ToList();

    private async Task RefreshAsync(string? select)
    {
        // Listing the sets and decoding thumbnails run on a worker thread. Only the finished list
        // is assigned on the UI thread.
        _sets = await Task.Run(() =>
            VirtualSetLibrary.List().Select(c => new SetItem(c, Thumb(c.Thumbnail))).ToList());
        SetList.ItemsSource = _sets;
        TxtEmpty.Visibility = _sets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Folders match case-insensitively and ignore a trailing backslash, so "C:\Sets\A\"
        // matches "c:\sets\a". A null or unmatched folder leaves nothing selected.
        var sel = select is null
            ? null
            : _sets.FirstOrDefault(s => string.Equals(
                s.Config.Folder.TrimEnd('\\'), select.TrimEnd('\\'),
                System.StringComparison.OrdinalIgnoreCase));
        if (sel is not null)
        {
            // Setting SelectedItem fires SelectionChanged, which renders the boxes and raises
            // SetChosen.
            SetList.SelectedItem = sel;
            SetList.ScrollIntoView(sel);
        }
    }

    private sealed class SetItem(VirtualSetConfig config, BitmapSource? thumbnail)
    {
        public VirtualSetConfig Config { get; } = config;
        public string Name => Config.Name;
        public BitmapSource? Thumbnail { get; } = thumbnail;
        public string Summary =>
            $"{Config.Name}: {Config.Layers.Count} capas, {Config.DefaultBoxes().Count} cajas, {Config.Shots.Count} tomas";
    }

    public sealed record BoxChoice(System.Guid Id, string Name)
    {
        /// <summary>El combo muestra el nombre de la entrada.</summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Una fila de «cajas de entrada»: la capa del set, el interruptor de
    /// que cuente como caja, y su enlace (solo editable si cuenta como
    /// caja).
    /// </summary>
    public sealed class BoxRow : System.ComponentModel.INotifyPropertyChanged
    {
        public BoxRow(string name, string detail,
            IReadOnlyList<BoxChoice> choices)
        {
            Name = name;
            Detail = detail;
            Choices = choices;
        }

        public string Name { get; }
        public string Detail { get; }
        public IReadOnlyList<BoxChoice> Choices { get; }

        /// <summary>
        /// Identificadores estables de los controles de la fila, por slot.
        /// </summary>
        public string CheckId => "ChkBox_" + Name;
        /// <summary>
        /// These ids are derived from the slot name, so two layers with the same name get the same
        /// ids.
        /// </summary>
        public string ComboId => "CboBox_" + Name;

        public bool IsBox
        {
            get;
            set
            {
                // This raises PropertyChanged on every set, so the combo's IsEnabled follows the
                // check box.
                field = value;
                Changed();
            }
        }

        public BoxChoice? Choice
        {
            get;
            set
            {
                field = value;
                Changed();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private List<SetItem> _sets = [];

    private async void ImportOne_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Carpeta del set (con config.xml)",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var res = await Task.Run(() => VirtualSetLibrary.Import(dialog.FolderName));
        Vm?.Logger.Info(
            $"Set virtual importado de {dialog.FolderName}: {(res.Ok ? res.Folder : res.Error)}");
        if (!res.Ok)
        {
            ThemedMessageBox.Show(Window.GetWindow(this),
                $"No se pudo importar «{res.Name}»: {res.Error}", "Set virtual",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await RefreshAsync(res.Folder);
    }

    /// <summary>
    /// Todos de una vez, desde una carpeta contenedora: el árbol se recorre
    /// solo; sin ventana por set.
    /// </summary>
    private async void ImportMany_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Carpeta con sets de vMix (se buscan en todas las subcarpetas)",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The whole panel is disabled while the import runs so no second import or selection can
        // start. The finally block re-enables it even if the import throws.
        IsEnabled = false;
        try
        {
            var all = await Task.Run(() => VirtualSetLibrary.ImportAll(dialog.FolderName));
            Vm?.Logger.Info(
                $"Importar sets de {dialog.FolderName}: {VirtualSetLibrary.Report(all, int.MaxValue).Replace(System.Environment.NewLine, " | ")}");
            // Selected is read before the list is replaced, so the set chosen before the import
            // stays chosen if it is still listed.
            await RefreshAsync(Selected?.Folder); // sin mensaje por set (pedido: sin ventanas)
            ThemedMessageBox.Show(Window.GetWindow(this),
                all.Count == 0
                    ? "En esa carpeta no hay ningún set (carpetas con config.xml)."
                    : VirtualSetLibrary.Report(all),
                "Importar sets",
                MessageBoxButton.OK,
                all.Any(r => !r.Ok) ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally { IsEnabled = true; }
    }

    private static BitmapSource? Thumb(string? path) => SafeImage.Load(path, 224);

    /// <summary>
    /// Al elegir un set: rinde sus cajas, cada una con su propio enlace que
    /// se edita allí mismo (las entradas candidatas salen del gestor de
    /// entradas, salvo la propia entrada). Si el set es el de la entrada,
    /// se parte de sus cajas guardadas; si no, de las predeterminadas del
    /// set.
    /// </summary>
    private void SetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Selected is not { } set)
        {
            BoxList.ItemsSource = null;
            TxtNotes.Visibility = Visibility.Collapsed;
            return;
        }
        // Saved boxes apply only when the chosen set is this input's own source folder. Any other
        // set starts from its default boxes.
        var sameSet = _existing is not null && string.Equals(
            _existing.Source.TrimEnd('\\'), set.Folder.TrimEnd('\\'),
            System.StringComparison.OrdinalIgnoreCase);
        var boxes = sameSet
            ? _existing!.SetBoxes
            : set.DefaultBoxes().Select(n => new SetBox { Slot = n }).ToList();
        var all = Vm?.Switcher.BoxCandidates
                .Where(i => _existing is null || i.Id != _existing.Id)
                .Select(i => new BoxChoice(i.Id, i.Name)).ToList()
            ?? [];
        // Guid.Empty stands for "no input". Boxes writes the same value, so it round-trips as this
        // first choice.
        var none = new BoxChoice(System.Guid.Empty, "(su imagen de muestra)");
        var choices = new[] { none }.Concat(all).ToList();
        BoxRow RowFor(SetLayer l)
        {
            // Slots match layer names without regard to case. A layer with no saved box starts
            // unchecked.
            var box = boxes.FirstOrDefault(b => b.Slot.Equals(l.Name, System.StringComparison.OrdinalIgnoreCase));
            return new BoxRow(l.Name, Describe(l), choices)
            {
                IsBox = box is not null,
                Choice = choices.FirstOrDefault(c => box is not null && c.Id == box.Input) ?? none,
            };
        }
        BoxList.ItemsSource = set.Layers.Select(RowFor).ToList();
        var notes = set.Approximations().Concat(
            set.MissingFiles().Select(f => "falta " + f)).ToList();
        TxtNotes.Text = string.Join(" · ", notes);
        TxtNotes.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // This fires on every selection, including the reselection that follows a refresh.
        SetChosen?.Invoke(set.Name);
    }

    private static string Describe(SetLayer l)
    {
        var detail = l.IsEmpty ? "Sin imagen (lugar libre)" : l.File;
        if (l.UvMap is not null)
            detail += $" · pantalla por mapa UV ({l.UvMap})";
        if (l.HasPerspective)
            detail += " · girada en perspectiva: se dibuja de frente";
        return detail;
    }
}
