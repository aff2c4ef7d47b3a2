/*
 * Wraps a texture that can be both rendered to and sampled, plus an optional ring of two
 * CPU-readable staging copies. Each Readback copies the current contents into one slot and maps
 * the other, so the callback receives the frame from the previous call.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Video.Gpu;

/// <summary>
/// A render target with a double‐buffered staging readback path: frame
/// N is copied GPU‐side, frame N-1 is mapped for the callback — no pipeline stall.
/// </summary>
internal sealed class GpuTarget : IDisposable
{
    private const int Ring = 2;
    private readonly GpuDevice _gpu;
    private readonly ID3D11Texture2D[] _staging;
    /// <summary>
    /// Marks which slots hold a copied frame; a slot that holds none is never mapped.
    /// </summary>
    private readonly bool[] _filled = new bool[Ring];
    private int _next;

    public GpuTarget(GpuDevice gpu, Format format, int width, int height, int bytesPerPixel, bool readable = true)
    {
        _gpu = gpu;
        Width = width;
        Height = height;
        BytesPerPixel = bytesPerPixel;
        Texture = gpu.Device.CreateTexture2D(new Texture2DDescription(
            format, (uint)width, (uint)height, 1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource));
        View = gpu.Device.CreateRenderTargetView(Texture);
        Shader = gpu.Device.CreateShaderResourceView(Texture);
        // A target that is not readable gets no staging textures.
        _staging = new ID3D11Texture2D[readable ? Ring : 0];
        for (int i = 0; i < _staging.Length; i++)
        {
            _staging[i] = gpu.Device.CreateTexture2D(new Texture2DDescription(
                format, (uint)width, (uint)height, 1, 1, BindFlags.None,
                ResourceUsage.Staging, CpuAccessFlags.Read));
        }
    }

    public int Width { get; }
    public int Height { get; }
    public int BytesPerPixel { get; }
    public ID3D11Texture2D Texture { get; }
    public ID3D11RenderTargetView View { get; }
    public ID3D11ShaderResourceView Shader { get; }

    public void Bind() => _gpu.SetTarget(View, Width, Height);

    /// <summary>Copies the rendered content out; delivers the previous frame if available.</summary>
    public unsafe bool Readback(ReadRows read, bool deliver = true)
    {
        int write = _next;
        // The copy is only queued on the GPU; the map below targets the other slot.
        _gpu.Context.CopyResource(_staging[write], Texture);
        _filled[write] = true;
        _next = (write + 1) % Ring;

        // Trace: the first call writes slot 0, moves next to 1, finds slot 1 empty and returns
        // false; the second writes slot 1, moves next to 0 and maps slot 0, which holds the first
        // call's frame.
        int read1 = _next; // oldest filled
        // With deliver false the copy still happens, keeping the ring current.
        if (!deliver || !_filled[read1])
            return false;

        var map = _gpu.Context.Map(_staging[read1], 0, MapMode.Read);
        // RowPitch can exceed Width×BytesPerPixel, so the callback gets it along with the pointer.
        try { read((byte*)map.DataPointer, (int)map.RowPitch); }
        finally { _gpu.Context.Unmap(_staging[read1], 0); }
        return true;
    }

    /// <summary>
    /// After Reset the next readback delivers nothing, so a frame copied before the reset is never
    /// handed out.
    /// </summary>
    public void Reset() => Array.Clear(_filled);

    public void Dispose()
    {
        // Staging copies are released first, then the views, then the texture they refer to.
        foreach (var s in _staging)
            s.Dispose();
        Shader.Dispose();
        View.Dispose();
        Texture.Dispose();
    }
}
