using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// El sonido de un programa (con los procesos que abre) o el de todo el sistema menos ese
/// programa, por la captura de bucle de proceso de WASAPI. Llega a 48 kHz estéreo en float a
/// la cola de la entrada, sellado con el reloj más el mismo adelanto que las demás entradas.
///
/// NAudio 2.2.1 guarda para sí la activación por proceso: aquí se activa el cliente con su
/// propio interop y luego se usa el AudioClient público de NAudio.
/// </summary>
public sealed class ProcessAudioCapture : IDisposable
{
    private const int Rate = TimedAudioQueue.SampleRate;
    private const int Channels = TimedAudioQueue.Channels;

    /// <summary>Adelanto con el que se sella el audio respecto del reloj.</summary>
    private const long LeadUs = 90_000;

    /// <summary>100 ms de búfer en el cliente, en unidades de 100 ns.</summary>
    private const long BufferDuration = 1_000_000;

    private readonly TimedAudioQueue _queue;
    private readonly Func<long> _clockUs;
    private readonly AutoResetEvent _ready = new(false);
    private AudioClient? _client;
    private AudioCaptureClient? _capture;
    private Thread? _thread;
    private volatile bool _running;
    private float[] _pcm = [];
    private long _nextPts = -1;

    public ProcessAudioCapture(TimedAudioQueue queue, Func<long> clockUs)
    {
        _queue = queue;
        _clockUs = clockUs;
    }

    /// <summary>
    /// La captura por proceso existe desde Windows 10 build 20348 (Windows 11 en el escritorio).
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    /// <summary>
    /// Empieza a captar: con <paramref name="include"/> sólo ese proceso y sus hijos; sin él,
    /// todo menos ellos. Null si suena; si no, el motivo.
    /// </summary>
    public string? Start(int processId, bool include)
    {
        if (!IsSupported)
            return "hace falta Windows 11 para captar el sonido de un programa";
        try
        {
            _client = new AudioClient(Activate(processId, include));
            // El dispositivo virtual no tiene formato propio: se le pide el de la mezcla y él
            // convierte.
            _client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback |
                AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                BufferDuration, 0, WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels), Guid.Empty);
            _client.SetEventHandle(_ready.SafeWaitHandle.DangerousGetHandle());
            _capture = _client.AudioCaptureClient;
            _client.Start();
        }
        catch (Exception ex)
        {
            Close();
            return ex is COMException ? $"Windows no dio ese sonido (0x{ex.HResult:X8})" : ex.Message;
        }

        _running = true;
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "ZenvaTec sonido de programa",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
        return null;
    }

    private void Loop()
    {
        try
        {
            while (_running)
            {
                // The event fires each period; the timeout only keeps Close from waiting on a
                // stream that went quiet.
                _ready.WaitOne(100);
                while (_running && _capture!.GetNextPacketSize() > 0)
                {
                    var data = _capture.GetBuffer(out int frames, out var flags);
                    int floats = frames * Channels;
                    // The buffer only grows and is reused between packets.
                    if (_pcm.Length < floats) _pcm = new float[floats];
                    if ((flags & AudioClientBufferFlags.Silent) != 0)
                        Array.Clear(_pcm, 0, floats);
                    else
                        Marshal.Copy(data, _pcm, 0, floats);
                    _capture.ReleaseBuffer(frames);
                    if (frames > 0)
                        Enqueue(_pcm.AsSpan(0, floats), frames);
                }
            }
        }
        catch (Exception ex)
        {
            EngineLog.Warn($"Sonido de programa: se cortó ({ex.Message})");
        }
    }

    private void Enqueue(ReadOnlySpan<float> pcm, int frames)
    {
        var pts = _clockUs() + LeadUs;
        // Audio stays contiguous while the running timestamp is within 40 ms of clock + lead; past
        // that it snaps back to the clock.
        if (_nextPts < 0 || Math.Abs(_nextPts - pts) > 40_000) _nextPts = pts;
        _queue.Enqueue(_nextPts, pcm);
        _nextPts += frames * 1_000_000L / Rate;
    }

    private void Close()
    {
        _running = false;
        if (_thread is not null)
        {
            _ready.Set();
            _thread.Join(1000);
            _thread = null;
        }

        try { _client?.Stop(); } catch { }
        _capture?.Dispose();
        _capture = null;
        _client?.Dispose();
        _client = null;
    }

    public void Dispose()
    {
        Close();
        _ready.Dispose();
    }

    // ------------------------------------------------------------------ activación por proceso

    private const string ProcessLoopbackDevice = "VAD\\Process_Loopback";
    private static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");

    private const ushort VT_BLOB = 65;
    private const int AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
    private const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    private const int PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>Un PROPVARIANT que lleva un BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariantBlob
    {
        public ushort vt;
        public ushort Reserved1, Reserved2, Reserved3;
        public uint cbSize;
        public nint pBlobData;
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        in Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(nint activateOperation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>Sin métodos: dice a Windows que el aviso se puede llamar desde cualquier hilo.</summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();

        public void ActivateCompleted(nint activateOperation) => Done.Set();
    }

    private static unsafe IAudioClient Activate(int processId, bool include)
    {
        var parameters = new AudioClientActivationParams
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            TargetProcessId = (uint)processId,
            ProcessLoopbackMode = include
                ? PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                : PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE,
        };
        var blob = new PropVariantBlob
        {
            vt = VT_BLOB,
            cbSize = (uint)sizeof(AudioClientActivationParams),
            pBlobData = (nint)(&parameters),
        };

        var completion = new Completion();
        // The parameters live on this stack frame, so the wait for the completion stays here.
        ActivateAudioInterfaceAsync(ProcessLoopbackDevice, IidAudioClient, (nint)(&blob), completion, out var operation);
        using (completion.Done)
        {
            if (!completion.Done.Wait(5000))
                throw new TimeoutException("Windows no terminó de activar la captura del proceso");
        }

        operation.GetActivateResult(out int hr, out object client);
        Marshal.ThrowExceptionForHR(hr);
        return (IAudioClient)client;
    }
}
