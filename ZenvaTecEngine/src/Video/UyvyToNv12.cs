using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace ZenvaTec.Engine.Video;

// SSSE3 vectorised, with a scalar path when SSSE3 is missing. Per 32 source
// bytes of a row: shuffles pull luma and chroma out of each 16-byte half, OR
// joins them. Two vertically adjacent rows give 16 luma per row, 8 chroma pairs.
public static class UyvyToNv12
{
  /// <summary>
  /// Index 128 has the high bit set, so Shuffle writes a zero there; each Low/High pair fills
  /// opposite halves, and OR joins them without overlap.
  /// </summary>
  private static readonly Vector128<byte> LumaLow = Vector128.Create(
      (byte)1, 3, 5, 7, 9, 11, 13, 15,
      128, 128, 128, 128, 128, 128, 128, 128);
  private static readonly Vector128<byte> LumaHigh = Vector128.Create(
      (byte)128, 128, 128, 128, 128, 128, 128, 128,
      1, 3, 5, 7, 9, 11, 13, 15);
  private static readonly Vector128<byte> ChromaLow = Vector128.Create(
      (byte)0, 2, 4, 6, 8, 10, 12, 14,
      128, 128, 128, 128, 128, 128, 128, 128);
  private static readonly Vector128<byte> ChromaHigh = Vector128.Create(
      (byte)128, 128, 128, 128, 128, 128, 128, 128,
      0, 2, 4, 6, 8, 10, 12, 14);

  // NV12 UV rows carry width interleaved Cb,Cr bytes, so luma and chroma
  // share one pitch. Pitches round up to a multiple of 64.
  public static int PitchFor(int width) => (width + 63) & ~63;

  /// <summary>
  /// Height rounds up to even because each UV row serves two luma rows. For 1920x1080 this is
  /// 1920*1080*3/2 + 64 = 3110464.
  /// </summary>
  public static int BytesFor(int width, int height)
      => PitchFor(width) * ((height + 1) & ~1) * 3 / 2 + 64;

  public static unsafe void Convert(byte* src, int srcStride, int width, int height, bool interlaced,
      byte* y, byte* uv, int pitch, bool simd = true)
  {
    width &= ~1; // pairs of pixels per UYVY group
    bool ssse3 = simd && Ssse3.IsSupported;
    for (int row = 0; row < height; row += 2)
    {
      // Offsets widen to long so that row times stride cannot overflow int on large frames.
      byte* r0 = src + (long)row * srcStride;
      // Past the last row the previous source row is reused, so no bytes
      // outside the frame are read.
      byte* r1 = row + 1 < height ? r0 + srcStride : r0;
      byte* r2 = row + 2 < height ? r1 + srcStride : r1;
      byte* y0 = y + (long)row * pitch;
      // With an odd height the last pair has no second luma row, but its UV row is still written,
      // from r0 alone because r1 == r0.
      byte* y1 = row + 1 < height ? y0 + pitch : null;
      byte* uvRow = uv + (long)(row >> 1) * pitch;

      // The vector path covers whole 16-pixel blocks and returns where it stopped. The scalar path
      // finishes the rest, which is always even because width is even.
      int px = ssse3 ? RowPairVector(r0, r1, r2, y0, y1, uvRow, width, interlaced) : 0;
      RowPairSimple(r0, r1, r2, y0, y1, uvRow, px, width, interlaced);
    }
  }

  // 2 source pixels per byte-quad: offsets 0 (Cb), 1 (Y0), 2 (Cr), 3 (Y1).
  private static unsafe (Vector128<byte> luma, Vector128<byte> chroma) Split(byte* p)
  {
    var a = Sse2.LoadVector128(p);
    var b = Sse2.LoadVector128(p + 16);
    return (Sse2.Or(Ssse3.Shuffle(a, LumaLow), Ssse3.Shuffle(b, LumaHigh)),
        Sse2.Or(Ssse3.Shuffle(a, ChromaLow), Ssse3.Shuffle(b, ChromaHigh)));
  }

