/*
 * Declares the model enums for content kind, event entry mode, event type, media type, play mode
 * and playback state, with no behavior attached.
 */
namespace ZenvaTec.Models;

public enum ContentKind
{
    Auto, Music, Movie
}

public enum EventEntryMode
{
    StartNow, WaitForTrackEnd, FadeOutThenStart
}

public enum EventType
{
    /// <summary>
    /// Each member's value follows declaration order, starting at zero.
    /// </summary>
    Playlist,
    SingleFile,
    Jingle,
    CommercialBlock,
    TimeAnnouncement,
    ExternalCommand,
    Files,
    PlaylistBreak,
    RandomFolder,
    WeatherAnnouncement,
    AuxStop
}

public enum MediaType
{
    Unknown, Audio, Video
}

public enum PlayMode
{
    Auto, RepeatAll, RepeatOne, Shuffle, Manual
}

public enum PlaybackState
{
    Stopped, Playing, Paused, Buffering, Error
}
