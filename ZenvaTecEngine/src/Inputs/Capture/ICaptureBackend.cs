/*
 * A named capture backend that yields a Direct3D 11 texture with a rectangle, releases frames and
 * is disposable.
 */
using Vortice.Direct3D11;

namespace ZenvaTec.Engine.Inputs.Capture;

internal interface ICaptureBackend : IDisposable
{
    string Name { get; }
    bool TryAcquire(out ID3D11Texture2D texture, out int x, out int y, out int width, out int height);
    void ReleaseFrame();
}
