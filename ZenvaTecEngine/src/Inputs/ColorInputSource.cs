#nullable enable

using System;
using System.Globalization;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// A solid colour. It is generated here because a source that never changes has nothing to do
/// with a pipeline: it is the same cost for a minute or for an hour either way.
/// </summary>
public sealed class ColorInputSource : InputSource
{
    private readonly byte _r, _g, _b;
    private FrameBuffer? _swatch;

    public ColorInputSource(InputDefinition definition, VideoFormat format,
                            Func<long> clockUs)
        : base(definition, format, clockUs)
    {
        (_r, _g, _b) = ParseHex(definition.Color);
    }

    public override bool HasAudio => false;

    public override bool TryCopyFrame(FrameBuffer dest)
    {
        dest.Fill(_r, _g, _b);
        // The frame is made now, so it is stamped with the current clock.
        dest.TimestampUs = ClockUs();
        return true;
    }

    public override bool UploadFrame(IFrameUploader uploader)
    {
        //  Uploading a full frame of identical colour every frame for a still that never changes
        //  is the sort of thing that adds up. A small source scaled by the GPU gives the same
        //  picture for a fraction of the copying.
        if (_swatch is null)
        {
            // The `& ~1` applies after the division and clears the low bit, so the height is
            // always even: 720×576 gives 64·576/720 = 51, stored as 50.
            _swatch = new FrameBuffer(64, 64 * Format.Height / Format.Width & ~1);
            _swatch.Fill(_r, _g, _b);
        }
        uploader.UploadBgra(0, _swatch.Data, _swatch.Stride, _swatch.Width, _swatch.Height);
        return true;
    }

    public override void Start() => State = InputState.Live;

    public override void Stop() => State = InputState.Stopped;

    private static (byte r, byte g, byte b) ParseHex(string hex)
    {
        // Null becomes empty, surrounding spaces go, and the leading '#' is optional.
        hex = (hex ?? "").Trim().TrimStart('#');
        // Only exactly six hex digits are read. A three-digit "#fff" falls through to black.
        if (hex.Length == 6 &&
            uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);

        return (0, 0, 0);     //  unreadable text is black, not an exception
    }
}
