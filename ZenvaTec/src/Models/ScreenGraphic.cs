using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZenvaTec.Models;

/// <summary>
/// Base de los gráficos de pantalla (logo, banner, título, marquesina, reloj, plantilla). Se guardan
/// como listas JSON; el estado «en el aire» no se guarda.
/// </summary>
public abstract class ScreenGraphic : IScreenGraphic, INotifyPropertyChanged
{
    private bool _isActive;

    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set { _isActive = value; OnPropertyChanged(); }
    }

    public abstract string KindName { get; }

    /// <summary>Tras editarlo: las vistas vuelven a leer todo el gráfico.</summary>
    public void NotifyEdited() => OnPropertyChanged(string.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));
}
