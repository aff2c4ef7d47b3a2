namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Only Desk and Aux count. Every other kind is not built-in.
/// </summary>
public static class InputKindExtensions
{
    /// <summary>
    /// Whether an input is one of the built-in ones.
    /// </summary>
    public static bool IsBuiltIn(this InputKind kind) =>
        kind is InputKind.Desk or InputKind.Aux;
}
