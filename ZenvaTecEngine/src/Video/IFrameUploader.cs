namespace ZenvaTec.Engine.Video;

/// <summary>
/// Takes pictures up to the GPU in whichever of three forms the source has them: NV12 planes,
/// BGRA memory, or a shared texture handle.
/// </summary>
public interface IFrameUploader
{
    void UploadNv12(long sequence, nint y, nint uv, int pitch, int width, int height);
    void UploadBgra(long sequence, nint data, int stride, int width, int height);
    /// <summary>
    /// Only the shared-handle upload returns a result. Every upload carries a sequence number.
    /// </summary>
    bool UploadShared(long sequence, nint sharedHandle, int width, int height);
}
