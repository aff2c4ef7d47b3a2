namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Only Automation and Aux count. Every other kind is not built-in.
/// </summary>
public static class InputKindExtensions
{
    /// <summary>
    /// Whether an input is one of the built-in ones.
    /// </summary>
    public static bool IsBuiltIn(this InputKind kind) =>
        kind is InputKind.Automation or InputKind.Aux;
}
