/*
 * Copies one input into the local bus by running ffmpeg, which re-packages the video without
 * re-encoding it. Start queues Launch on the thread pool. Launch resolves the addresses to read,
 * probes their codecs and refuses codecs that the enabled destinations can't take. It then starts
 * the copying ffmpeg, and OnExited watches for that process to end. Fail records Problem and
 * Blocked, and for retryable failures it arms a one-shot timer that calls Launch again. The
 * volatile _wanted flag is shared by Start, Launch, OnExited, Fail and Stop, and is checked again
 * after each slow step.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ZenvaTec.Services.Streaming;

public sealed partial class PassthroughSource : IDisposable
{
    /// <summary>
    /// Wait between a retryable failure and the next Launch; the same value is printed in the
    /// warning.
    /// </summary>
    static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    //ffmpeg -i sin destino se queda mirando el final, así que respondemos nosotros a los veinticinco segundos
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(25);

    private readonly Engine.Inputs.InputDefinition _input;
    /// <summary>
    /// Only called for YouTube inputs; a null result makes Sources throw, and the launch is
    /// retried.
    /// </summary>
    private readonly Func<Engine.Inputs.InputDefinition, Engine.Inputs.ResolvedStream?> _resolve;
    private readonly string _ffmpegPath;
    private readonly int _busPort;
    private readonly int _audioKbps;
    /// <summary>
    /// Read again at each launch, so the codec check sees the destinations as they are at that
    /// moment.
    /// </summary>
    private readonly Func<IEnumerable<Models.StreamDestination>> _destinations;
    private readonly LoggingService _logger;
    private readonly string _label;
    /// <summary>
    /// The copying process while it runs; OnExited compares against it so exits of dropped
    /// processes are ignored.
    /// </summary>
    private Process? _process;
    private Timer? _retry;
    /// <summary>
    /// Volatile because Start and Stop write it on the caller's thread while pool and timer threads
    /// read it.
    /// </summary>
    private volatile bool _wanted;

    public PassthroughSource(Engine.Inputs.InputDefinition input,
                             Func<Engine.Inputs.InputDefinition, Engine.Inputs.ResolvedStream?> resolve,
                             string ffmpegPath, int busPort, int audioKbps,
                             Func<IEnumerable<Models.StreamDestination>> destinations,
                             LoggingService logger, string label)
    {
        _input = input;
        _resolve = resolve;
        _ffmpegPath = ffmpegPath;
        _busPort = busPort;
        _audioKbps = audioKbps;
        _destinations = destinations;
        _logger = logger;
        _label = label;
    }

    public event Action? Changed;

    public bool IsRunning => _process is not null;
    public string? Problem { get; private set; }
    public string? Codecs { get; private set; }
    /// <summary>
    /// True when the failure is not retried: a refused codec or a non-looping file that ended.
    /// </summary>
    public bool Blocked { get; private set; }

    public void Start()
    {
        _wanted = true;
        // Launch can block up to ProbeTimeout while probing, so it runs off the caller's thread.
        ThreadPool.QueueUserWorkItem(_ => Launch());
    }

    private void Launch()
    {
        // Drops the timer that may have fired this launch, so a later Fail can arm a fresh one.
        _retry?.Dispose();
        _retry = null;
        if (!_wanted) return;

        try
        {
            var (video, audio) = Sources();
            // Null means the probe timed out or listed no stream at all; both are retried.
            var codecs = Probe(video, audio);
            if (codecs is null)
            {
                Fail("no se pudo leer la fuente (¿está conectada la señal o existe el archivo?)", true);
                return;
            }

            // For example "h264 / aac", or "h264 / sin audio" when the source has no audio stream.
            Codecs = (codecs.Value.video ?? "sin video") + " / " + (codecs.Value.audio ?? "sin audio");

            // A codec won't change by trying again, so a refusal blocks instead of retrying.
            var refusal = Incompatible(codecs.Value.video);
            if (refusal is not null)
            {
                Fail(refusal, false);
                return;
            }

            // Stop may have run during the probe, which can take up to 25 seconds.
            if (!_wanted) return;
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    Arguments = Args(video, audio, codecs.Value),
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            process.ErrorDataReceived += (_, e) => OnError(e.Data);
            // Captures this process so OnExited can tell it apart from a later one.
            process.Exited += (_, _) => OnExited(process);
            process.Start();
            process.BeginErrorReadLine();
            _process = process;
            // Stop can run between process.Start and the assignment; checking again after
            // assigning means either Stop finds the process and kills it, or this branch does.
            if (!_wanted)
            {
                _process = null;
                try { process.Kill(true); } catch { }
                return;
            }
            // The earlier failure text is cleared only once the copy is actually running.
            Problem = null;
            _logger.Info($"{_label}: retransmite «{_input.Name}» tal cual ({Codecs}), sin codificar");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Error($"{_label}: no se pudo iniciar la copia de «{_input.Name}»", ex);
            // Any exception, including a YouTube address that could not be resolved, goes down the
            // retry path.
            Fail(ex.Message, true);
        }
    }

    //lo que se lee de verdad; YouTube da el vídeo y el audio por separado
    private (string video, string? audio) Sources()
    {
        if (_input.Kind != Engine.Inputs.InputKind.YouTube)
            return (_input.Source, null);
        var stream = _resolve?.Invoke(_input) ?? throw new InvalidOperationException("YouTube no dio la dirección del video");
        return (stream.Video, stream.Audio);
    }

    private bool IsFile => _input.Kind == Engine.Inputs.InputKind.Video;

    //el único motivo para no copiar: códecs que los destinos no tragan
    private string? Incompatible(string? video)
    {
        // H.264, or a source with no video stream, is always copied.
        if (video is "h264" or null) return null;
        var name = video switch
        {
            "hevc" => "HEVC (H.265)",
            "vp9" => "VP9",
            "av1" => "AV1",
            _ => video.ToUpperInvariant(),
        };
        // Only enabled destinations count, and NDI and radio destinations never block the copy.
        var destinations = _destinations().Where(d => d.Enabled && !d.IsNdi && !d.IsRadio).ToList();
        if (video == "hevc")
        {
            // HEVC is refused only when an enabled RTMP destination exists; other destination
            // kinds let it through.
            var rtmp = destinations.FirstOrDefault(d => d.Kind == "RTMP");
            return rtmp is null ? null : $"Esta señal es {name}: «{rtmp.Name}» por RTMP necesita H.264. Usa la fuente «el programa».";
        }
        // Any other codec, such as VP9, is refused as soon as one counted destination is enabled;
        // with none, the copy goes ahead.
        return destinations.Count > 0 ? $"Esta señal es {name}: los destinos necesitan H.264. Usa la fuente «el programa»." : null;
    }

    private string Args(string video, string? audio, (string? video, string? audio) codecs)
    {
        var a = "-hide_banner -loglevel error -nostats -fflags +genpts ";
        // Files are paced at real time by -re, and -stream_loop -1 repeats them without end when
        // Loop is set.
        if (IsFile) a += (_input.Loop ? "-stream_loop -1 " : "") + "-re ";
        a += $"-i \"{video}\" ";
        // The trailing ? makes each map optional, so a source without audio or without video still
        // starts.
        var map = "-map 0:v:0? -map 0:a:0? ";
        if (audio is not null)
        {
            a += $"-i \"{audio}\" ";
            // With a separate audio address, video must come from input 0 and audio from input 1,
            // and neither map is optional.
            map = "-map 0:v:0 -map 1:a:0 ";
        }
        // A missing, AAC or MP3 audio stream is copied; anything else is re-encoded, e.g. opus at
        // 128 kbps gives "-c:a aac -b:a 128k -ar 48000".
        var copyAudio = codecs.audio is null or "aac" or "mp3";
        var audioChain = copyAudio ? "-c:a copy " : $"-c:a aac -b:a {_audioKbps}k -ar 48000 ";
        //h264 en MP4 trae los cabezales en la descripción: al pasar a Annex B se repiten (dump_extra) y el mezclador enseña los fotogramas
        var bsf = codecs.video is "h264" or "hevc" ? $"-bsf:v {codecs.video}_mp4toannexb,dump_extra=freq=keyframe " : "";
        // resend_headers repeats the MPEG-TS tables, so a reader that joins the bus later still
        // finds them.
        return a + map + "-c:v copy " + bsf + audioChain + "-f mpegts -mpegts_flags +resend_headers \"" + StreamArgs.BusOut(_busPort) + "\"";
    }

    /// <summary>
    /// Captures the codec word after "Video: "; Match stops at the first stream listed.
    /// </summary>
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: (\w+)")]
    private static partial Regex VideoCodec();
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Audio: (\w+)")]
    private static partial Regex AudioCodec();

    //sin ffprobe: un ffmpeg -i sin salida deja los códecs en stderr igual de bien
    private (string? video, string? audio)? Probe(string video, string? audio)
    {
        // Giving no output makes ffmpeg print the input's stream list to stderr and exit.
        var info = $"-hide_banner -i \"{video}\"" + (audio is not null ? $" -i \"{audio}\"" : "");
        using var probe = Process.Start(new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            Arguments = info,
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true,
        })!;
        // Reading stderr before waiting keeps a full pipe from stalling ffmpeg while WaitForExit
        // runs.
        var text = probe.StandardError.ReadToEndAsync();
        if (!probe.WaitForExit(ProbeTimeout))
        {
            try { probe.Kill(true); } catch { }
            return null;
        }
        var stderr = text.Result;
        var v = VideoCodec().Match(stderr);
        var a = AudioCodec().Match(stderr);
        // Null only when neither regex matched; otherwise the side that is missing is null.
        return !v.Success && !a.Success ? null : (v.Success ? v.Groups[1].Value : null, a.Success ? a.Groups[1].Value : null);
    }

    private void OnError(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        _logger.Warn($"[FFmpeg {_label}, tal cual] {line.Trim()}");
    }

    private void OnExited(Process p)
    {
        // Exits of processes that Stop already dropped, or that were replaced, are ignored.
        if (p != _process) return;
        _process = null;
        var code = 0;
        try { code = p.ExitCode; p.Dispose(); } catch { }
        // After Stop, an exit is expected and is not retried.
        if (!_wanted) return;

        //un archivo sin bucle se acaba y punto: no es un fallo que reintentar
        if (IsFile && !_input.Loop && code == 0)
        {
            Blocked = true;
            Problem = "El archivo terminó (la entrada no está en bucle).";
            _logger.Info($"{_label}: «{_input.Name}» terminó");
            Changed?.Invoke();
            return;
        }
        // Any other exit, including one from a live source or a looping file, is retried.
        Fail("la fuente se cortó", true);
    }

    private void Fail(string why, bool retry)
    {
        // why must not be empty; "la fuente se cortó" becomes "La fuente se cortó".
        Problem = char.ToUpper(why[0]) + why[1..];
        Blocked = !retry;
        if (retry)
        {
            _logger.Warn($"{_label}: {why}. Reintento en {RetryDelay.TotalSeconds:0} s.");
            _retry?.Dispose();
            // Armed only while still wanted; Launch disposes the timer when it fires.
            if (_wanted) _retry = new Timer(_ => Launch(), null, RetryDelay, Timeout.InfiniteTimeSpan);
        }
        else _logger.Warn($"{_label}: no arranca. {why}");
        Changed?.Invoke();
    }

    public void Stop()
    {
        _wanted = false;
        _retry?.Dispose();
        _retry = null;
        var p = _process;
        // Clearing the field before killing makes OnExited for this process see a mismatch and do
        // nothing.
        _process = null;
        try { if (p is { HasExited: false }) p.Kill(true); } catch { }
    }

    public void Dispose() => Stop();
}
