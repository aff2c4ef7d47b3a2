/*
 * Keeps the latest frame of one source as GPU textures and exposes it through shader resource
 * views for rendering. Each upload method skips the work when the sequence number matches the last
 * stored frame and the layout is unchanged, and rebuilds the textures when format, size or shared
 * handle change. CPU frames are written into dynamic textures by CopyPlane: NV12 as a full-size
 * luma texture in View0 plus a half-size two-channel chroma texture in View1, BGRA as a single
 * texture in View0. Shared frames are copied on the GPU from another device's texture into a local
 * one while its keyed mutex is held.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Video.Gpu;

/// <summary>
/// Source frames living on the GPU: either uploaded (CPU decode → dynamic textures) or
/// copied from a shared D3D11 texture opened from another device.
/// </summary>
internal sealed class GpuSource : IFrameUploader, IDisposable
{
    private readonly GpuDevice _gpu;
    private ID3D11Texture2D? _y, _uv, _bgra;

    // Shared texture opened locally, guarded by its keyed mutex.
    private nint _sharedHandle;
    private ID3D11Texture2D? _shared;
    private IDXGIKeyedMutex? _sharedMutex;
    private bool _isShared;
    /// <summary>
    /// MinValue marks that nothing is stored yet; Release resets it, so the first real frame always
    /// uploads.
    /// </summary>
    private long _sequence = long.MinValue;

    public GpuSource(GpuDevice gpu) => _gpu = gpu;

    public bool IsNv12 { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public ID3D11ShaderResourceView? View0 { get; private set; }
    public ID3D11ShaderResourceView? View1 { get; private set; }
    public bool HasFrame => View0 is not null;
    /// <summary>
    /// Set by the caller; nothing in this class reads it.
    /// </summary>
    public long LastUsedTicks { get; set; }

    public void UploadNv12(long sequence, nint y, nint uv, int pitch, int width, int height)
    {
        if (sequence == _sequence && IsNv12 && width == Width && height == Height)
            return;
        // Any change of format or size, or leaving shared mode, rebuilds the textures.
        if (!IsNv12 || _isShared || width != Width || height != Height || _y is null)
            Allocate(nv12: true, width, height);
        // Chroma is half size rounded up: a 1921x1081 frame gives 961x541, so each UV row holds
        // 1922 bytes, two per sample.
        int cw = (width + 1) / 2, ch = (height + 1) / 2;
        unsafe
        {
            CopyPlane(_y!, (byte*)y, pitch, width, height);
            // The UV plane is read with the same source pitch as luma.
            CopyPlane(_uv!, (byte*)uv, pitch, cw * 2, ch);
        }
        _sequence = sequence;
    }

    public void UploadBgra(long sequence, nint data, int stride, int width, int height)
    {
        if (sequence == _sequence && !IsNv12 && width == Width && height == Height)
            return;
        if (IsNv12 || _isShared || width != Width || height != Height || _bgra is null)
            Allocate(nv12: false, width, height);
        // Four bytes per pixel.
        unsafe { CopyPlane(_bgra!, (byte*)data, stride, width * 4, height); }
        _sequence = sequence;
    }

    public bool UploadShared(long sequence, nint sharedHandle, int width, int height)
    {
        // Reopens when the handle, the size or the mode differs from what is held.
        if (sharedHandle != _sharedHandle || !_isShared || width != Width || height != Height || _shared is null)
        {
            Release();
            try
            {
                _shared = _gpu.Device.OpenSharedResource<ID3D11Texture2D>(sharedHandle);
                _sharedMutex = _shared.QueryInterface<IDXGIKeyedMutex>();
            }
            catch
            {
                // Release again drops a texture opened before QueryInterface failed; false tells
                // the caller the handle could not be used.
                Release();
                return false;
            }
            _sharedHandle = sharedHandle;
            _isShared = true;
            IsNv12 = false;
            Width = width;
            Height = height;
            // The local copy has default usage and no CPU access, since it is filled by
            // CopyResource rather than by mapping.
            _bgra = _gpu.Device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                BindFlags.ShaderResource));
            View0 = _gpu.Device.CreateShaderResourceView(_bgra);
        }
        // Same frame: nothing to copy, and it still reports success.
        if (sequence == _sequence)
            return true;
        // Texture busy: the previous frame stays on screen.
        if (!KeyedMutex.TryAcquire(_sharedMutex, 1))
            return true;
        // Acquired and released on key 0; the 1 above is a 1 ms wait.
        try { _gpu.Context.CopyResource(_bgra!, _shared!); }
        finally { _sharedMutex!.ReleaseSync(0); }
        // The sequence advances only after a copy, so a busy texture is tried again on the next
        // call.
        _sequence = sequence;
        return true;
    }

    private unsafe void CopyPlane(ID3D11Texture2D texture, byte* src, int srcPitch, int rowBytes, int rows)
    {
        // WriteDiscard hands back fresh memory, so every row must be written again.
        var map = _gpu.Context.Map(texture, 0, MapMode.WriteDiscard);
        byte* dst = (byte*)map.DataPointer;
        int dstPitch = (int)map.RowPitch;
        if (dstPitch == srcPitch)
        {
            // Equal pitches allow a single copy that stops at the last row's used bytes: pitch
            // 2048, 1920-byte rows and 1080 rows copy 2048×1079+1920 bytes, so no padding past the
            // end of the source is read.
            Buffer.MemoryCopy(src, dst, (long)dstPitch * rows, (long)srcPitch * (rows - 1) + rowBytes);
        }
        else
        {
            // Mapped pitch differs: copy row by row.
            for (int r = 0; r < rows; r++)
                Buffer.MemoryCopy(src + (long)r * srcPitch, dst + (long)r * dstPitch, dstPitch, rowBytes);
        }
        _gpu.Context.Unmap(texture, 0);
    }

    private void Allocate(bool nv12, int width, int height)
    {
        Release();
        _isShared = false;
        IsNv12 = nv12;
        Width = width;
        Height = height;
        if (nv12)
        {
            _y = Texture(Format.R8_UNorm, width, height);
            // Chroma dimensions round up the same way as in UploadNv12.
            _uv = Texture(Format.R8G8_UNorm, (width + 1) / 2, (height + 1) / 2);
            View0 = _gpu.Device.CreateShaderResourceView(_y);
            View1 = _gpu.Device.CreateShaderResourceView(_uv);
        }
        else
        {
            _bgra = Texture(Format.B8G8R8A8_UNorm, width, height);
            View0 = _gpu.Device.CreateShaderResourceView(_bgra);
        }
    }

    /// <summary>
    /// Dynamic usage with CPU write access is what lets CopyPlane map these textures with
    /// WriteDiscard.
    /// </summary>
    private ID3D11Texture2D Texture(Format format, int width, int height) => _gpu.Device.CreateTexture2D(
        new Texture2DDescription(format, (uint)width, (uint)height, 1, 1, BindFlags.ShaderResource,
            ResourceUsage.Dynamic, CpuAccessFlags.Write));

    private void Release()
    {
        // Views are released before the textures they refer to.
        View0?.Dispose();
        View1?.Dispose();
        _y?.Dispose();
        _uv?.Dispose();
        _bgra?.Dispose();
        View0 = View1 = null;
        _y = _uv = _bgra = null;
        _sharedMutex?.Dispose();
        _shared?.Dispose();
        _sharedMutex = null;
        _shared = null;
        _sharedHandle = nint.Zero;
        _isShared = false;
        // Resetting the sequence ensures the next upload after a rebuild is never skipped.
        _sequence = long.MinValue;
    }

    public void Dispose() => Release();
}
