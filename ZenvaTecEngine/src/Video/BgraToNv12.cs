using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace ZenvaTec.Engine.Video;

/// <summary>
/// Conversión BGRA → NV12 de la salida de video, con coeficientes BT.709 de rango limitado
/// en punto fijo.
/// </summary>
public static class BgraToNv12
{
    /// <summary>Coeficientes en Q8: Y = 16 + (47R + 157G + 16B) / 256; U y V se calculan sobre
    /// la suma de cada bloque 2×2 y se centran en 128.</summary>
    private const int YR = 47, YG = 157, YB = 16;            // Y
    private const int UR = -26, UG = -87, UB = 112;          // U
    private const int VR = 112, VG = -102, VB = -10;         // V

    /// <summary>
    /// Example: 1920×1080 needs 2,073,600 Y bytes plus 1,036,800 interleaved U/V bytes, 3,110,400
    /// in all.
    /// </summary>
    public static int Bytes(int width, int height) => width * height * 3 / 2;

    /// <param name="bgra">Cuadro BGRA, stride = <paramref name="width"/>·4.</param>
    /// <param name="dst">
    /// NV12: el Y (width·height bytes) seguido del par U/V entrelazado. Se escriben
    /// <c>width·height·3/2</c> bytes.
    /// </param>
    /// <remarks>Dimensiones pares.</remarks>
    public static unsafe void Convert(byte* bgra, int width, int height, byte* dst)
    {
        byte* y = dst;
        // The U/V plane starts right after Y. Each U/V row is width bytes and serves two pixel
        // rows. The long casts keep offsets from overflowing int.
        byte* uv = dst + (long)width * height;

        // Bloques de 2×2: un par U/V por cada 4 píxeles.
        for (int row = 0; row + 1 < height; row += 2)
        {
            uint* r0 = (uint*)(bgra + (long)row * width * 4);
            uint* r1 = (uint*)((byte*)r0 + (long)width * 4);
            byte* y0 = y + (long)row * width;
            byte* y1 = y0 + width;
            byte* pair = uv + (long)(row / 2) * width;

            // Without acceleration, Block does the whole row; otherwise it finishes the columns
            // the vector loop left. With an odd width or height, the last column or row is not
            // written.
            int x = Vector128.IsHardwareAccelerated ? RowPairVector(r0, r1, y0, y1, pair, width) : 0;
            for (; x + 1 < width; x += 2)
            {
                Block(r0, r1, y0, y1, pair, x);
            }
        }
    }

