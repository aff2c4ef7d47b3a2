/*
 * Loads an image into a FrameBuffer, reporting alpha, and a UvMap, each bounded by a maximum width
 * and height.
 */
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

public interface ISetImageLoader
{
    FrameBuffer LoadImage(string path, int maxWidth, int maxHeight, out bool hasAlpha);
    UvMap LoadUvMap(string path, int maxWidth, int maxHeight);
}
