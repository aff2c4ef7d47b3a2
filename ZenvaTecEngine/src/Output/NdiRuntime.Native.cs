using System.Runtime.InteropServices;

namespace ZenvaTec.Engine.Output;

/// <summary>
/// The calls into the NDI runtime: function pointers taken from the library that <see cref="Load"/> found, so
/// nothing is bound until a runtime is really there.
/// </summary>
internal static unsafe partial class NdiRuntime
{
    // C bool is one byte, so the calls that answer yes or no return a byte.
    private static delegate* unmanaged[Cdecl]<byte> _initialize;
    private static delegate* unmanaged[Cdecl]<void> _destroy;

    private static delegate* unmanaged[Cdecl]<SendCreate*, IntPtr> _sendCreate;
    private static delegate* unmanaged[Cdecl]<IntPtr, void> _sendDestroy;
    private static delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, void> _sendVideo;
    private static delegate* unmanaged[Cdecl]<IntPtr, AudioFrameV2*, void> _sendAudio;
    private static delegate* unmanaged[Cdecl]<IntPtr, uint, int> _sendConnections;
    private static delegate* unmanaged[Cdecl]<IntPtr, Tally*, uint, byte> _sendTally;

    private static delegate* unmanaged[Cdecl]<FindCreate*, IntPtr> _findCreate;
    private static delegate* unmanaged[Cdecl]<IntPtr, void> _findDestroy;
    private static delegate* unmanaged[Cdecl]<IntPtr, uint, byte> _findWait;
    private static delegate* unmanaged[Cdecl]<IntPtr, uint*, Source*> _findSources;

    private static delegate* unmanaged[Cdecl]<RecvCreateV3*, IntPtr> _recvCreate;
    private static delegate* unmanaged[Cdecl]<IntPtr, void> _recvDestroy;
    private static delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, AudioFrameV3*, void*, uint, int> _recvCapture;
    private static delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, void> _recvFreeVideo;
    private static delegate* unmanaged[Cdecl]<IntPtr, AudioFrameV3*, void> _recvFreeAudio;
    private static delegate* unmanaged[Cdecl]<IntPtr, Tally*, byte> _recvTally;

    /// <summary>
    /// The sending side is required; the receiving side (finder and receiver) only sets <see cref="CanReceive"/>.
    /// </summary>
    private static bool Bind(IntPtr library)
    {
        IntPtr Get(string name) => NativeLibrary.TryGetExport(library, name, out var address) ? address : IntPtr.Zero;

        IntPtr initialize = Get("NDIlib_initialize"), destroy = Get("NDIlib_destroy"),
            sendCreate = Get("NDIlib_send_create"), sendDestroy = Get("NDIlib_send_destroy"),
            sendVideo = Get("NDIlib_send_send_video_v2"), sendAudio = Get("NDIlib_send_send_audio_v2"),
            sendConnections = Get("NDIlib_send_get_no_connections"), sendTally = Get("NDIlib_send_get_tally");
        if (initialize == 0 || destroy == 0 || sendCreate == 0 || sendDestroy == 0 || sendVideo == 0
            || sendAudio == 0 || sendConnections == 0 || sendTally == 0)
            return false;

        _initialize = (delegate* unmanaged[Cdecl]<byte>)initialize;
        _destroy = (delegate* unmanaged[Cdecl]<void>)destroy;
        _sendCreate = (delegate* unmanaged[Cdecl]<SendCreate*, IntPtr>)sendCreate;
        _sendDestroy = (delegate* unmanaged[Cdecl]<IntPtr, void>)sendDestroy;
        _sendVideo = (delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, void>)sendVideo;
        _sendAudio = (delegate* unmanaged[Cdecl]<IntPtr, AudioFrameV2*, void>)sendAudio;
        _sendConnections = (delegate* unmanaged[Cdecl]<IntPtr, uint, int>)sendConnections;
        _sendTally = (delegate* unmanaged[Cdecl]<IntPtr, Tally*, uint, byte>)sendTally;

        _findCreate = (delegate* unmanaged[Cdecl]<FindCreate*, IntPtr>)Get("NDIlib_find_create_v2");
        _findDestroy = (delegate* unmanaged[Cdecl]<IntPtr, void>)Get("NDIlib_find_destroy");
        _findWait = (delegate* unmanaged[Cdecl]<IntPtr, uint, byte>)Get("NDIlib_find_wait_for_sources");
        _findSources = (delegate* unmanaged[Cdecl]<IntPtr, uint*, Source*>)Get("NDIlib_find_get_current_sources");
        _recvCreate = (delegate* unmanaged[Cdecl]<RecvCreateV3*, IntPtr>)Get("NDIlib_recv_create_v3");
        _recvDestroy = (delegate* unmanaged[Cdecl]<IntPtr, void>)Get("NDIlib_recv_destroy");
        _recvCapture = (delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, AudioFrameV3*, void*, uint, int>)Get("NDIlib_recv_capture_v3");
        _recvFreeVideo = (delegate* unmanaged[Cdecl]<IntPtr, VideoFrameV2*, void>)Get("NDIlib_recv_free_video_v2");
        _recvFreeAudio = (delegate* unmanaged[Cdecl]<IntPtr, AudioFrameV3*, void>)Get("NDIlib_recv_free_audio_v3");
        _recvTally = (delegate* unmanaged[Cdecl]<IntPtr, Tally*, byte>)Get("NDIlib_recv_set_tally");
        CanReceive = _findCreate != null && _findDestroy != null && _findWait != null && _findSources != null
                     && _recvCreate != null && _recvDestroy != null && _recvCapture != null
                     && _recvFreeVideo != null && _recvFreeAudio != null && _recvTally != null;
        return true;
    }

