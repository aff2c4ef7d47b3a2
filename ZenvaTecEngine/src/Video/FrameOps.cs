/*
 * Pixel routines over BGRA frames held in native memory: weighted cross-fades, alpha compositing,
 * centered copies and nearest-neighbour scaling, plus the aspect-fit size helper that
 * ScaleCentered uses to size its picture. Each method works on raw pointers to FrameBuffer data
 * and keeps no state between calls. Callers must pass buffers whose sizes match the dimensions
 * they report.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ZenvaTec.Engine.Video;

/// <summary>
/// Low-level BGRA frame operations, unsafe over native memory.
/// </summary>
public static class FrameOps
{
    /// <summary>dest = a·(1−t) + b·t (b null ⇒ pure a·(1−t)). SIMD-wide.</summary>
    public static unsafe void Blend(FrameBuffer a, FrameBuffer? b, FrameBuffer dest, float t)
    {
        // The fade weight becomes an integer out of 256, so t = 0.5 gives ti = 128 and weights of
        // 128 for each input; values outside 0..1 clamp to a plain copy.
        int ti = Math.Clamp((int)MathF.Round(t * 256f), 0, 256);
        Span<byte> sa = new((void*)a.Data, a.Bytes);
        Span<byte> sb = b == null ? default : new Span<byte>((void*)b.Data, b.Bytes);
        Span<byte> sd = new((void*)dest.Data, dest.Bytes);
        if (ti <= 0) { sa.CopyTo(sd); return; }
        // At full weight a null b yields black, matching a·0.
        if (ti >= 256) { if (b != null) sb.CopyTo(sd); else sd.Clear(); return; }

        // Bytes widen to ushort before weighting: the largest sum, 255·256 = 65280, still fits, so
        // no lane overflows.
        Vector<ushort> wa = new((ushort)(256 - ti)), wb = new((ushort)ti);
        int step = Vector<byte>.Count;
        int i = 0;
        // Every input span must be at least as long as sd, or building a vector from a shorter
        // slice throws.
        for (; i <= sd.Length - step; i += step)
        {
            Vector.Widen(new Vector<byte>(sa[i..]), out var a0, out var a1);
            Vector<ushort> lo = a0 * wa, hi = a1 * wa;
            if (b != null)
            {
                Vector.Widen(new Vector<byte>(sb[i..]), out var b0, out var b1);
                lo += b0 * wb; hi += b1 * wb;
            }
            // Shifting right by 8 divides by 256; for bytes 200 and 100 at ti = 128, (25600 +
            // 12800) >> 8 = 150.
            Vector.Narrow(lo >> 8, hi >> 8).CopyTo(sd[i..]);
        }
        // This scalar tail covers the bytes left over when the length is not a multiple of the
        // vector width.
        for (; i < sd.Length; i++)
        {
            int v = sa[i] * (256 - ti) + (b != null ? sb[i] * ti : 0);
            sd[i] = (byte)(v >> 8);
        }
    }

    /// <summary>Premultiplied "over" only on rows that have content.</summary>
    public static unsafe void AlphaOver(FrameBuffer dest, FrameBuffer overlay, bool[] contentRows)
    {
        int w = Math.Min(dest.Width, overlay.Width);
        // Only rows present in both frames and flagged in contentRows are composited.
        int rows = Math.Min(Math.Min(dest.Height, overlay.Height), contentRows.Length);
        for (int y = 0; y < rows; y++)
        {
            if (!contentRows[y]) continue;
            // Row addresses use Width as the pixel pitch, so rows are taken to be tightly packed.
            AlphaOverRow((uint*)dest.Data + y * dest.Width, (uint*)overlay.Data + y * overlay.Width, w);
        }
    }

    /// <summary>
    /// out = s + d·(1−a); BGRA uint = A:R:G:B. Each byte clamps independently at
    /// 255 — so an out-of-gamut straight-alpha pixel can only lose saturation,
    /// never wrap into a hue flip.
    /// </summary>
    internal static unsafe void AlphaOverRow(uint* d, uint* o, int n)
    {
        for (int x = 0; x < n; x++)
        {
            uint s = o[x];
            uint a = s >> 24;
            // Fully transparent pixels leave the destination untouched, and opaque ones replace it
            // outright.
            if (a == 0) continue;
            if (a == 255) { d[x] = s; continue; }
            uint inv = 255 - a, p = d[x];
            // Adding 127 before dividing by 255 rounds to nearest: with a = 128, source 100 and
            // destination 200, 200·127 = 25400 becomes 100, so the output is 200.
            uint b = (s & 255) + (((p & 255) * inv + 127) / 255);
            uint g = ((s >> 8) & 255) + (((p >> 8 & 255) * inv + 127) / 255);
            uint r = ((s >> 16) & 255) + (((p >> 16 & 255) * inv + 127) / 255);
            // Output alpha is forced to 255 whatever the inputs.
            d[x] = 0xFF00_0000u | (Math.Min(r, 255) << 16) | (Math.Min(g, 255) << 8) | Math.Min(b, 255);
        }
    }

    /// <summary>Blit without scaling, zero-filling uncovered area.</summary>
    public static unsafe void CopyCentered(nint src, int srcWidth, int srcHeight, int srcStride, FrameBuffer dest)
    {
        int w = Math.Min(srcWidth, dest.Width), h = Math.Min(srcHeight, dest.Height);
        int ox = (dest.Width - w) / 2, oy = (dest.Height - h) / 2;
        // Only when sizes and strides match does one bulk copy handle the whole frame.
        if (w == dest.Width && h == dest.Height && srcStride == dest.Stride) // exact fit — memcpy
        {
            Buffer.MemoryCopy((void*)src, (void*)dest.Data, dest.Bytes, dest.Bytes);
            return;
        }
        byte* d8 = (byte*)dest.Data;
        // Clears the bands above and below the picture when the source is shorter than the
        // destination.
        if (oy > 0) { NativeMemory.Clear(d8, (nuint)(oy * dest.Stride)); NativeMemory.Clear(d8 + (oy + h) * dest.Stride, (nuint)((dest.Height - oy - h) * dest.Stride)); }
        int rowBytes = w * 4;
        for (int y = 0; y < h; y++)
        {
            byte* d = d8 + (oy + y) * dest.Stride;
            // Clears the left and right margins of each row when the source is narrower.
            if (ox > 0) { NativeMemory.Clear(d, (nuint)(ox * 4)); NativeMemory.Clear(d + (ox + w) * 4, (nuint)((dest.Width - ox - w) * 4)); }
            // Rows come from the start of the source, so a larger source gives its top-left w×h
            // block.
            Buffer.MemoryCopy((byte*)src + (long)y * srcStride, d + ox * 4, rowBytes, rowBytes);
        }
    }

    /// <summary>Max-fit + center with nearest-neighbor scaling.</summary>
    public static unsafe void ScaleCentered(nint src, int srcWidth, int srcHeight, int srcStride, FrameBuffer dest)
    {
        var (w, h) = FitInside(srcWidth, srcHeight, dest.Width, dest.Height);
        int ox = (dest.Width - w) / 2, oy = (dest.Height - h) / 2;
        // Clearing first leaves the letterbox bars black.
        dest.Clear();
        uint* d = (uint*)dest.Data;
        byte* s = (byte*)src;
        for (int y = 0; y < h; y++)
        {
            // Integer row mapping: with srcHeight 1080 and h 720, output row 3 reads source row 4.
            uint* srow = (uint*)(s + (long)(y * srcHeight / h) * srcStride);
            uint* drow = d + (oy + y) * dest.Width + ox;
            for (int x = 0; x < w; x++) drow[x] = srow[x * srcWidth / w];
        }
    }

    /// <summary>Nearest-neighbor downscale to the smaller intermediate.</summary>
    public static unsafe void Downscale(FrameBuffer src, FrameBuffer dest)
    {
        uint* s = (uint*)src.Data, d = (uint*)dest.Data;
        int sw = src.Width, sh = src.Height, dw = dest.Width, dh = dest.Height;
        for (int y = 0; y < dh; y++)
        {
            // Rows are addressed by width, so both buffers must be tightly packed.
            uint* srow = s + (y * sh / dh) * sw;
            uint* drow = d + y * dw;
            for (int x = 0; x < dw; x++) drow[x] = srow[x * sw / dw];
        }
    }

    /// <summary>Nearest blit of src rect into dst rect.</summary>
    public static unsafe void DrawScaled(FrameBuffer src, int sx, int sy, int sw, int sh, FrameBuffer dst, int dx, int dy, int dw, int dh)
    {
        if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return;
        // The destination rectangle is clipped to the frame; nothing is drawn if it lies entirely
        // outside.
        int x0 = Math.Max(0, dx), x1 = Math.Min(dst.Width, dx + dw), y0 = Math.Max(0, dy), y1 = Math.Min(dst.Height, dy + dh);
        if (x0 >= x1 || y0 >= y1) return;
        // Precompute the per-column source offsets once, outside the row loop.
        int[] mapped = new int[x1 - x0];
        for (int x = x0; x < x1; x++)
            mapped[x - x0] = Math.Clamp(sx + (int)((x - dx + 0.5) * sw / dw), 0, src.Width - 1);
        uint* s = (uint*)src.Data, d = (uint*)dst.Data;
        for (int y = y0; y < y1; y++)
        {
            int syy = Math.Clamp(sy + (int)((y - dy + 0.5) * sh / dh), 0, src.Height - 1);
            uint* srow = s + (long)syy * src.Width;
            uint* drow = d + (long)y * dst.Width;
            for (int x = 0; x < mapped.Length; x++)
                drow[x0 + x] = srow[mapped[x]];
        }
    }

    /// <summary>Any sub-255 alpha in the frame?</summary>
    public static unsafe bool HasTransparency(FrameBuffer frame)
    {
        uint* p = (uint*)frame.Data;
        long n = (long)frame.Width * frame.Height;
        // A packed pixel below 0xFF000000 has alpha under 255.
        for (long i = 0; i < n; i++) if (p[i] < 0xFF00_0000u) return true;
        return false;
    }

    /// <summary>Fit srcWidth×srcHeight inside box, preserving aspect (capped; even dims).</summary>
    public static (int Width, int Height) FitInside(int srcWidth, int srcHeight, int boxWidth, int boxHeight)
    {
        // Non-positive source dimensions fall back to the whole box.
        if (srcWidth <= 0 || srcHeight <= 0) return (boxWidth, boxHeight);
        double scale = Math.Min(boxWidth / (double)srcWidth, boxHeight / (double)srcHeight);
        // Clearing bit 0 rounds down to an even value, with 2 as the minimum; for example,
        // 1000×1000 in a 1280×720 box gives 720×720.
        int w = Math.Max(2, (int)Math.Round(srcWidth * scale) & ~1);
        int h = Math.Max(2, (int)Math.Round(srcHeight * scale) & ~1);
        return (Math.Min(w, boxWidth), Math.Min(h, boxHeight));
    }
}
