namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Lo que el sondeo de un clip averiguó: tamaño, cuadros por segundo, duración, si trae alfa y, si hace falta,
/// el decodificador que conserva esa alfa (el de libvpx para VP8/VP9 en WebM).
/// </summary>
public sealed record AlphaClipInfo(int Width, int Height, double Fps, double DurationSec, bool HasAlpha, string? ForcedDecoder);