    /// <summary>
    /// One more user of the runtime. The first call looks for the library (only once per process); the first user
    /// initializes NDI. False, with <see cref="Problem"/> set, when there is no usable runtime.
    /// </summary>
    public static bool Acquire()
    {
        lock (Sync)
        {
            if (!_tried)
            {
                _tried = true;
                Load();
            }
            if (_library == IntPtr.Zero) return false;
            if (_users == 0 && _initialize() == 0)
            {
                Problem = "NDI no pudo iniciar en este procesador";
                EngineLog.Warn("NDI: " + Problem);
                return false;
            }
            _users++;
            return true;
        }
    }

    /// <summary>Pairs with a successful <see cref="Acquire"/>; the last user shuts NDI down.</summary>
    public static void Release()
    {
        lock (Sync)
        {
            if (_users == 0) return;
            if (--_users == 0) _destroy();
        }
    }

    // --- Finder -----------------------------------------------------------------------------------------------

    public static IntPtr CreateFinder(string? groups, string? extraIps = null)
    {
        var settings = new FindCreate
        {
            ShowLocalSources = 1,
            Groups = Utf8(groups),
            ExtraIps = Utf8(extraIps),
        };
        try { return _findCreate(&settings); }
        finally
        {
            // NDI copies the settings during the call.
            Marshal.FreeCoTaskMem(settings.Groups);
            Marshal.FreeCoTaskMem(settings.ExtraIps);
        }
    }

    public static bool WaitForSources(IntPtr finder, int timeoutMs) => _findWait(finder, (uint)timeoutMs) != 0;

    public static IReadOnlyList<(string Name, string Url)> CurrentSources(IntPtr finder)
    {
        uint count = 0;
        var sources = _findSources(finder, &count);
        var list = new List<(string Name, string Url)>((int)count);
        // The array belongs to the finder and stays valid until the next call on it.
        for (var i = 0; i < count && sources != null; i++)
            list.Add((Marshal.PtrToStringUTF8(sources[i].Name) ?? "", Marshal.PtrToStringUTF8(sources[i].Url) ?? ""));
        return list;
    }

    public static void DestroyFinder(IntPtr finder)
    {
        if (finder != IntPtr.Zero) _findDestroy(finder);
    }

    // --- Receiver ---------------------------------------------------------------------------------------------

    public static IntPtr CreateReceiver(string? sourceName, string? sourceUrl, bool lowBandwidth, string recvName)
    {
        var settings = new RecvCreateV3
        {
            SourceName = Utf8(sourceName),
            SourceUrl = Utf8(sourceUrl),
            ColorFormat = ColorUyvyBgra,
            Bandwidth = lowBandwidth ? BandwidthLowest : BandwidthHighest,
            // Interlaced sources arrive as fields in one frame; NdiInputSource blends them.
            AllowVideoFields = 1,
            ReceiverName = Utf8(recvName),
        };
        try { return _recvCreate(&settings); }
        finally
        {
            Marshal.FreeCoTaskMem(settings.SourceName);
            Marshal.FreeCoTaskMem(settings.SourceUrl);
            Marshal.FreeCoTaskMem(settings.ReceiverName);
        }
    }

    public static void DestroyReceiver(IntPtr receiver)
    {
        if (receiver != IntPtr.Zero) _recvDestroy(receiver);
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> for a frame; returns its type (FrameNone on timeout).</summary>
    public static int Capture(IntPtr receiver, VideoFrameV2* video, AudioFrameV3* audio, int timeoutMs)
        => _recvCapture(receiver, video, audio, null, (uint)timeoutMs);

    public static void FreeVideo(IntPtr receiver, VideoFrameV2* video) => _recvFreeVideo(receiver, video);

    public static void FreeAudio(IntPtr receiver, AudioFrameV3* audio) => _recvFreeAudio(receiver, audio);

    public static void SetTally(IntPtr receiver, bool program, bool preview)
    {
        var tally = new Tally { OnProgram = program ? (byte)1 : (byte)0, OnPreview = preview ? (byte)1 : (byte)0 };
        _recvTally(receiver, &tally);
    }

    // --- Sender -----------------------------------------------------------------------------------------------

    public static IntPtr CreateSender(string name)
    {
        // Frames are sent as they come, never clocked by NDI.
        var settings = new SendCreate { Name = Utf8(name), ClockVideo = 0, ClockAudio = 0 };
        try { return _sendCreate(&settings); }
        finally { Marshal.FreeCoTaskMem(settings.Name); }
    }

    public static void DestroySender(IntPtr sender)
    {
        if (sender != IntPtr.Zero) _sendDestroy(sender);
    }

    public static int Connections(IntPtr sender) => _sendConnections(sender, 0);

    /// <summary>The receivers' tally, or null when it has not changed since the last question.</summary>
    public static (bool Program, bool Preview)? SenderTally(IntPtr sender)
    {
        Tally tally = default;
        return _sendTally(sender, &tally, 0) != 0 ? (tally.OnProgram != 0, tally.OnPreview != 0) : null;
    }

    public static void SendVideo(IntPtr sender, VideoFrameV2* frame) => _sendVideo(sender, frame);

    public static void SendAudio(IntPtr sender, AudioFrameV2* frame) => _sendAudio(sender, frame);

    // Null stays a null pointer, which NDI reads as "not given".
    private static IntPtr Utf8(string? text) => text is null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(text);
}
