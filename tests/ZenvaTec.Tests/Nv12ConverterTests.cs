using System.Security.Cryptography;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Tests;

public class Nv12ConverterTests
{
    // The row paths are chosen by Avx2.IsSupported. The hashes are those of the scalar rows (taken with
    // DOTNET_EnableAVX2=0): an AVX2 machine must give the same bytes, and an Arm machine runs the scalar rows.
    // The widths leave a scalar tail after the 8-pixel vector blocks.
    // Fewer rows take the fused row (ScaleRowAvx2); more rows the buffered ones (HorizontalAvx2, ChromaAvx2, ColorAvx2).
    [Theory]
    [InlineData(200, 120, 150, 90, "1F98F3DA04F5154489FD670183C394A8D8E4A6CB8B56CB80060EB3EF65CC1794")]
    [InlineData(64, 36, 150, 84, "2A795FDAF5EAC9F07349AC2C89E405CAE220B82D7F5DDCF3E235DDF99CE3FFEF")]
    public unsafe void ScalingGivesTheSameBytesOnEveryRowPath(int srcW, int srcH, int destW, int destH, string sha256)
    {
        // Luma and chroma over the whole 0..255 range, so the colour clamps are reached too.
        int pitch = srcW + 64;
        var planes = new byte[pitch * (srcH + (srcH + 1) / 2)];
        for (int i = 0; i < planes.Length; i++) planes[i] = (byte)(i * 73 ^ i / pitch * 151 ^ i >> 3);

        using var dest = new FrameBuffer(destW, destH);
        fixed (byte* p = planes)
            new Nv12Converter().Convert(p, p + pitch * srcH, pitch, srcW, srcH, dest);

        Assert.Equal(sha256, Convert.ToHexString(SHA256.HashData(dest.AsSpan())));
    }
}
