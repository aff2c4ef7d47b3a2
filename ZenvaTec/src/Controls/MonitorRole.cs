namespace ZenvaTec.Controls;

/// <summary>
/// The role a monitor plays: which transport it follows.
/// </summary>
public enum MonitorRole
{
    /// <summary>Its own player, own transport.</summary>
    Fixed,
    /// <summary>Follows the program.</summary>
    Program,
    /// <summary>Follows the preview.</summary>
    Preview,
    /// <summary>A thumbnail of the program.</summary>
    Thumbnail,
}