    /// <remarks>Cuatro píxeles de las dos filas por vuelta; devuelve la columna donde se detuvo,
    /// para que el resto lo termine <see cref="Block"/>.</remarks>
    private static unsafe int RowPairVector(
        uint* r0,
        uint* r1,
        byte* y0,
        byte* y1,
        byte* uv,
        int width)
    {
        var mask = Vector128.Create(0xFF);

        var cY  = Vector128.Create(YR);
        var cYG = Vector128.Create(YG);
        var cYB = Vector128.Create(YB);

        var cU  = Vector128.Create(UR);
        var cUG = Vector128.Create(UG);
        var cUB = Vector128.Create(UB);

        var cV  = Vector128.Create(VR);
        var cVG = Vector128.Create(VG);
        var cVB = Vector128.Create(VB);

        var bias128  = Vector128.Create(128);
        var ybias128 = Vector128.Create(YB);

        var round1024 = Vector128.Create(512);
        var uvSwap = Vector128.Create(1, 0, 3, 2);

        // Each step covers four pixels, which make two 2×2 blocks, so x stays even and Block can
        // resume from it.
        int x = 0;
        for (; x + 4 <= width; x += 4)
        {
            var v0 = Vector128.AsInt32(Vector128.Load(r0 + x));      // B,G,R,A [x..x+3]
            var v1 = Vector128.AsInt32(Vector128.Load(r1 + x));

            var b0 = v0 & mask;
            var g0 = Vector128.ShiftRightLogical(v0, 8) & mask;
            var red0 = Vector128.ShiftRightLogical(v0, 16) & mask;

            var b1 = v1 & mask;
            var g1 = Vector128.ShiftRightLogical(v1, 8) & mask;
            var red1 = Vector128.ShiftRightLogical(v1, 16) & mask;

            // Here bias128 is the rounding half of 256, and ybias128 adds the offset of 16 (it
            // equals YB).
            var luma0 = (red0 * cY + g0 * cYG + b0 * cYB + bias128) >> 8;
            luma0 = luma0 + ybias128;

            var luma1 = (red1 * cY + g1 * cYG + b1 * cYB + bias128) >> 8;
            luma1 = luma1 + ybias128;

            // Y plano: dos filas
            var packed0 = Vector128.Narrow(
                Vector128.Narrow(luma0, luma1),
                Vector128.Narrow(luma0, luma1));
            // luego las dos filas quedan en elementos separados
            var row0 = Vector128.AsUInt32(packed0).GetElement(0);
            // Luma stays within 16..235, so the truncating narrows keep every value. Element 0
            // holds row 0's four bytes and element 1 holds row 1's.
            var row1 = Vector128.AsUInt32(packed0).GetElement(1);
            *(int*)(y0 + x) = (int)row0;
            *(int*)(y1 + x) = (int)row1;

            // U/V por bloques 2×2: suma de los cuatro píxeles de cada bloque.
            var rs = red0 + red1;
            // Swapping neighbours and adding leaves each block's four-pixel sum in elements 0 and
            // 2.
            rs += Vector128.Shuffle(rs, uvSwap);

            var bs = b0 + b1;
            bs += Vector128.Shuffle(bs, uvSwap);

            var gs = g0 + g1;
            gs += Vector128.Shuffle(gs, uvSwap);

            // Shifting by 10 divides by 1024 (4 pixels × 256), with 512 for rounding. The shift is
            // arithmetic, so negative sums stay negative before the +128.
            var u = (rs * cU + gs * cUG + bs * cUB + round1024) >> 10;
            u = u + bias128;

            var v = (rs * cV + gs * cVG + bs * cVB + round1024) >> 10;
            v = v + bias128;

            // The little-endian store puts U in the low byte and V in the next one, which is
            // NV12's U,V order.
            var uvPacked = u | (v << 8);

            *(ushort*)(uv + x)     = (ushort)uvPacked.GetElement(0);
            *(ushort*)(uv + x + 2) = (ushort)uvPacked.GetElement(2);
        }

        return x;
    }

    private static unsafe void Block(
        uint* r0,
        uint* r1,
        byte* y0,
        byte* y1,
        byte* uv,
        int x)
    {
        int sr = 0, sg = 0, sb = 0;

        for (int px = 0; px < 2; px++)
        {
            uint p0 = r0[x + px];
            uint p1 = r1[x + px];

            int r0e = (int)(p0 >>> 16 & 255u);
            int g0e = (int)(p0 >>> 8 & 255u);
            int b0e = (int)(p0 & 255u);
            int r1e = (int)(p1 >>> 16 & 255u);
            int g1e = (int)(p1 >>> 8 & 255u);
            int b1e = (int)(p1 & 255u);

            // Example: white (255,255,255) gives (220·255 + 128) >> 8 = 219, plus 16 = 235. Black
            // gives 16.
            y0[x + px] = (byte)((r0e * YR + g0e * YG + b0e * YB + 128 >> 8) + YB);
            y1[x + px] = (byte)((r1e * YR + g1e * YG + b1e * YB + 128 >> 8) + YB);

            sr += r0e + r1e;
            sg += g0e + g1e;
            sb += b0e + b1e;
        }

        // Suma de los 4 píxeles: el >> 10 divide entre 4·256 con redondeo; se centra en 128.
        uv[x]     = (byte)((sr * UR + sg * UG + sb * UB + 512 >> 10) + 128);
        uv[x + 1] = (byte)((sr * VR + sg * VG + sb * VB + 512 >> 10) + 128);
    }
}
