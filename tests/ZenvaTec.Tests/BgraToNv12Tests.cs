using ZenvaTec.Engine.Video;

namespace ZenvaTec.Tests;

public class BgraToNv12Tests
{
    [Fact]
    public unsafe void ConvertsWithBt709LimitedRangeOverTheWholeFrame()
    {
        // 18×4: the vector loop takes the first columns and the scalar block the rest.
        const int w = 18, h = 4;
        var bgra = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            bool white = (i % w) >= w / 2;
            bgra[i * 4 + 0] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = white ? (byte)255 : (byte)0;
            bgra[i * 4 + 3] = 255;
        }
        var nv12 = new byte[BgraToNv12.Bytes(w, h)];
        fixed (byte* s = bgra) fixed (byte* d = nv12) BgraToNv12.Convert(s, w, h, d);

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Assert.InRange(nv12[y * w + x], x >= w / 2 ? 234 : 16, x >= w / 2 ? 236 : 16);
        // Grey has no colour: every U and V sits at 128.
        for (int i = w * h; i < nv12.Length; i++) Assert.InRange(nv12[i], 127, 129);

        // Red: V above and U below the centre.
        for (int i = 0; i < w * h; i++) { bgra[i * 4 + 0] = bgra[i * 4 + 1] = 0; bgra[i * 4 + 2] = 255; }
        fixed (byte* s = bgra) fixed (byte* d = nv12) BgraToNv12.Convert(s, w, h, d);
        Assert.InRange(nv12[0], 60, 66);          // Y of red in BT.709 limited range is 63
        Assert.InRange(nv12[w * h], 98, 104);     // U
        Assert.InRange(nv12[w * h + 1], 236, 242); // V
    }
}
