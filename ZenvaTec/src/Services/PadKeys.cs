using System.Windows.Input;

namespace ZenvaTec.Services;

/// <summary>
/// La tecla que llama a un pad: letras, dígitos y F2..F12. T y H quedan reservadas.
/// </summary>
public static class PadKeys
{
    /// <summary>Las teclas que no pueden estar en un pad.</summary>
    public static readonly string[] Reserved = { "T", "H" };

    /// <summary>
    /// Case-insensitive, so "t" counts as reserved. Null is not reserved. FromKey already rejects T
    /// and H.
    /// </summary>
    public static bool IsReserved(string? key)
        => key != null && Array.IndexOf(Reserved, key.ToUpperInvariant()) >= 0;

    /// <summary>
    /// El nombre de pad de una tecla (null si no sirve para un pad o está reservada). La fila del
    /// 0..9 de arriba llega como D0..D9 y el teclado numérico como NumPad0..NumPad9: ambos dan el dígito.
    /// </summary>
    public static string? FromKey(Key key)
        => key is Key.T or Key.H ? null
            : key is >= Key.A and <= Key.Z ? key.ToString()
            : key is >= Key.D0 and <= Key.D9 ? ((int)key - (int)Key.D0).ToString()
            : key is >= Key.NumPad0 and <= Key.NumPad9 ? ((int)key - (int)Key.NumPad0).ToString()
            : key is >= Key.F2 and <= Key.F12 ? key.ToString()
            : null;

    /// <summary>Los dígitos de la fila de arriba.</summary>
    public static bool IsTopRowDigit(Key key) => key is >= Key.D0 and <= Key.D9;
}
