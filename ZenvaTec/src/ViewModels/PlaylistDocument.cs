using System.Collections.ObjectModel;
using System.IO;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

/// <summary>Una pestaña de la lista: su propia lista, un poco de trabajo abierto encima.</summary>
public sealed class PlaylistDocument : ViewModelBase
{
    /// <summary>
    /// Una lista es los datos (service) más un poco de trabajo nuestro (pestaña, sucio, en
    /// el aire). Por dentro las cuelga el PlaylistTabsViewModel.
    /// </summary>
    public PlaylistDocument(PlaylistService service, string defaultName)
    {
        Service = service;
        _defaultName = defaultName;
        // NINGÚN listado suena al arranque, y el PlaylistService nuevo trae OnAir por
        // defecto: una lista solo pone el aire cuando el operador la elige.
        service.OnAir = false;
    }

    /// <summary>
    /// The first 12 hex digits of a new Guid.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    public PlaylistService Service { get; }
    public ObservableCollection<PlaylistItem> Items => Service.Items;

    string _path = "";
    public string Path
    {
        get => _path;
        // Null is stored as an empty path.
        set { if (SetProperty(ref _path, value ?? "")) NotifyName(); }
    }

    public bool HasFile => !string.IsNullOrWhiteSpace(_path);

    /// <summary>El título de la pestaña: el rótulo del operador, o (si no ha puesto)
    /// el nombre del archivo, o (intacta) el nombre automático.</summary>
    public string Name
    {
        get
        {
            if (_customName != null) return _customName;
            return HasFile ? FileTitle() : _defaultName;
        }
    }

    string? _customName;
    string _defaultName;

    /// <summary>Cómo está puesto. Vacío/null = rótulo automático.</summary>
    public string? CustomName
    {
        get => _customName;
        set
        {
            // A blank value goes back to the automatic name.
            _customName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            NotifyName();
        }
    }

    public string DefaultName
    {
        get => _defaultName;
        set { _defaultName = value; NotifyName(); }
    }

    string FileTitle()
    {
        // A path that cannot be parsed shows the automatic name.
        try { return System.IO.Path.GetFileNameWithoutExtension(_path); }
        catch { return _defaultName; }
    }

    public string Header => IsDirty ? $"{Name} *" : Name;

    bool _isDirty;
    public bool IsDirty
    {
        get => _isDirty;
        set { if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(Header)); }
    }

    /// <summary>Hubo alguna edición de verdad esta ejecución (para el propósito de la sesión).</summary>
    public bool SessionDirty { get; set; }

    /// <summary>La carga del arranque no es una edición: ni pone el *, ni ensucia la sesión.</summary>
    public bool Loading { get; set; }

    bool _isOnAir;
    public bool IsOnAir
    {
        get => _isOnAir;
        set
        {
            if (!SetProperty(ref _isOnAir, value)) return;
            // The service is only touched when the value really changes.
            Service.OnAir = value;
        }
    }

    /// <summary>Los totales de la ventana «Listas».</summary>
    public int ItemCount => Items.Count;
    public string TotalDurationText => TimeFormatter.FormatDuration(Service.GetTotalDuration());

    internal void RefreshTotals()
    {
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(TotalDurationText));
    }

    void NotifyName()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Header));
        OnPropertyChanged(nameof(HasFile));
    }

    public override string ToString() => Header;
}
