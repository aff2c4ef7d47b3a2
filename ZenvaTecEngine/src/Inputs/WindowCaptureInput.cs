namespace ZenvaTec.Engine.Inputs;

/// <summary>What is captured from the desktop: a window or a whole monitor.</summary>
public enum CaptureTarget { Window, Monitor }

/// <summary>Where the sound that goes with the picture comes from.</summary>
public enum CaptureAudio
{
    /// <summary>The captured application's own sound.</summary>
    Application,
    /// <summary>Everything the system plays.</summary>
    System,
    /// <summary>
    /// The capture carries no sound; only the picture is taken.
    /// </summary>
    None
}
