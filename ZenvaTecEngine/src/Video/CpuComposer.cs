/*
 * Renders ComposeJob requests on the CPU into full-size BGRA buffers and publishes each result to
 * MixerOutputs. A frame is built in order: base scene or transition, channel layers, sprites,
 * overlay, fade, then optional NV12 conversion. The finished buffer is swapped into the Full slot,
 * and the slot's old buffer becomes the next working frame.
 */
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Video;

internal sealed class CpuComposer : IComposer
{
    public CpuComposer(VideoFormat format) => Allocate(format);

    public string Name => "procesador";
    public VideoFormat MonitorFormat => _format;

    /// <summary>
    /// Buffers are replaced only on a real format change; _fade is left alone because Render
    /// rebuilds it whenever its size differs from _work.
    /// </summary>
    public void SetFormat(VideoFormat format)
    {
        if (format == _format) return;

        _a.Dispose();
        _b.Dispose();
        _work.Dispose();

        Allocate(format);
    }

    private void Allocate(VideoFormat format)
    {
        _format = format;
        _a = new FrameBuffer(format);
        _b = new FrameBuffer(format);
        _work = new FrameBuffer(format);
        _nv12 = new byte[BgraToNv12.Bytes(format.Width, format.Height)];
    }

    public unsafe void Render(in ComposeJob job, MixerOutputs outputs)
    {
        if (job.To is { } to)
        {
            Scene(job.From, _a, job.Find);
            Scene(to, _b, job.Find);
            FrameOps.Blend(_a, _b, _work, job.T);
        }
        else
            Scene(job.Program, _work, job.Find);

        if (job.Channels is { } channels)
            foreach (OverlaySprite channel in channels)
            {
                if (channel.Opacity >= 1)
                {
                    _painter.Draw(channel.Source, channel.Layout, null, _work);

                    continue;
                }

                // A partly transparent channel is drawn onto a copy of the frame, and that copy is
                // blended back by the channel's opacity; fully opaque channels skip this and draw
                // straight onto _work.
                if (_fade is null || _fade.Width != _work.Width || _fade.Height != _work.Height)
                {
                    _fade?.Dispose();
                    _fade = new FrameBuffer(_work.Width, _work.Height);
                }

                _fade.CopyFrom(_work);
                _painter.Draw(channel.Source, channel.Layout, null, _fade);
                FrameOps.Blend(_work, _fade, _work, channel.Opacity);
            }

        if (job.Sprites is { } sprites)
            foreach (OverlaySprite sprite in sprites)
                _painter.Draw(sprite.Source, sprite.Layout, null, _work);

        // The overlay is applied only when its width matches the working frame, so an overlay
        // built for an older format is skipped.
        if (job.Overlay is { } overlay && overlay.Frame.Width == _work.Width)
            FrameOps.AlphaOver(_work, overlay.Frame, overlay.Rows);

        if (job.Black > 0)
            FrameOps.Blend(_work, null, _work, job.Black);

        _work.TimestampUs = job.TimestampUs;

        // Conversion runs before the swap below because afterwards _work holds the slot's previous
        // buffer; the array stays pinned only for the duration of the publish call.
        if (outputs.WantsNv12)
            fixed (byte* nv12 = _nv12)
            {
                BgraToNv12.Convert((byte*)_work.Data, _work.Width, _work.Height, nv12);
                outputs.PublishNv12((nint)nv12, _work.Width, _work.Height, job.TimestampUs);
            }

        // Swap returns a buffer of _work's own dimensions, so the working frame keeps the current
        // format for the next call.
        outputs.Full.Swap(ref _work);
    }

    // Renders one scene. A full, layer-free scene that is not a virtual set is a frame copy.
    private void Scene(InputSource? input, FrameBuffer target, Func<Guid, InputSource?> find)
    {
        if (input is null)
        {
            target.Clear();
            return;
        }

        InputDefinition definition = input.Definition;
        InputLayout layout = input.ImageLayout;

        if (layout is { IsFull: true } && definition.Layers.Count == 0 && input is not VirtualSetSource)
        {
            // A source that has no frame of matching size yields a cleared target instead of
            // leaving stale pixels behind.
            if (!input.TryCopyFrame(target))
                target.Clear();

            return;
        }

        _painter.Paint(input, target, find);
    }

    public void Dispose()
    {
        _a.Dispose();
        _b.Dispose();
        _work.Dispose();
        _fade?.Dispose();
        _painter.Dispose();
    }

    private FrameBuffer _a = null!;
    private FrameBuffer _b = null!;
    private FrameBuffer _work = null!;
    private FrameBuffer? _fade;
    private VideoFormat _format;
    private byte[] _nv12 = [];
    private readonly CpuScenePainter _painter = new();
}
