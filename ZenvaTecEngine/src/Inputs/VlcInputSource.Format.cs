using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

public sealed partial class VlcInputSource
{
    /// <summary>
    /// Formato de vídeo que VLC debe entregar al pool: NV12 al tamaño propio del medio si el
    /// decodificador ya da 4:2:0, y si no BGRA ajustado al formato del motor (por eso un cambio de
    /// resolución vuelve a anunciar el formato en BGRA). Arma el pool y devuelve cuántos búferes tiene.
    /// </summary>
    /// <remarks>
    /// <paramref name="pitches"/> and <paramref name="lines"/> are the first elements of VLC's
    /// per-plane arrays; the second plane is written next to them.
    /// </remarks>
    private uint OnVideoFormat(PlayerSlot slot, ref IntPtr opaque, IntPtr chroma,
        ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        string decoded = Marshal.PtrToStringAnsi(chroma, 4);
        bool nv12 = IsYuv420(decoded);

        var (w, h) = VisibleSize((int)width, (int)height);
        // BGRA is scaled by VLC to the box the mixer copies it into; NV12 keeps its size and is
        // scaled when converted.
        if (!nv12) (w, h) = FrameOps.FitInside(w, h, Format.Width, Format.Height);
        // Never more than MaxNativePixels, keeping the aspect: the discard areas are sized for it.
        if ((long)w * h > MaxNativePixels)
        {
            double scale = Math.Sqrt(MaxNativePixels / ((double)w * h));
            w = (int)(w * scale);
            h = (int)(h * scale);
        }
        w = Math.Max(2, w & ~1);
        h = Math.Max(2, h & ~1);

        int pitch = nv12 ? UyvyToNv12.PitchFor(w) : w * 4;
        int poolBytes = nv12 ? UyvyToNv12.BytesFor(w, h) : pitch * h + 64;

        Marshal.Copy(nv12 ? Nv12 : Rv32, 0, chroma, 4);
        width = (uint)w;
        height = (uint)h;
        pitches = (uint)pitch;
        lines = (uint)h;
        if (nv12)
        {
            // The UV plane: the same pitch, half the rows.
            Unsafe.Add(ref pitches, 1) = (uint)pitch;
            Unsafe.Add(ref lines, 1) = (uint)(h / 2);
        }

        lock (_videoSync)
        {
            FreePool();
            _nv12 = nv12;
            _frameWidth = w;
            _frameHeight = h;
            _pitch = pitch;
            _lines = h;
            _poolBytes = poolBytes;
            _pool = new IntPtr[PoolSize];
            for (int i = 0; i < PoolSize; i++) _pool[i] = Marshal.AllocHGlobal(poolBytes);
            _slots = new Slot[PoolSize];
            _front = -1;
            _convertedSeq = -1;
        }
        return PoolSize;
    }

    /// <summary>VLC's 4:2:0 chromas (8 bits and deeper, planar, semi-planar and the D3D surfaces).</summary>
    private static bool IsYuv420(string chroma)
        => chroma is "I420" or "IYUV" or "YV12" or "J420" or "NV12" or "NV21" or "I40A"
                  or "P010" or "P016" or "DX11" or "DXA9"
        // I09L, I0AL, I0CL, I0FL and their big-endian twins: 9 to 16 bits.
        || (chroma.Length == 4 && chroma.StartsWith("I0", StringComparison.Ordinal));
}
