namespace ZenvaTec.Models;

/// <summary>
/// Status of a playlist entry, from queued through playing to played, failed or interrupted.
/// </summary>
public enum PlaylistItemStatus
{
    InQueue, Next, Playing, Played, Error, Interrupted
}

/// <summary>
/// Qué ocurre al terminar un corte de emisión (bloque entrelazado con la música).
/// </summary>
public enum AfterBreak
{
    /// <summary>Sigue donde estaba en la pista, como si el corte no hubiera ocurrido.</summary>
    ContinueWhereItWas,
    /// <summary>Pasa a la pista siguiente.</summary>
    NextTrack,
    /// <summary>Vuelve a empezar la pista desde el principio.</summary>
    RestartTrack
}

/// <summary>
/// Kind of playlist entry, from plain files to commands such as stop or pause.
/// </summary>
public enum PlaylistEntryKind
{
    File, LiveInput, Block, TimeAnnounce, StopCommand, Pause, RandomFile, Stream
}
