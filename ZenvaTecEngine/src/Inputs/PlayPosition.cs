namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Where a file input is and how long it is.
///
/// <para>
/// Returned as one value, so the time and the length cannot be torn between two reads.
/// </para>
///
/// <para>
/// <see cref="None"/> is a position without a timeline (live stream, or nothing open).
/// </para>
/// </summary>
public readonly record struct PlayPosition(long TimeMs, long LengthMs, bool IsLive)
{
    /// <summary>
    /// A length of zero or less means no timeline, as with a live stream or None.
    /// </summary>
    public bool HasTimeline => LengthMs > 0;

    /// <summary>
    /// None has zero time and length and is not marked live.
    /// </summary>
    public static readonly PlayPosition None = new(0, 0, false);
}
