#nullable enable

using System;
using System.Collections.Generic;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// What to play, whose audio, and how loud.
/// </summary>
public sealed class InputDefinition
{
    /// <summary>
    /// A new definition gets a fresh Id. SetBox and InputLayer point at inputs through this Guid.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public InputKind Kind { get; set; }
    public string Name { get; set; } = "";
    /// <summary>file path, stream URL or device name — meaning depends on <see cref="Kind"/></summary>
    public string Source { get; set; } = "";
    /// <summary>the audio device this input belongs to; empty = silent input</summary>
    public string AudioDevice { get; set; } = "";

    /// <summary>for cameras: the mode to capture in (see <see cref="CameraMode"/>)</summary>
    public int CameraWidth { get; set; }
    public int CameraHeight { get; set; }
    public double CameraFps { get; set; }
    public string CameraFormat { get; set; } = "";

    public int NetworkCachingMs { get; set; }
    public bool Loop { get; set; } = true;
    /// <summary>
    /// 0 dB leaves the level unchanged.
    /// </summary>
    public double GainDb { get; set; }
    public bool Muted { get; set; }
    public bool DucksMusic { get; set; }
    public bool AudioFollowsVideo { get; set; } = true;
    public bool Enabled { get; set; } = true;
    /// <summary>for <see cref="InputKind.Color"/>: "#rrggbb"</summary>
    public string Color { get; set; } = "#000000";

    /// <summary>
    /// Which quality of a network stream to ask for; empty asks for everything.
    /// </summary>
    public string Quality { get; set; } = "";

    /// <summary>
    /// Colon-separated NDI groups to filter by, exactly as typed.
    /// </summary>
    public string NdiGroups { get; set; } = "";

    /// <summary>The sources layered with this input.</summary>
    public List<InputLayer> Layers { get; set; } = new();

    /// <summary>
    /// The boxes of a set: which input goes in which slot.
    /// </summary>
    public List<SetBox> SetBoxes { get; set; } = new();
    public string SetShot { get; set; } = "";
    /// <summary>Draw the cover over a running video?</summary>
    public bool ShowCover { get; set; } = true;
    public double CoverSize { get; set; } = 1.0;
    public InputLayout Layout { get; set; } = new();
    public bool UseAlpha { get; set; }
    public bool LayerOnly { get; set; }
    public WindowCaptureOptions? Capture { get; set; }
}
