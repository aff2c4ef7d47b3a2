using System.Diagnostics;
using System.Globalization;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Models;

namespace ZenvaTec.Services.Streaming;

/// <summary>
/// Un destino de un perfil en marcha: un FFmpeg que toma el bus del perfil (o, en la radio
/// directa, el audio de la fuente por una tubería) y lo empuja al destino con los argumentos de
/// StreamArgs. Shoutcast sale por ShoutcastSource, con FFmpeg solo como codificador. Si se corta,
/// se reintenta solo, con esperas cada vez más largas.
/// </summary>
public sealed class DestinationRelay
{
    /// <summary>
    /// Waits before each retry: the first failure waits 2 s, the fifth and later ones 30 s. Going
    /// live starts the count again.
    /// </summary>
    private static readonly TimeSpan[] Backoff = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30)];
    /// <summary>A live destination that sends nothing for this long is restarted.</summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(15);
    private static int _sessionRetries;

    private readonly string _ffmpegPath;
    private readonly string _hlsDir;
    private readonly LoggingService _logger;
    private readonly StreamProfile? _profile;
    private readonly IPcmTap? _radioSource;
    private readonly int _busPort;
    private readonly bool _isRadio;
    private readonly object _lock = new();
    private readonly string _label;

    private Process? _process;
    private RadioPcmPipe? _pipe;
    private ShoutcastSource? _shoutcast;
    private Timer? _retry;
    private volatile bool _wanted;
    private int _failures;
    private string? _lastLine;
    /// <summary>Why this relay ended its own FFmpeg (stall, server gone); null for FFmpeg's own exits.</summary>
    private string? _killedBecause;
    private long _sent, _lastSent, _outTime;
    private DateTime _lastFlow, _lastTick;

    /// <summary>Radio directa: FFmpeg lee el PCM de la fuente y codifica él mismo (StreamArgs.RadioRelay).</summary>
    public DestinationRelay(StreamDestination d, string ffmpegPath, StreamProfile profile, IPcmTap radioSource, string hlsDir, LoggingService logger)
        : this(d, ffmpegPath, 0, hlsDir, logger, true)
    {
        _profile = profile;
        _radioSource = radioSource;
    }

    /// <summary>Del bus: copia lo que el codificador del perfil ya codificó (StreamArgs.Relay).</summary>
    public DestinationRelay(StreamDestination d, string ffmpegPath, int busPort, string hlsDir, LoggingService logger, bool isRadio)
    {
        Destination = d;
        _ffmpegPath = ffmpegPath;
        _busPort = busPort;
        _hlsDir = hlsDir;
        _logger = logger;
        _isRadio = isRadio;
        _label = $"Streaming «{d.Name}»";
    }

    /// <summary>Reintentos de todos los destinos desde que se abrió ZenvaTec (la barra de estado).</summary>
    public static int SessionRetries => Volatile.Read(ref _sessionRetries);

    public StreamDestination Destination { get; }
    public RelayState State { get; private set; }
    public double Kbps { get; private set; }
    /// <summary>Local time, as StreamProfileItem counts the time on air from DateTime.Now.</summary>
    public DateTime? LiveSince { get; private set; }
    /// <summary>Conectado al servidor, todavía sin audio que mandar.</summary>
    public bool Handshaken { get; private set; }
    public string? LastError { get; private set; }

    public event Action? Changed;
    public event Action<DestinationRelay>? WentLive;

    private bool IsShoutcast => Destination.Kind == "SHOUTCAST";

    public void Start()
    {
        _wanted = true;
        _failures = 0;
        // Connecting to Shoutcast blocks for seconds, so the launch runs off the caller's thread.
        ThreadPool.QueueUserWorkItem(_ => Launch());
    }

    private void Launch()
    {
        lock (_lock)
        {
            _retry?.Dispose();
            _retry = null;
            if (!_wanted || _process is not null) return;
            State = RelayState.Connecting;
            Handshaken = false;
            LiveSince = null;
            Kbps = 0;
        }
        Changed?.Invoke();

        ShoutcastSource? shoutcast = null;
        RadioPcmPipe? pipe = null;
        try
        {
            string args;
            if (_radioSource is not null)
            {
                // A new pipe for each launch: a pipe takes one client, and the last FFmpeg held it.
                pipe = new RadioPcmPipe(_radioSource);
                args = StreamArgs.RadioRelay(Destination, _profile!, pipe.InputArgs, _hlsDir);
            }
            else args = StreamArgs.Relay(Destination, _busPort, _hlsDir, _isRadio);
            if (Destination.Kind == "HLS") Directory.CreateDirectory(_hlsDir);
            if (IsShoutcast)
            {
                shoutcast = ShoutcastSource.Connect(Destination);
                Handshaken = true;
                Changed?.Invoke();
            }

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            process.ErrorDataReceived += (_, e) => OnError(e.Data);
            process.Exited += (_, _) => OnExited(process);
            lock (_lock)
            {
                // Stop ran while connecting: nothing is started.
                if (!_wanted)
                {
                    shoutcast?.Dispose();
                    pipe?.Dispose();
                    return;
                }
                _lastLine = null;
                _killedBecause = null;
                _sent = _lastSent = _outTime = 0;
                _lastFlow = _lastTick = DateTime.UtcNow;
                process.Start();
                _process = process;
                _shoutcast = shoutcast;
                _pipe = pipe;
            }
            process.BeginErrorReadLine();
            // stdout is the encoded audio for Shoutcast and the -progress report for the rest.
            var reader = shoutcast is not null ? new Thread(() => Pump(process, shoutcast)) : new Thread(() => ReadProgress(process));
            reader.IsBackground = true;
            reader.Name = _label;
            reader.Start();
        }
        catch (Exception ex)
        {
            shoutcast?.Dispose();
            pipe?.Dispose();
            Fail(ex is ShoutcastException ? ex.Message : $"no arrancó ({ex.Message})");
        }
    }

    /// <summary>
    /// Reads FFmpeg's -progress blocks: total_size grows as bytes leave, out_time_us as time is
    /// written (HLS has no size). Either one growing means the destination is on air.
    /// </summary>
    private void ReadProgress(Process process)
    {
        try
        {
            long size = 0, time = 0;
            while (process.StandardOutput.ReadLine() is { } line)
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line[..eq];
                var value = line[(eq + 1)..].Trim();
                switch (key)
                {
                    case "total_size": long.TryParse(value, out size); break;
                    case "out_time_us": long.TryParse(value, out time); break;
                    // "128.0kbits/s", or N/A before the first packet.
                    case "bitrate":
                        Kbps = double.TryParse(value.Replace("kbits/s", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var kbps) ? kbps : 0;
                        break;
                    case "progress":
                        if (size > _sent || time > _outTime)
                        {
                            _sent = Math.Max(_sent, size);
                            _outTime = Math.Max(_outTime, time);
                            Flowing(process);
                        }
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>FFmpeg's encoded audio, handed to the Shoutcast server as it comes.</summary>
    private void Pump(Process process, ShoutcastSource shoutcast)
    {
        var buffer = new byte[16384];
        try
        {
            var output = process.StandardOutput.BaseStream;
            int got;
            while ((got = output.Read(buffer, 0, buffer.Length)) > 0)
            {
                try { shoutcast.Write(buffer, got); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
                {
                    if (_process == process) Kill(process, "el servidor cortó la conexión");
                    return;
                }
                Interlocked.Add(ref _sent, got);
                Flowing(process);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    private void Flowing(Process process)
    {
        bool live;
        lock (_lock)
        {
            if (process != _process) return;
            _lastFlow = DateTime.UtcNow;
            live = State != RelayState.Live;
            if (live)
            {
                State = RelayState.Live;
                LiveSince = DateTime.Now;
                Handshaken = true;
                LastError = null;
                _failures = 0;
            }
        }
        if (!live) return;
        _logger.Info($"{_label}: en vivo ({Destination.KindName})");
        Changed?.Invoke();
        WentLive?.Invoke(this);
    }

    private void OnError(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        _lastLine = line.Trim();
        _logger.Warn($"[FFmpeg «{Destination.Name}»] {_lastLine}");
    }

    private void OnExited(Process process)
    {
        string why;
        lock (_lock)
        {
            // Exits of a process that was stopped or replaced are ignored.
            if (process != _process) return;
            _process = null;
            Release();
            if (!_wanted) return;
            int code = 0;
            try { code = process.ExitCode; } catch { }
            why = _killedBecause ?? _lastLine ?? $"FFmpeg terminó (código {code})";
        }
        try { process.Dispose(); } catch { }
        Fail(why);
    }

    private void Fail(string why)
    {
        TimeSpan wait;
        lock (_lock)
        {
            if (!_wanted) return;
            LastError = why;
            State = RelayState.Retrying;
            Handshaken = false;
            LiveSince = null;
            Kbps = 0;
            wait = Backoff[Math.Min(_failures, Backoff.Length - 1)];
            _failures++;
            Interlocked.Increment(ref _sessionRetries);
            _retry?.Dispose();
            _retry = new Timer(_ => Launch(), null, wait, Timeout.InfiniteTimeSpan);
        }
        _logger.Warn($"{_label}: se cortó ({why}). Reintento en {wait.TotalSeconds:0} s.");
        Changed?.Invoke();
    }

    /// <summary>
    /// Every second, from ProfileRunner.Tick: the Shoutcast rate, and a live destination that has
    /// sent nothing for <see cref="StallLimit"/> is restarted.
    /// </summary>
    public void CheckStalled()
    {
        Process? process;
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            process = _process;
            if (process is null) return;
            if (IsShoutcast)
            {
                // For example, 16000 bytes in one second is 128 kbps.
                var sent = Interlocked.Read(ref _sent);
                var seconds = (now - _lastTick).TotalSeconds;
                if (seconds > 0) Kbps = (sent - _lastSent) * 8 / 1000.0 / seconds;
                _lastSent = sent;
            }
            _lastTick = now;
            if (State != RelayState.Live || now - _lastFlow < StallLimit) return;
        }
        var quiet = (now - _lastFlow).TotalSeconds;
        _logger.Warn($"{_label}: sin envío desde hace {quiet:0} s; se reinicia");
        Kill(process, $"sin envío durante {quiet:0} s");
    }

    /// <summary>Ends FFmpeg; its exit then goes through OnExited with this reason.</summary>
    private void Kill(Process process, string why)
    {
        _killedBecause = why;
        try { if (!process.HasExited) process.Kill(true); } catch { }
    }

    /// <summary>Called under the lock.</summary>
    private void Release()
    {
        _shoutcast?.Dispose();
        _shoutcast = null;
        _pipe?.Dispose();
        _pipe = null;
    }

    public void Stop()
    {
        Process? process;
        lock (_lock)
        {
            // _wanted goes first, so the exit caused by the kill schedules no retry.
            _wanted = false;
            _retry?.Dispose();
            _retry = null;
            process = _process;
            _process = null;
            Release();
            State = RelayState.Off;
            Handshaken = false;
            LiveSince = null;
            Kbps = 0;
        }
        try { if (process is { HasExited: false }) process.Kill(true); } catch { }
        Changed?.Invoke();
    }
}
