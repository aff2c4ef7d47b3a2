namespace ZenvaTec.Engine;

/// <summary>
/// A video source whose frames are copied into a caller's buffer on request.
/// </summary>
public interface IFrameSource
{
    VideoFormat Format { get; }

    /// <returns>False if there was no new frame.</returns>
    bool TryCopyFrame(FrameBuffer dest);
}
