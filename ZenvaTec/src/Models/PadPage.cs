namespace ZenvaTec.Models;

/// <summary>Una página del set de pads; cada página tiene su matriz propia.</summary>
public sealed class PadPage
{
    public string Name { get; set; } = "A";
    /// <summary>
    /// Each page owns its own list of pads; pads are not shared between pages.
    /// </summary>
    public List<PadDefinition> Pads { get; set; } = [];
}
