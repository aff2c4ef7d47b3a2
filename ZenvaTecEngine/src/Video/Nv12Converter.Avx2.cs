using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace ZenvaTec.Engine.Video;

public sealed unsafe partial class Nv12Converter {
    /// <summary>
    /// La fila de ConvertScaledFused de a 8 píxeles: la misma cuenta que el bucle escalar (luma bilineal,
    /// crominancia más cercana), así que da los mismos bytes. Devuelve hasta dónde llegó; el escalar termina.
    /// </summary>
    private int ScaleRowAvx2(byte* l0, byte* l1, byte* c, int wy, uint* ln, int w) {
        var xFF = Vector256.Create(255); var x256 = Vector256.Create(256);
        var xWy = Vector256.Create(wy); var xWyRest = Vector256.Create(256 - wy);
        var x16 = Vector256.Create(16); var x128 = Vector256.Create(128); var x512 = Vector256.Create(512); var xCy = Vector256.Create(Cy);
        var xVr = Vector256.Create(_crv); var xUg = Vector256.Create(_cgu); var xVg = Vector256.Create(_cgv); var xUb = Vector256.Create(_cbu);
        var x255 = Vector256.Create(255); var xAlpha = Vector256.Create(unchecked((int)0xFF000000));
        int i = 0;
        fixed (int* xi = _xi, xf = _xf, xc = _xc)
            for (; i + 8 <= w; i += 8) {
                // As in HorizontalAvx2: a 32-bit gather at byte offset xi brings s[a] in bits 0-7 and
                // s[a + 1] in bits 8-15.
                var at = Vector256.Load(xi + i);
                var wx = Vector256.Load(xf + i);
                var a = Avx2.GatherVector256((int*)l0, at, 1);
                var b = Avx2.GatherVector256((int*)l1, at, 1);
                var top = (a & xFF) * (x256 - wx) + ((a >> 8) & xFF) * wx;
                var bot = (b & xFF) * (x256 - wx) + ((b >> 8) & xFF) * wx;
                var luma = (top * xWyRest + bot * xWy) >> 16;
                // The U,V pair at each chroma offset: U in bits 0-7, V in bits 8-15.
                var uv = Avx2.GatherVector256((int*)c, Vector256.Load(xc + i), 1);
                var uu = (uv & xFF) - x128;
                var vv = ((uv >> 8) & xFF) - x128;
                var yv = (luma - x16) * xCy + x512;
                var r = Vector256.Min(Vector256.Max((yv + vv * xVr) >> 10, Vector256<int>.Zero), x255);
                var g = Vector256.Min(Vector256.Max((yv - uu * xUg - vv * xVg) >> 10, Vector256<int>.Zero), x255);
                var bl = Vector256.Min(Vector256.Max((yv + uu * xUb) >> 10, Vector256<int>.Zero), x255);
                Vector256.Store(xAlpha | r << 16 | g << 8 | bl, (int*)(ln + i));
            }
        return i;
    }
}
