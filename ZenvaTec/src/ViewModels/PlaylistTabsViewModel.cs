using System.Collections.ObjectModel;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

/// <summary>
/// Las pestañas de la lista: cada documento guarda sus items y su PlaylistService
/// propio, y solo el que está en el aire suena.
/// </summary>
public sealed class PlaylistTabsViewModel : ViewModelBase
{
    readonly Func<PlaylistService> _newService;

    /// <summary>Pasó algo capaz de darle otra forma a la ventana o a la sesión.</summary>
    public event Action<PlaylistDocument>? ListChanged;

    /// <summary>Se ha puesto una lista a sonar (sea esta o en otra pestaña).</summary>
    public event Action<PlaylistDocument>? OnAirChanged;

    public ObservableCollection<PlaylistDocument> Documents { get; } = [];

    /// <summary>El portapapeles común de las pestañas: copiar en una y pegar en otra.</summary>
    public List<PlaylistItem> Clipboard { get; } = [];

    PlaylistDocument? _active;
    PlaylistDocument? _onAir;

    public PlaylistTabsViewModel(Func<PlaylistService> newService)
    {
        _newService = newService;
        // One tab is on air from the start, so after construction OnAir is never null.
        var first = Add(true);
        SetOnAir(first);
    }

    public PlaylistDocument? Active
    {
        get => _active;
        set
        {
            // Null and documents not in the list are ignored.
            if (value == null || !Documents.Contains(value)) return;
            if (!SetProperty(ref _active, value)) return;
            OnPropertyChanged(nameof(ActiveIsOnAir));
        }
    }

    public PlaylistDocument? OnAir => _onAir;
    public bool ActiveIsOnAir => ReferenceEquals(_active, _onAir);

    string NextDefaultName()
    {
        for (var n = 1; ; n++)
        {
            var name = $"Playlist {n}";
            // Checked against both Name and DefaultName: a renamed tab still holds its automatic
            // name, and a file titled "Playlist 2" blocks it. With "Playlist 1" and "Playlist 3",
            // the next is "Playlist 2".
            if (!Documents.Any(d => d.Name == name || d.DefaultName == name)) return name;
        }
    }

    public PlaylistDocument Add(bool activate = true, string? defaultName = null)
    {
        var doc = new PlaylistDocument(_newService(), defaultName ?? NextDefaultName());

        doc.Service.PlaylistChanged += (_, _) =>
        {
            // While Loading, edits mark nothing dirty, but the totals and ListChanged still
            // update.
            if (!doc.Loading)
            {
                doc.IsDirty = true; // se creó o se modificó algo
                doc.SessionDirty = true;
            }

            doc.RefreshTotals();
            ListChanged?.Invoke(doc);
        };

        // el refresco de metadatos cambia duraciones, no la lista: solo los totales
        doc.Service.MetadataRefreshed += (_, _) =>
        {
            doc.RefreshTotals();
            ListChanged?.Invoke(doc);
        };

        Documents.Add(doc);
        // The first tab always becomes active, even with activate false.
        if (activate || _active == null) Active = doc;
        return doc;
    }

    public void SetOnAir(PlaylistDocument doc)
    {
        // A foreign document or the one already on air is a no-op, so OnAirChanged fires only on a
        // real switch.
        if (!Documents.Contains(doc) || ReferenceEquals(doc, _onAir)) return;

        var was = _onAir;
        _onAir = doc;                 // antes de tocar IsOnAir: el efecto no debe llamarnos dos veces
        // The old tab goes off before the new one goes on, so two services are never on air at
        // once.
        if (was != null) was.IsOnAir = false;
        doc.IsOnAir = true;

        OnPropertyChanged(nameof(OnAir));
        OnPropertyChanged(nameof(ActiveIsOnAir));
        OnAirChanged?.Invoke(doc);
    }

    public void Remove(PlaylistDocument doc)
    {
        var index = Documents.IndexOf(doc);
        if (index < 0) return;

        if (Documents.Count == 1)
        {
            // Con una se vacía y ya: cerrarla dejaría la ventana sin pestaña donde sonar.
            doc.Loading = true;
            doc.Service.Clear();
            doc.Loading = false;
            doc.Path = "";
            doc.CustomName = null;
            doc.DefaultName = "Playlist 1";
            doc.IsDirty = false;
            doc.SessionDirty = true;
            return;
        }

        // The tab to the right is preferred, otherwise the one to the left.
        var neighbour = Documents[index + 1 < Documents.Count ? index + 1 : index - 1];
        if (ReferenceEquals(doc, _onAir)) SetOnAir(neighbour); // siempre queda una al aire
        if (ReferenceEquals(doc, _active)) Active = neighbour;

        doc.Service.Clear();
        Documents.Remove(doc);
    }

    /// <summary>Qué pestaña es dueña de este item.</summary>
    public PlaylistDocument? Owning(PlaylistItem item) =>
        item == null ? null : Documents.FirstOrDefault(d => d.Items.Contains(item));
}
