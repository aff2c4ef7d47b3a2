/*
 * Converts NV12 frames (a full-resolution luma plane followed by an interleaved U/V plane at half
 * resolution in both directions, both read with the same pitch) into 32-bit BGRA pixels. The
 * picture is centred inside the destination buffer, and the bands around it are cleared to zero.
 * Convert picks one of three routes: an unscaled per-pair conversion, a single-pass bilinear path
 * when the picture is not enlarged vertically, or a cached two-row path when it is. Column lookup
 * tables and colour coefficients are built once per source/output size and reused across frames.
 * Each route has AVX2 or SSE4.1 kernels for leading blocks and finishes the remaining pixels in
 * scalar code. UvMap holds a 16-bit RGBA warp map and records the normalized box covered by its
 * non-zero alpha.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Video;

/// <summary>Capa de la escena: fuente, disposición y mapa UV opcional.</summary>
internal readonly record struct SceneLayer(InputSource Source, InputLayout Layout, UvMap? Uv = null);

/// <summary>
/// Convierte fotogramas NV12 a BGRA, ajustándolos dentro del búfer de destino con escalado bilineal y bandas negras.
/// Usa coeficientes de rango limitado BT.709 para fuentes de 600 líneas o más y BT.601 para el resto.
/// </summary>
public sealed unsafe partial class Nv12Converter {
    /// <summary>
    /// Luma gain in units of 1/1024, because every colour sum is shifted right by 10 after adding
    /// 512 for rounding; luma 235 gives ((235-16)*1192+512)&gt;&gt;10 = 261560&gt;&gt;10 = 255.
    /// </summary>
    private const int Cy = 1192;

    /// <summary>
    /// Per output column: _xi is the left source pixel, _xf the 0..256 weight of its right
    /// neighbour, and _xc the even byte offset of the nearest U/V pair in a chroma row.
    /// </summary>
    private int[] _xi = [], _xf = [], _xc = [];
    /// <summary>
    /// Source and output sizes the tables were built for, compared on every Convert call to decide
    /// whether to rebuild them.
    /// </summary>
    private int _srcW, _srcH, _w, _h;
    /// <summary>
    /// Chroma coefficients in 1/1024 units: V to red, U and V subtracted from green, and U to blue.
    /// </summary>
    private int _crv, _cgu, _cgv, _cbu;

    /// <summary>
    /// Callers must pass luma and chroma pointers that share one pitch, and a destination at least
    /// as large as the fitted picture.
    /// </summary>
    public void Convert(byte* y, byte* uv, int pitch, int srcWidth, int srcHeight, FrameBuffer dest) {
        var (w, h) = FrameOps.FitInside(srcWidth, srcHeight, dest.Width, dest.Height);
        // Integer halving puts any odd leftover pixel in the right or bottom band.
        int x0 = (dest.Width - w) / 2, y0 = (dest.Height - h) / 2;
        // Tables and coefficients are rebuilt only when one of the four sizes changes, so a steady
        // stream pays this cost once.
        if (w != _w || h != _h || srcWidth != _srcW || srcHeight != _srcH) BuildTables(srcWidth, srcHeight, w, h);
        ClearBars(dest, x0, y0, w, h);
        if (w == srcWidth && h == srcHeight) { ConvertSameSize(y, uv, pitch, w, h, dest, x0, y0); return; }
        // Vertical enlargement makes several output rows reuse the same source rows, so
        // ConvertScaled caches them; otherwise each output row is computed directly.
        if (h > srcHeight) ConvertScaled(y, uv, pitch, srcWidth, srcHeight, dest, x0, y0, w, h);
        else ConvertScaledFused(y, uv, pitch, srcWidth, srcHeight, dest, x0, y0, w, h);
    }

    /// <summary>
    /// Escalado sin ampliación vertical: interpola la luma en ambos ejes y convierte cada píxel en una sola pasada.
    /// </summary>
    private void ConvertScaledFused(byte* y, byte* uv, int pitch, int srcWidth, int srcHeight, FrameBuffer dest, int x0, int y0, int w, int h) {
        for (int dy = 0; dy < h; dy++) {
            // Centre-aligned source position in 8.8 fixed point, ((dy+0.5)*srcHeight/h-0.5)*256;
            // for 1080 to 720, dy=1 gives 3*1080*128/720-128 = 448, which is row 1 with weight
            // 192/256.
            int sy = Math.Max(0, (2 * dy + 1) * srcHeight * 128 / h - 128);
            int row0 = Math.Min(sy >> 8, srcHeight - 1);
            // The weight is forced to zero on the last source row so the row below is never read.
            int wy = row0 + 1 < srcHeight ? (sy & 255) : 0;
            byte* l0 = y + row0 * pitch;
            byte* l1 = wy > 0 ? l0 + pitch : l0;
            // row0+(wy>>7) chooses whichever of the two luma rows is nearer, and >>1 maps it to
            // its chroma row, clamped to the last one.
            byte* c = uv + (Math.Min(row0 + (wy >> 7) >> 1, (srcHeight - 1) >> 1) * pitch);
            uint* ln = (uint*)((int*)(dest.Data + (long)(y0 + dy) * dest.Width * 4) + x0);
            // The vector routine returns how many pixels it wrote, a multiple of 8, and the scalar
            // loop continues from there.
            int dx = Avx2.IsSupported ? ScaleRowAvx2(l0, l1, c, wy, ln, w) : 0;
            fixed (int* xi = _xi, xf = _xf, xc = _xc)
                for (; dx < w; dx++) {
                    int sx = xi[dx], wx = xf[dx];
                    int top = l0[sx] * (256 - wx) + l0[sx + 1] * wx;
                    int bot = l1[sx] * (256 - wx) + l1[sx + 1] * wx;
                    // Each interpolation stage multiplies by weights summing to 256, so the
                    // product carries 16 fractional bits and the shift truncates them.
                    int luma = (top * (256 - wy) + bot * wy) >> 16;
                    ln[dx] = Pixel(luma, c[xc[dx]] - 128, c[xc[dx] + 1] - 128);
                }
        }
    }

    /// <summary>
    /// Each U/V pair serves two horizontally adjacent pixels and one chroma row serves two luma
    /// rows, hence j&gt;&gt;1.
    /// </summary>
    private void ConvertSameSize(byte* y, byte* uv, int pitch, int w, int h, FrameBuffer dest, int x0, int y0) {
        int cG = _cgu, cBG = _cgv;
        int vR = _crv, uB = _cbu;
        for (int j = 0; j < h; j++) {
            byte* lum = y + j * pitch;
            byte* chr = uv + (j >> 1) * pitch;
            uint* px = (uint*)((int*)(dest.Data + (long)(y0 + j) * dest.Width * 4) + x0);
            // Both vector routines consume whole blocks of 8 or 4 pixels, so the scalar tail
            // always begins on an even index aligned with a U/V pair.
            int i = Avx2.IsSupported ? RowAvx2(lum, chr, px, w)
                  : Sse41.IsSupported ? RowSse41(lum, chr, px, w) : 0;
            for (; i < w; i += 2) { // un par de pixeles bajo el mismo par UV (inicio de fila siempre par)
                int u = chr[i] - 128, v = chr[i + 1] - 128;
                // The chroma products are shared by both pixels of the pair; gc is the combined
                // green term that gets subtracted.
                int rv = vR * v, gc = cG * u + cBG * v, ub = uB * u;
                int yA = (lum[i] - 16) * Cy + 512, yB = (lum[i + 1] - 16) * Cy + 512;
                // Alpha in the top byte, red, green, then blue in the low byte, which in
                // little-endian memory gives B, G, R, A byte order.
                px[i] = 0xFF000000u | Clamp((yA + rv) >> 10) << 16 | Clamp((yA - gc) >> 10) << 8 | Clamp((yA + ub) >> 10);
                px[i + 1] = 0xFF000000u | Clamp((yB + rv) >> 10) << 16 | Clamp((yB - gc) >> 10) << 8 | Clamp((yB + ub) >> 10);
            }
        }
    }

    /// <summary>
    /// Widens 8 luma bytes and 8 chroma bytes (4 U/V pairs) to 32-bit lanes and writes 8 BGRA
    /// pixels per step.
    /// </summary>
    private int RowAvx2(byte* lum, byte* chr, uint* px, int w) {
        var x16 = Vector256.Create(16); var x128 = Vector256.Create(128); var x512 = Vector256.Create(512); var xCy = Vector256.Create(Cy);
        var xVr = Vector256.Create(_crv); var xUg = Vector256.Create(_cgu); var xVg = Vector256.Create(_cgv); var xUb = Vector256.Create(_cbu);
        var x255 = Vector256.Create(255); var xAlpha = Vector256.Create(unchecked((int)0xFF000000));
        var even = Vector256.Create(0, 0, 2, 2, 4, 4, 6, 6); var odd = Vector256.Create(1, 1, 3, 3, 5, 5, 7, 7);
        int i = 0;
        for (; i + 8 <= w; i += 8) { // 8 pixeles = 4 pares UV (chr[+7] <= byte w-1)
            var yv = (Avx2.ConvertToVector256Int32(lum + i) - x16) * xCy + x512;
            var uv = Avx2.ConvertToVector256Int32(chr + i) - x128;
            // Lanes 0,0,2,2,... duplicate each U for its two pixels; the odd pattern does the same
            // for V.
            var uu = Avx2.PermuteVar8x32(uv, even);
            var vv = Avx2.PermuteVar8x32(uv, odd);
            // Max and min against 0 and 255 stand in for the scalar Clamp on all 8 lanes at once.
            var r = Vector256.Min(Vector256.Max((yv + vv * xVr) >> 10, Vector256<int>.Zero), x255);
            var g = Vector256.Min(Vector256.Max((yv - uu * xUg - vv * xVg) >> 10, Vector256<int>.Zero), x255);
            var bl = Vector256.Min(Vector256.Max((yv + uu * xUb) >> 10, Vector256<int>.Zero), x255);
            Vector256.Store(xAlpha | r << 16 | g << 8 | bl, (int*)(px + i));
        }
        return i;
    }

    /// <summary>
    /// Same arithmetic as RowAvx2 with 4 pixels and 2 U/V pairs per step.
    /// </summary>
    private int RowSse41(byte* lum, byte* chr, uint* px, int w) {
        var x16 = Vector128.Create(16); var x128 = Vector128.Create(128); var x512 = Vector128.Create(512); var xCy = Vector128.Create(Cy);
        var xVr = Vector128.Create(_crv); var xUg = Vector128.Create(_cgu); var xVg = Vector128.Create(_cgv); var xUb = Vector128.Create(_cbu);
        var x255 = Vector128.Create(255); var xAlpha = Vector128.Create(unchecked((int)0xFF000000));
        int i = 0;
        for (; i + 4 <= w; i += 4) { // 4 pixeles = 2 pares UV (chr[+3] <= byte w-1)
            var yv = (Sse41.ConvertToVector128Int32(lum + i) - x16) * xCy + x512;
            var uv = Sse41.ConvertToVector128Int32(chr + i) - x128;
            // Shuffle control 0b10_10_00_00 selects lanes 0,0,2,2 (the two U values doubled), and
            // 0b11_11_01_01 selects lanes 1,1,3,3 for V.
            var uu = Sse2.Shuffle(uv, 0b10_10_00_00);
            var vv = Sse2.Shuffle(uv, 0b11_11_01_01);
            var r = Vector128.Min(Vector128.Max((yv + vv * xVr) >> 10, Vector128<int>.Zero), x255);
            var g = Vector128.Min(Vector128.Max((yv - uu * xUg - vv * xVg) >> 10, Vector128<int>.Zero), x255);
            var bl = Vector128.Min(Vector128.Max((yv + uu * xUb) >> 10, Vector128<int>.Zero), x255);
            Vector128.Store(xAlpha | r << 16 | g << 8 | bl, (int*)(px + i));
        }
        return i;
    }

    /// <summary>
    /// A single unsigned comparison accepts 0..255; negative values become large unsigned numbers
    /// and are then sent to 0.
    /// </summary>
    private static uint Clamp(int v) => (uint)v <= 255u ? (uint)v : v < 0 ? 0 : 255u;

    private void BuildTables(int srcW, int srcH, int w, int h) {
        _srcW = srcW; _srcH = srcH; _w = w; _h = h;
        _xi = new int[w]; _xf = new int[w]; _xc = new int[w];
        for (int x = 0; x < w; x++) {
            // Same centre-aligned mapping as the rows; for 1920 to 1280, x=1 gives 3*192-128 =
            // 448, so i0=1 and wx=192.
            int sx = Math.Max(0, (2 * x + 1) * srcW * 128 / w - 128);
            int i0 = sx >> 8, wx = sx & 255;
            // Past the last pair, the sample is moved to i0=srcW-2 with full weight on i0+1,
            // keeping the +1 read inside the row; a one-pixel-wide source uses i0=0 with weight 0.
            if (i0 >= srcW - 1) { i0 = Math.Max(0, srcW - 2); wx = srcW > 1 ? 256 : 0; }
            // In the example above, i0+(wx>>7) = 2 rounds to the nearer pixel, and (2>>1)*2 = 2 is
            // the byte offset of the second U/V pair.
            _xi[x] = i0; _xf[x] = wx; _xc[x] = (Math.Min(i0 + (wx >> 7), srcW - 1) >> 1) * 2;
        }
        if (srcH >= 600) { _crv = 1836; _cgu = 218; _cgv = 546; _cbu = 2163; }
        else { _crv = 1634; _cgu = 400; _cgv = 833; _cbu = 2066; }
    }

    /// <summary>Pone en negro las bandas de letterbox/pillarbox que quedan alrededor del área útil.</summary>
    private static void ClearBars(FrameBuffer dest, int x0, int y0, int w, int h) {
        // A picture that fills the destination leaves no bands to clear.
        if (w == dest.Width && h == dest.Height) return;
        byte* px = (byte*)dest.Data;
        if (y0 > 0) {
            // Top band and bottom band are cleared as whole rows of Stride bytes; the bottom one
            // takes whatever remains below the picture.
            NativeMemory.Clear(px, (nuint)y0 * (uint)dest.Stride);
            NativeMemory.Clear(px + (y0 + h) * dest.Stride, (nuint)(dest.Height - y0 - h) * (uint)dest.Stride);
        }
        // Side bands are cleared row by row, only over the rows the picture occupies, since the
        // top and bottom bands are already done.
        if (x0 > 0)
            for (int y = y0; y < y0 + h; y++) {
                byte* row = px + y * dest.Stride;
                NativeMemory.Clear(row, (nuint)x0 * 4);
                NativeMemory.Clear(row + (x0 + w) * 4, (nuint)(dest.Width - x0 - w) * 4);
            }
    }

    /// <summary>
    /// Ampliación vertical: guarda en dos buffers las filas fuente ya escaladas en horizontal, las mezcla en vertical
    /// y reutiliza la fila de crominancia mientras no cambie.
    /// </summary>
    private void ConvertScaled(byte* y, byte* uv, int pitch, int srcWidth, int srcHeight, FrameBuffer dest, int x0, int y0, int w, int h) {
        // Buffers are reallocated only when the output width changes, with 32 spare bytes each.
        if (_yRow.Length != w) { _hA = new byte[w + 32]; _hB = new byte[w + 32]; _yRow = new byte[w + 32]; _uRow = new byte[w + 32]; _vRow = new byte[w + 32]; }
        // Cached row numbers are reset because the source pixels belong to a new frame.
        _hARow = _hBRow = _cRow = -1;
        fixed (byte* hA = _hA, hB = _hB, yRow = _yRow, uRow = _uRow, vRow = _vRow)
        fixed (int* xi = _xi, xf = _xf, xc = _xc)
        for (int dy = 0; dy < h; dy++) {
            int sy = Math.Max(0, (2 * dy + 1) * srcHeight * 128 / h - 128);
            int row0 = Math.Min(sy >> 8, srcHeight - 1);
            int wy = row0 + 1 < srcHeight ? (sy & 255) : 0;
            // keep = -1 protects neither buffer when fetching the upper row.
            byte* l0 = Row(row0, -1, y, pitch, w, hA, hB, xi, xf);
            // Fetching the lower row must not evict the upper one, so row0 is passed as the row to
            // keep.
            byte* l1 = wy > 0 ? Row(row0 + 1, row0, y, pitch, w, hA, hB, xi, xf) : l0;
            Blend(l0, l1, wy, yRow, w);
            // Chosen exactly as in the fused path; during enlargement consecutive output rows
            // often share it, so the U/V rows are refilled only when it changes.
            int chromaRow = Math.Min(row0 + (wy >> 7) >> 1, (srcHeight - 1) >> 1);
            if (chromaRow != _cRow) {
                byte* c = uv + chromaRow * pitch;
                int dx = Avx2.IsSupported ? ChromaAvx2(c, uRow, vRow, w, xc) : 0;
                for (; dx < w; dx++) { uRow[dx] = c[xc[dx]]; vRow[dx] = c[xc[dx] + 1]; }
                _cRow = chromaRow;
            }
            uint* ln = (uint*)((int*)(dest.Data + (long)(y0 + dy) * dest.Width * 4) + x0);
            int cx = Avx2.IsSupported ? ColorAvx2(yRow, uRow, vRow, ln, w) : 0;
            for (; cx < w; cx++) ln[cx] = Pixel(yRow[cx], uRow[cx] - 128, vRow[cx] - 128);
        }
    }

    /// <summary>Devuelve la fila fuente escalada en horizontal, reutilizando uno de los dos buffers si ya la contiene.</summary>
    private unsafe byte* Row(int row, int keep, byte* y, int pitch, int w, byte* hA, byte* hB, int* xi, int* xf) {
        // Each of the two buffers remembers which source row it holds, so a row is scaled
        // horizontally at most once while it stays cached.
        if (row == _hARow) return hA;
        if (row == _hBRow) return hB;
        // Otherwise the buffer holding the lower row number is replaced, because rows are
        // requested in increasing order.
        bool useA = _hARow != keep && (_hBRow == keep || _hARow < _hBRow); // nunca se pisa el buffer de la fila que se conserva
        byte* target = useA ? hA : hB;
        if (useA) _hARow = row; else _hBRow = row;
        byte* s = y + row * pitch;
        int i = Avx2.IsSupported ? HorizontalAvx2(s, target, w, xi, xf) : 0;
        // Horizontal interpolation rounds with +128 before the shift; weights summing to 256 keep
        // the result within 0..255.
        for (; i < w; i++) { int a = xi[i], wgt = xf[i]; target[i] = (byte)(s[a] * (256 - wgt) + s[a + 1] * wgt + 128 >> 8); }
        return target;
    }

    /// <summary>
    /// Scales 8 output pixels per step, using the _xi/_xf tables passed in as pointers.
    /// </summary>
    private static int HorizontalAvx2(byte* s, byte* target, int w, int* xi, int* xf) {
        var xFF = Vector256.Create(255); var x256 = Vector256.Create(256); var x128 = Vector256.Create(128);
        int i = 0;
        for (; i + 8 <= w; i += 8) { // gather a 32 bits sobre +1 byte de guarda, 8 píxeles
            // With byte scale 1, each gathered dword starts at s[xi], so its low byte is the left
            // pixel and the next byte the right one.
            var a = Avx2.GatherVector256((int*)s, Vector256.Load(xi + i), 1);
            var wx = Vector256.Load(xf + i);
            var r = ((a & xFF) * (x256 - wx) + ((a >> 8) & xFF) * wx + x128) >> 8;
            // Two order-preserving narrows turn the eight 32-bit results into bytes in the low 8
            // bytes; values are already within 0..255, so narrowing loses nothing.
            var pack = Vector256.Narrow(Vector256.Narrow(r, r), Vector256.Narrow(r, r));
            *(ulong*)(target + i) = Vector256.AsUInt64(pack).GetElement(0);
        }
        return i;
    }

    /// <summary>
    /// Splits the U/V pair at each _xc offset into separate per-pixel U and V rows, 8 at a time.
    /// </summary>
    private static int ChromaAvx2(byte* c, byte* uRow, byte* vRow, int w, int* xc) {
        var xFF = Vector256.Create(255);
        int i = 0;
        for (; i + 8 <= w; i += 8) { // dwords (u | v<<8) leídos en cada posición de crominancia
            // Each dword gathered at an even offset holds U in its low byte and V in the next
            // byte.
            var dw = Avx2.GatherVector256((int*)c, Vector256.Load(xc + i), 1);
            var u = dw & xFF;
            var v = (dw >> 8) & xFF;
            var pu = Vector256.Narrow(Vector256.Narrow(u, u), Vector256.Narrow(u, u));
            var pv = Vector256.Narrow(Vector256.Narrow(v, v), Vector256.Narrow(v, v));
            *(ulong*)(uRow + i) = Vector256.AsUInt64(pu).GetElement(0);
            *(ulong*)(vRow + i) = Vector256.AsUInt64(pv).GetElement(0);
        }
        return i;
    }

    /// <summary>
    /// Vertically mixes two scaled rows with weight wy/256 for the lower one, rounding to nearest.
    /// </summary>
    private static void Blend(byte* top, byte* bottom, int wy, byte* outRow, int w) {
        // With no weight, or both rows the same buffer, the upper row is copied unchanged.
        if (wy == 0 || (nint)top == (nint)bottom) { Buffer.MemoryCopy(top, outRow, w, w); return; }
        int i = 0;
        if (Vector128.IsHardwareAccelerated) {
            var a = Vector128.Create((ushort)(256 - wy));
            var b = Vector128.Create((ushort)wy);
            var r = Vector128.Create((ushort)128);
            for (; i + 16 <= w; i += 16) {
                var t = Vector128.Load(top + i); var bo = Vector128.Load(bottom + i);
                // 16-bit lanes cannot overflow: the largest sum is 255*256+128 = 65408.
                var lo = (Vector128.WidenLower(t) * a + Vector128.WidenLower(bo) * b + r) >> 8;
                var hi = (Vector128.WidenUpper(t) * a + Vector128.WidenUpper(bo) * b + r) >> 8;
                Vector128.Store(Vector128.Narrow(lo, hi), outRow + i);
            }
        }
        // Scalar remainder for widths that are not a multiple of 16, or when 128-bit vectors are
        // not accelerated.
        for (; i < w; i++) outRow[i] = (byte)(top[i] * (256 - wy) + bottom[i] * wy + 128 >> 8);
    }

    /// <summary>
    /// Same conversion as RowAvx2, but U and V are already spread to one value per pixel, so no
    /// lane permutation is needed.
    /// </summary>
    private int ColorAvx2(byte* yp, byte* uRow, byte* vRow, uint* px, int w) {
        var x16 = Vector256.Create(16); var x128 = Vector256.Create(128); var x512 = Vector256.Create(512); var xCy = Vector256.Create(Cy);
        var xVr = Vector256.Create(_crv); var xUg = Vector256.Create(_cgu); var xVg = Vector256.Create(_cgv); var xUb = Vector256.Create(_cbu);
        var x255 = Vector256.Create(255); var xAlpha = Vector256.Create(unchecked((int)0xFF000000));
        int i = 0;
        for (; i + 8 <= w; i += 8) {
            var yv = (Avx2.ConvertToVector256Int32(yp + i) - x16) * xCy + x512;
            var uu = Avx2.ConvertToVector256Int32(uRow + i) - x128;
            var vv = Avx2.ConvertToVector256Int32(vRow + i) - x128;
            var r = Vector256.Min(Vector256.Max((yv + vv * xVr) >> 10, Vector256<int>.Zero), x255);
            var g = Vector256.Min(Vector256.Max((yv - uu * xUg - vv * xVg) >> 10, Vector256<int>.Zero), x255);
            var b = Vector256.Min(Vector256.Max((yv + uu * xUb) >> 10, Vector256<int>.Zero), x255);
            Vector256.Store(xAlpha | r << 16 | g << 8 | b, (int*)(px + i));
        }
        return i;
    }

    /// <summary>
    /// Scalar form of the vector conversion, used for the tail pixels of both scaled paths.
    /// </summary>
    private uint Pixel(int luma, int u, int v) {
        int yv = (luma - 16) * Cy + 512;
        return 0xFF000000u | Clamp((yv + _crv * v) >> 10) << 16 | Clamp((yv - _cgu * u - _cgv * v) >> 10) << 8 | Clamp((yv + _cbu * u) >> 10);
    }

    /// <summary>
    /// Two row buffers for horizontally scaled source rows, each tagged with the row it holds,
    /// where -1 means empty.
    /// </summary>
    private byte[] _hA = [], _hB = [];
    private int _hARow = -1, _hBRow = -1;
    /// <summary>
    /// Blended luma row, plus the U and V rows for the chroma row recorded in _cRow.
    /// </summary>
    private byte[] _yRow = [], _uRow = [], _vRow = [];
    private int _cRow = -1;
}

/// <summary>
/// Mapa UV de deformación con cuatro canales de 16 bits por píxel. Al cargarse localiza el rectángulo, normalizado
/// a 0..1, que ocupan los píxeles con alfa distinto de cero.
/// </summary>
public sealed class UvMap {
    /// <summary>
    /// Rejects arrays shorter than width*height*4 channels; longer arrays are accepted and their
    /// extra elements are ignored.
    /// </summary>
    public UvMap(int width, int height, ushort[] rgba) {
        if (rgba.Length < width * height * 4) throw new ArgumentException("El mapa UV no tiene el tamaño indicado", nameof(rgba));
        Width = width; Height = height; Data = rgba;
        int l = width, t = height, r = -1, b = -1;
        for (int row = 0; row < height; row++) {
            int s = row * width * 4;
            for (int x = 0; x < width; x++)
                if (rgba[s + x * 4 + 3] != 0) { if (x < l) l = x; if (x > r) r = x; if (row < t) t = row; b = row; }
        }
        // r stays -1 only if no pixel has non-zero alpha.
        IsEmpty = r < 0;
        // Right and bottom edges are exclusive; non-zero alpha in columns 10..49 of a 100-wide map
        // gives U0 = 0.1 and U1 = 0.5.
        Bounds = IsEmpty ? (0, 0, 0, 0) : ((double)l / width, (double)t / height, (double)(r + 1) / width, (double)(b + 1) / height);
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Píxeles con cuatro canales de 16 bits.</summary>
    public ushort[] Data { get; }
    /// <summary>
    /// Normalized box of non-zero alpha, all zeros when IsEmpty is true.
    /// </summary>
    public (double U0, double V0, double U1, double V1) Bounds { get; }
    public bool IsEmpty { get; }
}
