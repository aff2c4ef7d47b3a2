using System;

namespace ZenvaTec.Engine.Inputs;

/// <summary>A source layered with an input: which one, where, and whether it is drawn behind.</summary>
public sealed record InputLayer
{
    /// <summary>
    /// This is the Id of the InputDefinition used as the layer.
    /// </summary>
    public Guid Input { get; init; }
    public InputLayout Layout { get; init; } = new();
    /// <summary>
    /// When false, the layer is drawn in front.
    /// </summary>
    public bool Behind { get; init; }
}
