/*
 * A named, disposable composer that takes a video format and renders each ComposeJob into the
 * mixer outputs.
 */
namespace ZenvaTec.Engine.Video;

internal interface IComposer : IDisposable
{
    string Name { get; }
    VideoFormat MonitorFormat { get; }
    void SetFormat(VideoFormat format);
    void Render(in ComposeJob job, MixerOutputs outputs);
}
