/*
 * Plain record of where playback stood: track index and file, position, playing flag, save time.
 */
namespace ZenvaTec.Models;

public class SessionState
{
    /// <summary>
    /// Starts at -1 until an index is assigned.
    /// </summary>
    public int CurrentIndex { get; set; } = -1;
    public string CurrentFilePath { get; set; } = string.Empty;
    public long PositionMs { get; set; }
    public bool WasPlaying { get; set; }
    public DateTime SavedAt { get; set; }
}
