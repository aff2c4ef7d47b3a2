namespace ZenvaTec.ViewModels;

/// <summary>Uno de los cuatro canales de superposición (DSK) del mezclador, numerados del 1 al 4.</summary>
public sealed class OverlayChannelViewModel : ViewModelBase
{
    public OverlayChannelViewModel(int number) => Number = number;

    public int Number { get; }

    /// <summary>La entrada cargada en el canal, o null si está vacío.</summary>
    public string? InputName
    {
        get;
        set => SetProperty(ref field, value);
    }

    public bool IsOnAir
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>Fundido (true) o corte (false).</summary>
    public bool IsFade
    {
        get;
        set => SetProperty(ref field, value);
    }

    public int DurationMs
    {
        get;
        set => SetProperty(ref field, value);
    }
}
