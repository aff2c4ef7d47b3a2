using System;

namespace ZenvaTec.Engine.Inputs;

/// <summary>One box of a set: the slot and the input shown in it.</summary>
public sealed record SetBox
{
    public string Slot { get; init; } = "";
    /// <summary>
    /// This is the Id of the InputDefinition shown in this slot.
    /// </summary>
    public Guid Input { get; init; }
}
