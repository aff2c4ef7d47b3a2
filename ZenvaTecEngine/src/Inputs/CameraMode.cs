using System.Collections.Generic;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// One way a webcam can deliver frames: a size, a pixel format and the frame-rates that go with
/// that combination.
///
/// <para>
/// Webcams are quite particular about this: a given resolution comes in several flavours
/// (compressed and uncompressed), each with its own list of achievable frame-rates. Capturing
/// needs the width, height and format to match one of these exactly, so showing the user the
/// distinct widths and heights is useless – they have to pick a <i>mode</i>.
/// </para>
/// </summary>
public sealed record CameraMode(int Width, int Height, string Format,
                                IReadOnlyList<double> Fps)
{
    /// <summary>The same pixel format under the name VLC uses for it.</summary>
    public string VlcChroma => Format switch
    {
        "RGB24" => "RV24",
        "RGB32" => "RV32",
        _ => Format,
    };
}
