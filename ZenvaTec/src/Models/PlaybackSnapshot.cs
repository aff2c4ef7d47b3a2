namespace ZenvaTec.Models;

/// <summary>
/// Fotografía del puesto — playlist, pista y posición, volumen y modo — que
/// se guarda antes de que una playlist ajena lo pise y se restaura después.
/// </summary>
public class PlaybackSnapshot
{
    public string PlaylistPath { get; set; } = string.Empty;
    /// <summary>
    /// TrackIndex and PositionMs say where to resume inside PlaylistPath once the snapshot is
    /// restored.
    /// </summary>
    public int TrackIndex { get; set; }
    public long PositionMs { get; set; }
    public int Volume { get; set; }
    public bool WasAutoMode { get; set; }
}