  private static unsafe int RowPairVector(byte* r0, byte* r1, byte* r2,
      byte* y0, byte* y1, byte* uv, int width, bool interlaced)
  {
    int x = 0;
    for (; x + 16 <= width; x += 16)
    {
      var (l0, c0) = Split(r0 + x * 2);
      var (l1, c1) = Split(r1 + x * 2);

      if (interlaced)
      {
        var l2 = Split(r2 + x * 2).luma;
        // Each interlaced output line is the mean of itself and the line below. At the bottom, r2
        // repeats r1, so the mean is l1 itself.
        Sse2.Store(y0 + x, Sse2.Average(l0, l1));
        if (y1 != null) Sse2.Store(y1 + x, Sse2.Average(l1, l2));
      }
      else
      {
        Sse2.Store(y0 + x, l0);
        if (y1 != null) Sse2.Store(y1 + x, l1);
      }
      // Chroma is averaged vertically in both modes; 8 Cb,Cr pairs fill 16 bytes, one per pixel.
      Sse2.Store(uv + x, Sse2.Average(c0, c1));
    }
    return x;
  }

  private static unsafe void RowPairSimple(byte* r0, byte* r1, byte* r2,
      byte* y0, byte* y1, byte* uv, int x, int width, bool interlaced)
  {
    for (; x + 1 < width; x += 2)
    {
      byte* p0 = r0 + x * 2, p1 = r1 + x * 2, p2 = r2 + x * 2;
      if (interlaced)
      {
        y0[x] = Avg(p0[1], p1[1]);
        y0[x + 1] = Avg(p0[3], p1[3]);
        if (y1 != null)
        {
          y1[x] = Avg(p1[1], p2[1]);
          y1[x + 1] = Avg(p1[3], p2[3]);
        }
      }
      else
      {
        y0[x] = p0[1];
        y0[x + 1] = p0[3];
        if (y1 != null)
        {
          y1[x] = p1[1];
          y1[x + 1] = p1[3];
        }
      }
      uv[x] = Avg(p0[0], p1[0]);
      uv[x + 1] = Avg(p0[2], p1[2]);
    }
  }

  // (a+b+1)>>1 — same rounding the vector average uses, so seams match.
  private static byte Avg(byte a, byte b) => (byte)((a + b + 1) >> 1);

  // Premultiplied BGRA copy for the caption layer, so antialiased glyph
  // edges blend without light fringes.
  public static unsafe void PremultiplyCopy(byte* src, int srcStride, int width, int height, byte* dst)
  {
    for (int row = 0; row < height; row++)
    {
      var s = (uint*)(src + (long)row * srcStride);
      // Destination rows are tightly packed at width*4 bytes, whatever srcStride is.
      var d = (uint*)(dst + (long)row * width * 4);
      for (int x = 0; x < width; x++)
      {
        uint p = s[x], a = p >> 24;
        // Both shortcuts match Mul: alpha 255 keeps each byte, alpha 0 zeros them.
        if (a == 255) { d[x] = p; continue; }
        if (a == 0) { d[x] = 0; continue; }
        uint r = Mul(p & 0xff, a), g = Mul((p >> 8) & 0xff, a), b = Mul((p >> 16) & 0xff, a);
        d[x] = (a << 24) | (b << 16) | (g << 8) | r;
      }
    }
  }

  /// <summary>
  /// Rounds c*a/255 to nearest without a division: c=200, a=128 gives 100.
  /// </summary>
  private static uint Mul(uint c, uint a) { uint t = c * a + 128; return (t + (t >> 8)) >> 8; }

  // Row-wise copy between pitched buffers; one block copy when both are
  // tightly packed.
  public static unsafe void CopyRows(byte* src, int srcStride, int rowBytes, int rows, byte* dst, int dstStride)
  {
    if (srcStride == dstStride && srcStride == rowBytes)
    {
      Buffer.MemoryCopy(src, dst, (long)rowBytes * rows, (long)rowBytes * rows);
      return;
    }
    for (int row = 0; row < rows; row++)
      Buffer.MemoryCopy(src + (long)row * srcStride, dst + (long)row * dstStride, rowBytes, rowBytes);
  }
}
