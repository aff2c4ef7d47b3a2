namespace ZenvaTec.Engine.Audio;

/// <summary>
/// The places audio can be routed: air, output, streaming or cue.
/// </summary>
public enum AuxTarget { Air, Output, Streaming, Cue }

/// <summary>
/// Lets a listener see the mixed audio as it is produced. <see cref="Mixed"/> is raised with the
/// buffer, the offset and the count.
/// </summary>
public interface IPcmTap
{
    event Action<float[], int, int>? Mixed;
}
