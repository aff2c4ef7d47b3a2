namespace ZenvaTec.Services;

/// <summary>Estado del bus de efectos de sonido, tal como lo muestra la interfaz.</summary>
public enum AuxPlayState
{
    /// <summary>Parado.</summary>
    Stopped,
    /// <summary>Sonando.</summary>
    Playing,
    /// <summary>Pausado.</summary>
    Paused
}
