using System.Runtime.InteropServices;

namespace ZenvaTec.Engine;

/// <summary>
/// Cuadro BGRA (32 bits por píxel). Siempre en este formato; el NV12 de la salida se produce
/// al final, en <see cref="Video.BgraToNv12"/>. Mezclar en BGRA conserva el canal alfa del cuadro.
/// </summary>
public sealed class FrameBuffer : IDisposable
{
    public unsafe FrameBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        // Zeroed memory starts the frame black with alpha 0, so it is fully transparent. Rows are
        // packed with no padding, so the stride is exactly Width·4.
        Data = (nint)NativeMemory.AllocZeroed((nuint)Bytes);
    }

    public FrameBuffer(VideoFormat format) : this(format.Width, format.Height) { }

    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;
    public int Bytes => Stride * Height;
    public nint Data { get; private set; }

    /// <summary>Instante del cuadro, en microsegundos del reloj del motor.</summary>
    public long TimestampUs { get; set; }

    public unsafe System.Span<byte> AsSpan() => new((void*)Data, Bytes);

    public unsafe void Clear() => NativeMemory.Clear((void*)Data, (nuint)Bytes);

    /// <summary>Rellena el cuadro con un color opaco. Solo para fondos sólidos.</summary>
    public unsafe void Fill(byte r, byte g, byte b)
    {
        // En memoria BGRA el primer byte es el azul.
        const uint Opaque = 0xFF00_0000;
        // Example: Fill(255, 128, 0) gives 0xFFFF8000. Stored little-endian, that is the bytes 00
        // 80 FF FF (B, G, R, A).
        var color = Opaque | ((uint)r << 16) | ((uint)g << 8) | b;
        new System.Span<uint>((void*)Data, Width * Height).Fill(color);
    }

    public unsafe void CopyFrom(FrameBuffer source)
    {
        if (source.Width != Width || source.Height != Height)
        {
            throw new ArgumentException("Los cuadros deben tener el mismo tamaño");
        }
        Buffer.MemoryCopy((void*)source.Data, (void*)Data, Bytes, Bytes);
        // The timestamp travels with the pixels.
        TimestampUs = source.TimestampUs;
    }

    public unsafe void Dispose()
    {
        // Once Data is zero, calling Dispose again does nothing.
        if (Data == nint.Zero) return;
        NativeMemory.Free((void*)Data);
        Data = nint.Zero;
    }
}
