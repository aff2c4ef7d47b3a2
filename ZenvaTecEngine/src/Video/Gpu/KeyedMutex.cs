using Vortice.DXGI;

namespace ZenvaTec.Engine.Video.Gpu;

/// <summary>
/// Takes the keyed mutex of a shared texture and says whether it got it. Vortice's
/// IDXGIKeyedMutex.AcquireSync returns nothing, so a timeout (WAIT_TIMEOUT) or an abandoned
/// mutex would look like success: the call goes through the vtable to read the HRESULT.
/// </summary>
internal static class KeyedMutex
{
    // IUnknown (3 slots), IDXGIObject (4) and IDXGIDeviceSubObject (1) come first.
    private const int AcquireSyncSlot = 8;

    /// <summary>
    /// Both sides acquire and release on key 0. True only for S_OK; a null mutex is never acquired.
    /// </summary>
    public static unsafe bool TryAcquire(IDXGIKeyedMutex? mutex, int timeoutMs)
    {
        if (mutex is null) return false;
        var self = mutex.NativePointer;
        var acquireSync = (delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)(*(void***)self)[AcquireSyncSlot];
        return acquireSync(self, 0, (uint)timeoutMs) == 0;
    }
}
