/*
 * Holds one composition request and the slots that finished frames are published into. A composer
 * takes a ComposeJob, renders it into its own buffers and hands the result to MixerOutputs. Inside
 * MixerOutputs, each FrameSlot lets the rendering thread and reader threads exchange frames under
 * that slot's own lock. Readers copy frames out with TryCopy, which also stamps the slot as
 * requested, so Wanted and Asked report whether anyone is still reading it. Thumbnail slots are
 * created per input on first request and listed only while recently requested.
 */
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Video;

/// <summary>
/// When To is set the job is a transition from From to To at position T, otherwise Program alone is
/// rendered; Find resolves an id to an input and may yield null, and a Black above zero is applied
/// as a last blend against no second frame.
/// </summary>
internal readonly record struct ComposeJob(
    InputSource? Program, InputSource? From, InputSource? To, float T, float Black,
    InputSource? Preview, OverlayFrame? Overlay, long TimestampUs,
    Func<Guid, InputSource?> Find,
    OverlaySprite[]? Sprites = null,
    OverlaySprite[]? Channels = null);

public sealed record OverlaySprite(InputSource Source, InputLayout Layout, float Opacity = 1);

/// <summary>
/// Pairs an overlay image with one flag per row, which the composer hands to FrameOps.AlphaOver
/// together with the frame; FirstRow and LastRow start at -1.
/// </summary>
internal sealed class OverlayFrame
{
    public OverlayFrame(FrameBuffer frame, bool[] rows)
    {
        Frame = frame;
        Rows = rows;
    }

    public FrameBuffer Frame { get; }
    public bool[] Rows { get; }
    public long Version { get; set; }
    public int FirstRow { get; set; } = -1;
    public int LastRow { get; set; } = -1;
}

// One published frame, swapped in by the composer and copied out by readers.
// A slot counts as wanted while someone asked for it recently.
internal sealed class FrameSlot
{
    public FrameSlot(VideoFormat format) => Format = format;

    public VideoFormat Format { get; private set; }
    /// <summary>
    /// The starting value of _requested keeps this subtraction from overflowing and false until the
    /// first request; e.g. a request at tick 10000 keeps the slot wanted until tick 11499.
    /// </summary>
    public bool Wanted => Environment.TickCount64 - _requested < WantedForMs;
    public bool Asked => _asked;

    public void Resize(VideoFormat format)
    {
        lock (_sync)
        {
            if (format == Format) return;

            Format = format;
            _frame?.Dispose();
            _frame = null;
        }
    }

    /// <summary>
    /// Copies Stride bytes from each source row, stepping the source by pitch, so pitch must be at
    /// least the buffer's stride and the data must span Height rows.
    /// </summary>
    public unsafe void Publish(byte* data, int pitch, long timestampUs)
    {
        lock (_sync)
        {
            _frame ??= new FrameBuffer(Format);

            int stride = _frame.Stride;
            byte* dest = (byte*)_frame.Data;

            for (int row = 0; row < _frame.Height; row++)
                Buffer.MemoryCopy(data + (long)row * pitch, dest + (long)row * stride, stride, stride);

            _frame.TimestampUs = timestampUs;
            // A fresh frame clears the flag, so Asked turns true again only after a reader copies
            // after this publish.
            _asked = false;
        }
    }

    /// <summary>
    /// Trades the caller's finished buffer for the slot's previous one without copying pixels; if
    /// the slot had no buffer or a different size, the caller receives a new blank buffer of its
    /// own size.
    /// </summary>
    public void Swap(ref FrameBuffer frame)
    {
        lock (_sync)
        {
            if (_frame is null || _frame.Width != frame.Width || _frame.Height != frame.Height)
            {
                _frame?.Dispose();
                _frame = new FrameBuffer(frame.Width, frame.Height);
            }

            (_frame, frame) = (frame, _frame);
        }
    }

    public bool TryCopy(FrameBuffer dest)
    {
        // Set before taking the lock, so a request is recorded even when the copy then fails on a
        // size mismatch.
        _requested = Environment.TickCount64;
        _asked = true;

        lock (_sync)
        {
            if (_frame is null || dest.Width != _frame.Width || dest.Height != _frame.Height)
                return false;

            // The same timestamp means dest already holds this frame, so the copy is skipped yet
            // still reported as success.
            if (dest.TimestampUs == _frame.TimestampUs)
                return true;

            dest.CopyFrom(_frame);

            return true;
        }
    }

    public void Touch() => _requested = Environment.TickCount64;

    public void Clear()
    {
        lock (_sync)
        {
            _frame?.Dispose();
            _frame = null;
        }
    }

    private const long WantedForMs = 1500;

    private FrameBuffer? _frame;
    private volatile bool _asked;
    private readonly object _sync = new();
    private long _requested = long.MinValue / 2;
}

/// <summary>
/// Full uses the program format while Monitor and Preview share the monitor format; Resize forwards
/// each new format to the matching slot, and a slot drops its frame only when its format actually
/// changes.
/// </summary>
internal sealed class MixerOutputs
{
    public MixerOutputs(VideoFormat program, VideoFormat monitor)
    {
        Full = new FrameSlot(program);
        Monitor = new FrameSlot(monitor);
        Preview = new FrameSlot(monitor);
    }

    public FrameSlot Full { get; }
    public FrameSlot Monitor { get; }
    public FrameSlot Preview { get; }
    public bool Settling { get; set; }

    public Func<bool> Nv12Subscribers { get; set; } = () => false;
    public bool WantsNv12 => Nv12Subscribers();
    public Action<Nv12Frame>? Nv12Published { get; set; }

    public void PublishNv12(nint data, int width, int height, long timestampUs)
        => Nv12Published?.Invoke(new Nv12Frame(data, width, height, timestampUs));

    public void Resize(VideoFormat program, VideoFormat monitor)
    {
        Full.Resize(program);
        Monitor.Resize(monitor);
        Preview.Resize(monitor);
    }

    /// <summary>
    /// The format is used only when the slot is first created; later calls for the same input
    /// return the existing slot unchanged.
    /// </summary>
    public FrameSlot Thumbnail(InputSource input, VideoFormat format)
    {
        lock (_thumbSync)
        {
            if (!_thumbs.TryGetValue(input, out FrameSlot? slot))
                _thumbs[input] = slot = new FrameSlot(format);

            return slot;
        }
    }

    public List<(InputSource, FrameSlot)> WantedThumbnails()
    {
        // Returns a snapshot list, so callers can iterate it without holding the lock while other
        // threads add or remove thumbnails.
        lock (_thumbSync)
            return _thumbs.Where(t => t.Value.Wanted).Select(t => (t.Key, t.Value)).ToList();
    }

    public void ForgetThumbnail(InputSource input)
    {
        lock (_thumbSync)
            _thumbs.Remove(input);
    }

    private readonly Dictionary<InputSource, FrameSlot> _thumbs = [];
    private readonly object _thumbSync = new();
}

public readonly record struct Nv12Frame(nint Data, int Width, int Height, long TimestampUs)
{
    public int Bytes => BgraToNv12.Bytes(Width, Height);
}
