using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Video;
using LibVLCSharp.Shared;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Fuente de entrada basada en LibVLC: archivo, cámara DirectShow o flujo de red.
/// </summary>
/// <remarks>
/// Cada reproductor entrega el audio por <c>libvlc_audio_set_callbacks</c> en formato S16N a
/// 48 kHz estéreo, y el vídeo por callbacks sobre un pool de memoria propio. Los cortes mantienen
/// el reproductor anterior como cola mientras entra el nuevo.
/// </remarks>
public sealed partial class VlcInputSource : InputSource
{
    /// <summary>
    /// Several buffers let the decoder fill one while another is shown as the front.
    /// </summary>
    private const int PoolSize = 4;

    private const int MaxNativePixels = 2_112_000;

    private readonly LibVLC _vlc;
    private readonly Func<InputDefinition, ResolvedStream>? _resolve;
    private int _openGeneration;
    private Media? _media;

    // ─── Audio: el de un corte, con su reproductor aparte ──────────────────

    private readonly object _xfSync = new();
    private PlayerSlot? _tail;
    private float[] _tailScratch = Array.Empty<float>();
    private long _xfStartUs = -1;
    private TimedAudioQueue? _spareQueue;
    private bool _xfFadingIn;
    private int _fadeInMs;
    private int _fadeOutMs;

    /// <summary>Ajusta la mezcla de la pista activa, con rampa propia, y recuerda el destino.</summary>
    public void SetTrackGain(float gain, int rampMs)
    {
        var slot = _slot;
        if (slot == null) return;
        gain = Math.Clamp(gain, 0f, 8f);
        // El paso por muestra se calcula una sola vez a partir del salto y de la duración pedidas.
        float span = Math.Abs(gain - slot.CurGain);
        // The step is per stereo frame at 48 kHz. Example: going from 0 to 1 over 100 ms gives 1 /
        // (100 × 48) ≈ 0.000208 per frame. The 1e-7 floor keeps a tiny change from getting step 0,
        // which OnAudioPlay treats as a direct jump.
        slot.GainStep = rampMs <= 0 ? 0f : Math.Max(1e-7f, span / (rampMs * 48f));
        slot.TargetGain = gain;
    }

    /// <summary>Mezcla actual de la pista.</summary>
    public float TrackGain => _slot?.TargetGain ?? 1f;

    /// <summary>Fija la mezcla de golpe, sin rampa.</summary>
    private void PresetGain(float gain)
    {
        gain = Math.Clamp(gain, 0f, 8f);
        _slot.GainStep = 0f;
        _slot.CurGain = gain;
        _slot.TargetGain = gain;
    }

    /// <summary>Hay un corte en marcha.</summary>
    public bool IsCrossfading { get { lock (_xfSync) return _tail != null; } }

    /// <summary>
    /// Abre un medio nuevo con un corte: el reproductor actual pasa a ser la cola del corte con
    /// su propia mezcla y el nuevo entra con su fundido.
    /// </summary>
    public void OpenAndPlayCrossfade(Media media, int fadeOutMs, int fadeInMs, float trackGain = 1f)
    {
        // A cut is only possible for a built-in kind that is already playing; otherwise the swap
        // is direct.
        if (!Kind.IsBuiltIn() || _player.State != VLCState.Playing) { OpenAndPlay(media, trackGain); return; }

        // Un corte encima de otro retira antes la cola del anterior.
        CutTail();

        var p = _slot;       // el reproductor que se jubila: su mezcla, su bolsa y su reloj
        TimedAudioQueue spare;
        lock (_videoSync)
        {
            // Under the video lock, the retiring player keeps the current pool and the source's
            // pool is emptied. The new player's format callback then allocates its own pool, and
            // no frame is shown until that player displays one.
            p.TailPool = _pool;
            // The UV offset is taken from the current pitch and lines, before the new format
            // changes them.
            p.TailUv = _nv12 ? _pitch * _lines : 0;
            p.Tail = true;
            _pool = Array.Empty<IntPtr>();
            _slots = Array.Empty<Slot>();
            _front = -1;
        }
        // El media del jubilado se lo lleva él y se libera al retirarlo.
        p.Media = _media;
        // Two queues alternate: the new player gets the spare one, flushed of old audio, and the
        // retiring player's queue becomes the next spare.
        spare = _spareQueue ?? (_spareQueue = new TimedAudioQueue(ClockUs, 4));
        spare.Flush();
        CreatePlayer(spare);
        PresetGain(trackGain);
        lock (_xfSync)
        {
            _spareQueue = p.Queue;
            _tail = p;
            _fadeInMs = Math.Max(0, fadeInMs);
            _fadeOutMs = Math.Max(0, fadeOutMs);
            // -1 leaves the start of the cut for ReadAudio to set on the first block of new audio.
            _xfStartUs = -1;
            _xfFadingIn = _fadeInMs > 0;
            Audio = spare;
        }
        _media = media;
        ResetWatch();
        State = InputState.Starting;
        _player.Play(media);
    }

    /// <summary>
    /// Retira la cola del corte ya mismo, sin esperar a que termine su fundido.
    /// </summary>
    public void CutTail()
    {
        PlayerSlot? tail;
        lock (_xfSync) { tail = _tail; _tail = null; }
        if (tail != null) RetireTail(tail);
    }

    /// <summary>Anula el corte en curso y su fundido de entrada.</summary>
    private void ResetCrossfade()
    {
        CutTail();
        lock (_xfSync) { _xfStartUs = -1; _xfFadingIn = false; }
    }

    /// <summary>Reproductores abandonados con el decodificador trabado; no se liberan nunca.</summary>
    private static readonly List<PlayerSlot> Abandoned = new();

    /// <summary>
    /// Lee el audio de la pista y, durante un corte, mezcla la cola con rampa coseno y el
    /// destino con rampa seno (potencia constante).
    /// </summary>
    internal override bool ReadAudio(Span<float> dest, long playheadUs)
    {
        PlayerSlot? tail;
        TimedAudioQueue front;
        lock (_xfSync)
        {
            tail = _tail;
            front = Audio!;
            // Sin corte ni fundido de entrada no hay nada que mezclar.
            if (tail == null && !_xfFadingIn) return front.Read(dest, playheadUs);
        }
        int n = dest.Length;
        // n counts interleaved stereo floats, so n / 2 frames at 48 kHz. Example: 1920 floats give
        // 960 frames, which is 20 000 µs.
        long blockUs = n / 2 * 1_000_000L / TimedAudioQueue.SampleRate;

        bool hadFront = front.Read(dest, playheadUs);

        // El inicio del corte se fija con el primer bloque que entrega el destino.
        long xfStart;
        lock (_xfSync)
        {
            // Fade time starts counting only once the new player delivers audio; blocks of silence
            // before that do not use up the fade.
            if (_xfStartUs < 0 && hadFront) _xfStartUs = playheadUs;
            xfStart = _xfStartUs;
        }

        if (xfStart >= 0 && _xfFadingIn && hadFront)
        {
            // Gains are taken at the start and end of the block and ramped linearly between them,
            // so the gain never jumps from one block to the next.
            float s0 = Curve(playheadUs - xfStart, _fadeInMs);
            float s1 = Curve(playheadUs + blockUs - xfStart, _fadeInMs);
            var r0 = (float)Math.Sin(s0 * Math.PI / 2);
            var r1 = (float)Math.Sin(s1 * Math.PI / 2);
            Ramp(dest, dest, r0, r1, add: false);
            // The fade-in ends only when the whole block already starts at full gain.
            if (s0 >= 1f)
            {
                lock (_xfSync) _xfFadingIn = false;
            }
        }
        else if (xfStart >= 0 && _fadeInMs == 0)
        {
            _xfFadingIn = false;
        }

        // Sin corte solo queda el fundido de entrada.
        if (tail == null)
        {
            return hadFront;
        }

        // The scratch buffer only grows and is reused across reads.
        if (_tailScratch.Length < n) _tailScratch = new float[n];
        var tailDest = _tailScratch.AsSpan(0, n);
        bool hadTail = tail.Queue.Read(tailDest, playheadUs);
        float g0 = 1f, g1 = 1f;
        bool finished = false;
        if (xfStart >= 0)
        {
            float t0 = Curve(playheadUs - xfStart, _fadeOutMs);
            float t1 = Curve(playheadUs + blockUs - xfStart, _fadeOutMs);
            // Cosine for the tail and sine for the new source keep the summed power steady. At the
            // midpoint both are about 0.707, and 0.707² + 0.707² = 1.
            g0 = (float)Math.Cos(t0 * Math.PI / 2);
            g1 = (float)Math.Cos(t1 * Math.PI / 2);
            // Retired once the end of this block reaches the end of the fade-out, where the tail
            // gain is 0.
            finished = t1 >= 1f;
        }
        // The tail is added on top of the destination, which was already written or faded above.
        if (hadTail) Ramp(tailDest, dest, g0, g1, add: true);

        // A tail that has ended and has nothing queued is retired even if its fade has not run
        // out.
        if (finished || (tail.Ended && !hadTail))
        {
            // Clears _tail only if it still holds this tail, so a tail installed meanwhile by
            // another cut is not dropped.
            bool mine;
            lock (_xfSync) { mine = ReferenceEquals(_tail, tail); if (mine) _tail = null; }
            if (mine) RetireTail(tail);
        }

        return hadFront || hadTail;
    }

    /// <summary>
    /// Fraction of the fade done, from 0 to 1. Example: 250 ms into a 500 ms fade gives 0.5. A fade
    /// of 0 ms or less counts as complete at once.
    /// </summary>
    private static float Curve(long elapsedUs, int ms)
        => ms <= 0 ? 1f : Math.Clamp(elapsedUs / (ms * 1000f), 0f, 1f);

    /// <summary>Mezcla o escribe el bloque con la rampa lineal hasta el siguiente bloque.</summary>
    private static void Ramp(Span<float> src, Span<float> dest, float gA, float gB, bool add)
    {
        int frames = src.Length / 2;
        // Max(1, …) avoids a division by zero on an empty block.
        float step = (gB - gA) / Math.Max(1, frames);
        float g = gA;
        for (int i = 0; i < src.Length; i += 2)
        {
            if (add) { dest[i] += src[i] * g; dest[i + 1] += src[i + 1] * g; }
            else    { dest[i] = src[i] * g;   dest[i + 1] = src[i + 1] * g; }
            g += step;
        }
    }

    /// <summary>
    /// Retira la cola del corte: la para y la libera en el pool de hilos.
    /// </summary>
    private static void RetireTail(PlayerSlot tail)
    {
        // Se marca antes de pararla para que sus callbacks de audio dejen de escribir.
        tail.Dead = true;
        // Stopping and freeing run on the thread pool, so the audio read that retires a tail never
        // waits on the player's Stop.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { tail.Player.Stop(); } catch { /* ya estaba parado */ }
            // No antes del Stop: el decodificador puede estar escribiendo ahora mismo.
            FreeTailPool(tail);
            if (tail.Dummy != IntPtr.Zero) { Marshal.FreeHGlobal(tail.Dummy); tail.Dummy = IntPtr.Zero; }
            try { tail.Media?.Dispose(); } catch { }
            try { tail.Player.Dispose(); } catch { }
        });
    }

    /// <summary>
    /// Libera la bolsa de fotogramas de la cola del corte.
    /// </summary>
    private static void FreeTailPool(PlayerSlot tail)
    {
        // The exchange lets only one caller get the pool, so RetireTail and the cleanup callback
        // cannot both free the same buffers.
        var pool = Interlocked.Exchange(ref tail.TailPool, Array.Empty<IntPtr>());
        foreach (var ptr in pool) if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
    }

    /// <summary>
    /// Bloqueo de vídeo para la cola del corte: reparte por turno su propia bolsa, o una zona
    /// de descarte si ya no la tiene.
    /// </summary>
    private static IntPtr TailLock(PlayerSlot tail, IntPtr planes)
    {
        var pool = tail.TailPool;
        IntPtr y, u;
        int handle;
        if (pool.Length == 0)
        {
            if (tail.Dummy == IntPtr.Zero)
                tail.Dummy = Marshal.AllocHGlobal(MaxNativePixels * 4 + 64);
            y = u = tail.Dummy;
            // Any non-zero handle works here, because OnVideoDisplay ignores tail players.
            handle = 1;
        }
        else
        {
            // Round robin over the tail's pool. The mask keeps the index non-negative after
            // TailNext wraps past int.MaxValue.
            int i = (tail.TailNext++ & int.MaxValue) % pool.Length;
            y = pool[i];
            u = tail.TailUv > 0 ? y + tail.TailUv : y;   // el mismo cálculo que el de la fuente
            handle = i + 1;
        }
        Marshal.WriteIntPtr(planes, y);
        Marshal.WriteIntPtr(planes, IntPtr.Size, u);
        return handle;
    }

    /// <summary>
    /// Resolución visible a partir de la codificada: la de la pista de vídeo del medio (con su
    /// rotación) si cabe, y si no, la codificada sin el relleno habitual de los codificadores.
    /// </summary>
    private (int Width, int Height) VisibleSize(int codedW, int codedH)
    {
        try
        {
            var track = _media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
            if (track.HasValue)
            {
                uint w = track.Value.Data.Video.Width, h = track.Value.Data.Video.Height;
                var orient = track.Value.Data.Video.Orientation;
                if (orient == VideoOrientation.RightTop || orient == VideoOrientation.RightBottom
                    || orient == VideoOrientation.LeftTop || orient == VideoOrientation.LeftBottom)
                    (w, h) = (h, w);
                // The track size is used only if it fits inside the coded size.
                if (w > 0 && h > 0 && w <= codedW && h <= codedH)
                    return ((int)w, (int)h);
            }
        }
        catch { /* sin datos de vídeo todavía */ }
        // Un 16:9 con relleno de hasta 32 líneas se recorta a su alto visible.
        int h169 = codedW * 9 / 16;
        // Example: 1920×1088 gives 1920 × 9 / 16 = 1080 visible lines, 8 fewer than coded, so the
        // height becomes 1080. The & -2 keeps the height even.
        if (codedH > h169 && codedH - h169 <= 32)
            return (codedW, h169 & -2);
        return (codedW, codedH switch
        {
            544 => 540,
            368 => 360,
            1088 => 1080,
            _ => codedH,
        });
    }

    private unsafe nint OnVideoLock(PlayerSlot slot, nint planes)
    {
        lock (_videoSync)
        {
            if (slot.Tail) return TailLock(slot, planes);

            // A free buffer is preferred. With none free, the one after the front is reused, so
            // the decoder is never held up and the front being shown is not handed out.
            int idx = Array.IndexOf(_slots, Slot.Free);
            if (idx < 0) idx = unchecked(_front + 1) % PoolSize;   // el decodificador nunca espera
            _slots[idx] = Slot.Locked;

            Marshal.WriteIntPtr(planes, _pool[idx]);
            if (_nv12)
                Marshal.WriteIntPtr(planes, IntPtr.Size, _pool[idx] + _pitch * _lines);

            // Handles are the index plus 1, so 0 is never returned; OnVideoDisplay subtracts it
            // back.
            return idx + 1;
        }
    }

    private unsafe void OnVideoDisplay(PlayerSlot slot, nint picture)
    {
        lock (_videoSync)
        {
            if (slot.Tail) return;
            int idx = unchecked((int)picture) - 1;
            // Handles from the discard area or from an old pool are ignored.
            if (idx < 0 || idx >= _slots.Length) return;

            // Only one buffer is Front at a time; the previous one becomes free for the decoder
            // again.
            if (_front >= 0 && _front != idx) _slots[_front] = Slot.Free;
            _slots[idx] = Slot.Front;
            _front = idx;
            _frontTimestampUs = ClockUs();
            // _frameSeq counts displayed frames; the watcher and the NV12 conversion cache depend
            // on it.
            _frameSeq++;
        }

        // Se resuelve fuera del cerrojo del vídeo y una sola vez por apertura.
        if (!_coverChecked)
        {
            _coverChecked = true;
            ThreadPool.QueueUserWorkItem(_ =>
                _isCover = VideoCodec() is Jpeg or Png or Bmp or Gif);
        }

        // El primer cuadro de cada apertura se anota en el registro.
        if (!_firstFrameLogged && Kind is InputKind.Video or InputKind.Stream or InputKind.YouTube)
        {
            _firstFrameLogged = true;
            ThreadPool.QueueUserWorkItem(_ => LogFirstFrame());
        }
    }

    /// <summary>
    /// Copia el fotograma actual al búfer de destino, convirtiendo desde NV12 si hace falta.
    /// </summary>
    public override unsafe bool TryCopyFrame(FrameBuffer dest)
    {
        lock (_videoSync)
        {
            if (_front < 0) return false;

            if (_nv12)
            {
                // A size change replaces the converted frame, and -1 forces the next frame to be
                // converted again.
                if (_converted == null || _converted.Width != dest.Width || _converted.Height != dest.Height)
                {
                    _converted?.Dispose();
                    _converted = new FrameBuffer(dest.Width, dest.Height);
                    _convertedSeq = -1;
                }
                // Each displayed frame is converted only once; repeated copies of the same frame
                // reuse the result.
                if (_convertedSeq != _frameSeq)
                {
                    byte* p = (byte*)_pool[_front];
                    // In NV12 the UV plane starts pitch × lines bytes after the Y plane.
                    _converter.Convert(p, p + _pitch * _lines, _pitch, _frameWidth, _frameHeight, _converted);
                    _convertedSeq = _frameSeq;
                }
                dest.CopyFrom(_converted);
            }
            else if (_frameWidth > dest.Width || _frameHeight > dest.Height)
                FrameOps.ScaleCentered(_pool[_front], _frameWidth, _frameHeight, _frameWidth * 4, dest);
            else
                FrameOps.CopyCentered(_pool[_front], _frameWidth, _frameHeight, _frameWidth * 4, dest);

            dest.TimestampUs = _frontTimestampUs;
            return true;
        }
    }

    /// <summary>
    /// Resolución real del fotograma; el lienzo lo fija el motor y la fuente se centra dentro.
    /// </summary>
    public override (int Width, int Height) SourceSize
    {
        get { lock (_videoSync) return _frameWidth > 0 ? (_frameWidth, _frameHeight) : base.SourceSize; }
    }

    /// <summary>
    /// Sube el fotograma actual desde el pool, en NV12 o en BGRA según lo que entregue el decodificador.
    /// </summary>
    public override unsafe bool UploadFrame(IFrameUploader uploader)
    {
        lock (_videoSync)
        {
            if (_front < 0) return false;
            nint p = _pool[_front];

            if (_nv12)
                uploader.UploadNv12(_frameSeq, p, p + _pitch * _lines, _pitch, _frameWidth, _frameHeight);
            else
                uploader.UploadBgra(_frameSeq, p, _frameWidth * 4, _frameWidth, _frameHeight);
            return true;
        }
    }

    /// <summary>
    /// Renegocia el formato de vídeo: en NV12 basta con volver a convertir; en BGRA se desmonta y
    /// se vuelve a montar la pista de vídeo para que el formato se anuncie de nuevo.
    /// </summary>
    protected override void OnFormatChanged()
    {
        lock (_videoSync)
        {
            if (_nv12)
            {
                _convertedSeq = -1;
                return;
            }
        }

        try
        {
            int track = _player.VideoTrack;
            if (track < 0) return;       // sin pista de vídeo no hay formato que renegociar
            // Turning the track off and on again makes VLC call the format callback once more.
            _player.SetVideoTrack(-1);
            _player.SetVideoTrack(track);
            // Un salto a la posición actual vuelve a pintar un fotograma con la pista nueva.
            if (_player.IsSeekable) _player.Time = _player.Time;
        }
        catch (Exception e)
        {
            EngineLog.Warn("Entrada «" + Name + "»: no se pudo cambiar la resolución en caliente (" + e.Message + ")");
        }
    }

    private unsafe void FreePool()
    {
        foreach (var p in _pool) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        _pool = Array.Empty<IntPtr>();
        _slots = Array.Empty<Slot>();
        _front = -1;
    }

    private void DisposeVideo()
    {
        lock (_videoSync)
        {
            FreePool();
            _converted?.Dispose();
            _converted = null;
        }
    }

    // ─── Vigía: detecta el decodificador de vídeo trabado ──────────────────

    // Segundos sin imagen antes de dar el decodificador por trabado: con audio o sin él, y
    // tras haber dado ya imagen o todavía en el arranque.
    private const int StallAudioSeconds = 3;
    private const int StallSilentSeconds = 5;
    private const int StartAudioSeconds = 6;
    private const int StartSilentSeconds = 15;

    // Códigos FourCC de VLC de las imágenes fijas (portadas).
    private const uint Jpeg = 1734701162u;
    private const uint Png = 543649392u;
    private const uint Bmp = 544238946u;
    private const uint Gif = 543582567u;

    private Timer? _watchTimer;
    private long _audioBlocks;
    private long _seqAtOpen;
    private int _stalledSeconds;
    private volatile bool _stallHandled;
    private volatile bool _rescued;
    private long _watchAudio = -1;
    private long _watchSeq = -1;

    // Evita que dos pasadas del vigía se solapen.
    private int _watching;

    private volatile bool _firstFrameLogged;

    // Se resuelve una vez por apertura y fuera del cerrojo del vídeo.
    private volatile bool _coverChecked;
    private volatile bool _isCover;

    private void StartWatch()
    {
        _watchTimer = new Timer(_ => Watch(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void StopWatch()
    {
        _watchTimer?.Dispose();
        _watchTimer = null;
    }

    private void ResetWatch()
    {
        // hadFrames in the watcher compares against this value, so it only counts frames since the
        // current open.
        _seqAtOpen = Interlocked.Read(ref _frameSeq);
        _stalledSeconds = 0;
        _stallHandled = false;
        _rescued = false;
        _firstFrameLogged = false;
        _coverChecked = false;
        _isCover = false;
    }

    public override bool IsCoverArt => _isCover;

    private void LogFirstFrame()
    {
        try
        {
            string codec = FourCC(VideoCodec());
            float fps = 0f;
            try { fps = _player.Fps; } catch { }
            EngineLog.Info($"Entrada «{Name}»: primer cuadro {_frameWidth}x{_frameHeight} {(_nv12 ? "NV12" : "BGRA")}, {codec}"
                + (fps > 0f ? $" {fps:0.##} cps" : "") + ", " + Decoder(codec));
        }
        catch (Exception e)
        {
            EngineLog.Warn("Entrada «" + Name + "»: primer cuadro: " + e.Message);
        }
    }

    private static string FourCC(uint? codec)
    {
        // Bytes are read lowest first; Trim removes the padding spaces.
        if (codec is not uint c) return "?";
        return new string(new[]
        {
            (char)(c & 0xFF), (char)((c >> 8) & 0xFF), (char)((c >> 16) & 0xFF), (char)(c >> 24),
        }).Trim();
    }

    private static string Decoder(string fourcc)
    {
        if (HardwareDecode.HevcOnProcessor && fourcc == "hevc") return "procesador";
        return EngineTuning.HardwareDecoding == "none" ? "procesador" : "placa";
    }

    private void Watch()
    {
        // The exchange skips a tick while the previous one is still running.
        if (Interlocked.Exchange(ref _watching, 1) == 1) return;
        try { WatchOnce(); }
        catch (Exception e) { EngineLog.Warn("Entrada «" + Name + "»: vigía de la imagen: " + e.Message); }
        finally { Volatile.Write(ref _watching, 0); }
    }

    private void WatchOnce()
    {
        long audio = Interlocked.Read(ref _audioBlocks);
        long seq = Interlocked.Read(ref _frameSeq);
        bool audioMoving = audio != _watchAudio;
        bool videoMoving = seq != _watchSeq;
        _watchAudio = audio;
        _watchSeq = seq;

        // A stall means no new frame since the last tick, not already handled and not a still
        // image. It also needs either audio still arriving or a Starting or Live state.
        bool stalled = !videoMoving && !_stallHandled && Kind != InputKind.Image
            && (audioMoving || State is InputState.Starting or InputState.Live);
        if (!stalled) { _stalledSeconds = 0; return; }

        bool hadFrames = seq != _seqAtOpen;
        // Example: audio moving and no frame since the open gives a limit of StartAudioSeconds
        // ticks, one per second.
        int limit = audioMoving
            ? (hadFrames ? StallAudioSeconds : StartAudioSeconds)
            : (hadFrames ? StallSilentSeconds : StartSilentSeconds);
        if (++_stalledSeconds < limit) return;
        // A player that is not in the Playing state restarts the count instead of being treated as
        // stalled.
        if (_player.State != VLCState.Playing) { _stalledSeconds = 0; return; }

        // Marked before any decision, so each open reports at most one stall until ResetWatch
        // clears the mark.
        _stallHandled = true;
        var codec = VideoCodec();
        // Audio con portada o sin códec de vídeo conocido: no hay imagen que esperar.
        if (audioMoving && codec is null or Jpeg or Png or Bmp or Gif) return;

        string what = audioMoving
            ? $"la imagen no avanza hace {_stalledSeconds} s y el audio sigue"
            : $"ni imagen ni audio hace {_stalledSeconds} s";
        var (width, height) = SourceSize;
        string fourcc = FourCC(codec);
        bool onCard = EngineTuning.HardwareDecoding != "none"
            && !(HardwareDecode.HevcOnProcessor && fourcc == "hevc")
            && !HardwareDecode.IsBroken(codec);
        what += $" [{fourcc} {width}x{height}, {(onCard ? "placa" : "procesador")}]";

        string? mrl = _media?.Mrl;
        // File rescue applies only to Video and Aux inputs opened from a file: MRL.
        bool localFile = mrl != null && mrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Kind is InputKind.Video or InputKind.Aux;
        bool network = Kind is InputKind.Stream or InputKind.YouTube;
        // A live rescue only helps when decoding on the card, since the reopen then decodes on the
        // processor.
        bool liveRescue = network && audioMoving && onCard;

        // After one rescue, or when no rescue applies, the stall is only logged. A network input
        // whose audio still flows is reconnected instead.
        if (!(localFile || liveRescue) || _rescued)
        {
            EngineLog.Warn($"Entrada «{Name}»: {what} (decodificador de video trabado)");
            if (network && audioMoving && (_rescued || HardwareDecode.IsBroken(codec)))
                ScheduleReconnect();
            return;
        }

        if (localFile) Rescue(mrl!, what, audioMoving ? codec : null);
        else RescueLive(what, codec);
    }

    /// <summary>Abandona el reproductor trabado de una señal en directo y la reabre en uno nuevo.</summary>
    private void RescueLive(string what, uint? codec)
    {
        if (!_wantRunning) return;
        // _reopening is shared with the reconnect timer, so a rescue and a reconnect never reopen
        // at the same time.
        if (Interlocked.CompareExchange(ref _reopening, 1, 0) != 0) return;
        try
        {
            if (codec is uint c) HardwareDecode.MarkBroken(c);
            // La consulta del enlace puede llevar la contraseña del flujo: no va al registro.
            string? source = Definition.Source?.Split('?')[0];
            EngineLog.Error($"Entrada «{Name}»: {what} en {source}: decodificador de video trabado. "
                + "Se deja ese reproductor y la señal se vuelve a abrir en uno nuevo, decodificando con el procesador", null);
            CancelReconnect();
            AbandonPlayer();
            Reopen();
            // _rescued is set only after Reopen, because Reopen runs OpenAndPlay, whose ResetWatch
            // clears it again; set earlier, the flag would be lost.
            _rescued = true;
        }
        catch (Exception e) { OnFailed(e.Message); }
        finally { Volatile.Write(ref _reopening, 0); }
    }

    /// <summary>Abandona el reproductor trabado de un archivo y sigue la pista en uno nuevo, sin decodificación por hardware.</summary>
    private void Rescue(string mrl, string what, uint? codec)
    {
        if (codec is uint c && EngineTuning.HardwareDecoding != "none") HardwareDecode.MarkBroken(c);

        long timeMs = 0;
        // Player time is in ms and may throw; a failure restarts from 0.
        try { timeMs = Math.Max(0L, _player.Time); } catch { }

        string path = Uri.TryCreate(mrl, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : mrl;
        EngineLog.Error($"Entrada «{Name}»: {what} en {Path.GetFileName(path)} (segundo {timeMs / 1000}): "
            + "decodificador de video trabado. Se deja ese reproductor y la pista sigue en uno nuevo, decodificando con el procesador", null);

        // Read before AbandonPlayer, because the new player starts at its own gain.
        float gain = TrackGain;
        AbandonPlayer();
        var m = new Media(_vlc, mrl, FromType.FromLocation);
        m.AddOption(":file-caching=" + EngineTuning.FileCachingMs);
        m.AddOption(":avcodec-hw=none");
        // Seconds with an invariant decimal point. Example: 12345 ms becomes "12.345".
        if (timeMs > 0) m.AddOption(":start-time=" + (timeMs / 1000d).ToString(CultureInfo.InvariantCulture));
        if (Kind == InputKind.Video && Definition.Loop) m.AddOption(":input-repeat=65535");
        if (Kind == InputKind.Aux) m.AddOption(":no-video");
        OpenAndPlay(m, gain);
        // Set after OpenAndPlay for the same reason: ResetWatch inside it clears _rescued, so a
        // second stall on this file is only logged.
        _rescued = true;
    }

    private uint? VideoCodec()
    {
        try
        {
            foreach (var t in _media?.Tracks ?? Array.Empty<MediaTrack>())
                if (t.TrackType == TrackType.Video) return t.Codec;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Recibe el PCM S16N de VLC, lo pasa a float con la mezcla de la pista (con rampa si hay
    /// un cambio pendiente) y lo encola.
    /// </summary>
    private void OnAudioPlay(PlayerSlot slot, nint samples, uint count, long pts)
    {
        // count is in frames; stereo doubles it. Example: 1024 frames give 2048 samples.
        int floats = (int)count * 2;
        // The buffers only grow and are reused for later blocks.
        if (slot.Pcm.Length < floats)
        {
            slot.Pcm = new short[floats];
            slot.Floats = new float[floats];
        }
        Marshal.Copy(samples, slot.Pcm, 0, floats);
        var pcm = slot.Pcm;
        var f32 = slot.Floats;
        float target = slot.TargetGain;      // destino: lo escribe el motor con la mezcla
        float gain = slot.CurGain;           // vigente: solo este hilo lo toca
        if (gain == target)
        {
            // Dividing by 32768 maps 16-bit samples into the range -1 to 1.
            float k = 1f / 32768 * gain;
            for (int i = 0; i < floats; i++) f32[i] = pcm[i] * k;
        }
        else
        {
            float step = slot.GainStep;
            // With step 0 the whole difference is covered on the first frame.
            if (step <= 0f) step = Math.Abs(target - gain);      // cambio sin paso: salto directo
            // Both channels of a frame share the same gain.
            for (int i = 0; i < floats; i += 2)
            {
                if (gain < target) gain = Math.Min(target, gain + step);
                else if (gain > target) gain = Math.Max(target, gain - step);
                f32[i] = pcm[i] * (1f / 32768) * gain;
                if (i + 1 < floats) f32[i + 1] = pcm[i + 1] * (1f / 32768) * gain;
            }
            slot.CurGain = gain;
        }
        slot.Queue.Enqueue(pts, new ReadOnlySpan<float>(f32, 0, floats));
        // Audio from a tail does not count as movement for the watcher.
        if (!slot.Tail) Interlocked.Increment(ref _audioBlocks);
    }

    private readonly object _videoSync = new();
    private IntPtr[] _pool = Array.Empty<IntPtr>();
    private Slot[] _slots = Array.Empty<Slot>();
    private int _front = -1;
    private long _frontTimestampUs;
    private long _frameSeq;
    private readonly Nv12Converter _converter = new();
    private long _convertedSeq = -1;

    // NV12 si el decodificador lo acepta tal cual; si no, BGRA.
    private bool _nv12;
    private int _frameWidth, _frameHeight;
    private int _pitch;     // fila de la fuente; con NV12 manda sobre frameWidth
    private int _lines;     // en NV12, inicio del plano UV
    private FrameBuffer? _converted;
    private int _poolBytes;

    private static readonly byte[] Rv32 = System.Text.Encoding.ASCII.GetBytes("RV32");
    private static readonly byte[] Nv12 = System.Text.Encoding.ASCII.GetBytes("NV12");

    public VlcInputSource(LibVLC vlc, InputDefinition definition, VideoFormat format,
        Func<InputDefinition, ResolvedStream>? resolve = null)
        : base(definition, format, () => vlc.Clock)
    {
        _vlc = vlc;
        _resolve = resolve;
        CreatePlayer();
        if (Kind != InputKind.Aux) StartWatch();
    }

    public override bool HasAudio => Kind is not (InputKind.Image or InputKind.Color);
    public override bool HasVideo => Kind is not InputKind.Aux;

    public override PlayPosition Position
    {
        get
        {
            if (Kind == InputKind.Image || State != InputState.Live) return PlayPosition.None;
            try
            {
                long dur = _player.Length;
                // Sin duración o en directo se trata como señal continua.
                if (Kind == InputKind.Camera || dur <= 0 || _isLive) return new PlayPosition(0, 0, true);
                // The clamp keeps the reported time within 0 and the duration.
                long time = _player.Time;                              // puede exceder la duración leída
                return new PlayPosition(Math.Clamp(time, 0L, dur), dur, false);
            }
            catch { return PlayPosition.None; }
        }
    }

    public override void Start()
    {
        _wantRunning = true;
        // Cualquier reintento pendiente se cancela antes de abrir.
        CancelReconnect();

        if (Kind.IsBuiltIn())
        {
            return;
        }

        if (Kind == InputKind.YouTube) { OpenYouTube(); return; }

        try { OpenAndPlay(CreateMedia()); }
        catch (Exception e) { OnFailed(e.Message); }
    }

    public override void Stop()
    {
        _wantRunning = false;
        // Deja sin efecto cualquier apertura a medias.
        Interlocked.Increment(ref _openGeneration);
        CancelReconnect();
        CutTail();
        try { _player.Stop(); } catch { }
        Audio!.Flush();
        State = InputState.Stopped;
    }

    /// <summary>
    /// Abre y reproduce un medio sin transición, liberando el anterior.
    /// </summary>
    public void OpenAndPlay(Media media, float trackGain = 1f)
    {
        ResetCrossfade();      // un intercambio directo no es un corte
        var previous = _media;

        var s = _player.State;
        // Only a player that has done something is stopped.
        if (s != VLCState.NothingSpecial && s != VLCState.Stopped)
            _player.Stop();

        _media = media;
        Audio!.Flush();
        ResetWatch();
        PresetGain(trackGain);
        State = InputState.Starting;

        _player.Play(media);

        // The previous media is disposed only after the new one has started playing.
        previous?.Dispose();
    }

    /// <summary>
    /// Crea el medio de un flujo de red. En SRT, los ajustes de la consulta del enlace
    /// (streamid, latency, passphrase) pasan a opciones del medio.
    /// </summary>
    private Media OpenStreamMedia(string source)
    {
        int qm = source.IndexOf('?');
        if (qm < 0 || !source.StartsWith("srt://", StringComparison.OrdinalIgnoreCase))
            return new Media(_vlc, source, FromType.FromLocation);

        var query = source.Substring(qm + 1);

        var m = new Media(_vlc, source.Substring(0, qm), FromType.FromLocation);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Pairs with no key before '=' are skipped.
            if (eq <= 0) continue;
            var k = pair.Substring(0, eq).ToLowerInvariant();
            var v = Uri.UnescapeDataString(pair.Substring(eq + 1));
            // Only these three keys become media options; the rest of the query is dropped.
            if (k is "streamid" or "latency" or "passphrase") m.AddOption(":" + k + "=" + v);
        }
        return m;
    }

    private Media CreateMedia()
    {
        var d = Definition;
        switch (Kind)
        {
            case InputKind.Camera:
            {
                var m = new Media(_vlc, "dshow://", FromType.FromLocation);
                m.AddOption(":dshow-vdev=" + d.Source);
                m.AddOption(":dshow-adev=" + (string.IsNullOrWhiteSpace(d.AudioDevice) ? "none" : d.AudioDevice));
                m.AddOption(":live-caching=" + EngineTuning.LiveCachingMs);
                return m;
            }
            case InputKind.Stream:
            {
                var m = OpenStreamMedia(d.Source);
                // Without a per-input value, the network cache is at least 1500 ms.
                int cache = d.NetworkCachingMs > 0 ? d.NetworkCachingMs : Math.Max(EngineTuning.NetworkCachingMs, 1500);
                m.AddOption(":network-caching=" + cache);
                HardwareDecode.Apply(m, false, VideoCodec());
                return m;
            }
            case InputKind.Image:
            {
                // image-duration=-1: la imagen no caduca nunca.
                var m = new Media(_vlc, d.Source, FromType.FromPath);
                m.AddOption(":image-duration=-1");
                return m;
            }
            default:
            {
                var m = new Media(_vlc, d.Source, FromType.FromPath);
                m.AddOption(":file-caching=" + EngineTuning.FileCachingMs);
                HardwareDecode.Apply(m, true, null);
                if (d.Loop) m.AddOption(":input-repeat=65535");
                return m;
            }
        }
    }

    private void OpenYouTube()
    {
        State = InputState.Starting;
        // Each open takes a new generation; a result resolved for an older one is discarded.
        int generation = Interlocked.Increment(ref _openGeneration);
        // La extracción puede costar varios segundos.
        _ = Task.Run(() =>
        {
            ResolvedStream? r = null;
            string? failure = null;
            try { r = _resolve?.Invoke(Definition); }
            catch (Exception e) { failure = e.Message; }

            // Skipped if Stop or a newer open ran while the link was being resolved.
            if (!_wantRunning || generation != Volatile.Read(ref _openGeneration))
                return;

            if (r == null) { OnFailed(failure ?? "no se pudo leer el enlace de YouTube"); return; }

            _isLive = r.IsLive;
            var m = new Media(_vlc, r.Video, FromType.FromLocation);
            // At least 4000 ms of cache for a live link and 2000 ms otherwise.
            m.AddOption(":network-caching=" + Math.Max(EngineTuning.NetworkCachingMs, r.IsLive ? 4000 : 2000));
            HardwareDecode.Apply(m, false, VideoCodec());
            if (r.Audio != null) m.AddOption(":input-slave=" + r.Audio);
            // Un directo no se repite.
            if (!r.IsLive && Definition.Loop) m.AddOption(":input-repeat=65535");

            try { OpenAndPlay(m, trackGain: 1f); }
            catch (Exception e) { OnFailed(e.Message); }
        });
    }

    private void OnFailed(string reason)
    {
        Fail(Name + ": " + reason);
        EngineLog.Warn("Entrada «" + Name + "»: " + reason);
        ScheduleReconnect();
    }

    private void OnEnded()
    {
        State = InputState.Ended;
        // En directo, un corte de la red es un cierre como otro cualquiera: se vuelve a abrir solo.
        if (Kind == InputKind.Camera || Kind == InputKind.Stream || (Kind == InputKind.YouTube && _isLive))
            ScheduleReconnect();
    }

    /// <summary>
    /// Vuelve a abrir una cámara o un flujo al caer, con espera entre intentos y sin dos
    /// reaperturas a la vez.
    /// </summary>
    private void ScheduleReconnect()
    {
        // Only cameras, streams and YouTube inputs are reconnected, and only while the input
        // should be running.
        if (!_wantRunning || (Kind != InputKind.Camera && Kind != InputKind.Stream && Kind != InputKind.YouTube)) return;
        CancelReconnect();
        _reconnectTimer = new Timer(_ =>
        {
            if (!_wantRunning) return;
            if (Interlocked.CompareExchange(ref _reopening, 1, 0) != 0) return;
            EngineLog.Info("Entrada «" + Name + "»: reintentando conexión");
            // The old player is stopped before the media is reopened.
            try { _player.Stop(); Reopen(); }
            catch (Exception e) { OnFailed(e.Message); }
            finally { Volatile.Write(ref _reopening, 0); }
        }, null, Kind == InputKind.YouTube ? YouTubeRetryDelay : ReconnectDelay, Timeout.InfiniteTimeSpan);
    }

    private void Reopen()
    {
        if (Kind == InputKind.YouTube) { OpenYouTube(); return; }
        OpenAndPlay(CreateMedia());
    }

    // Espera entre intentos de reabrir; los enlaces de YouTube se vuelven a resolver con más calma.
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan YouTubeRetryDelay = TimeSpan.FromSeconds(20);

    private void CancelReconnect()
    {
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    private System.Threading.Timer? _reconnectTimer;

    private volatile bool _wantRunning;
    private volatile bool _isLive;
    private int _reopening;

    public override void Dispose()
    {
        Stop();
        StopWatch();
        _player.Dispose();
        _media?.Dispose();
        _media = null;
        DisposeVideo();
    }

    public event EventHandler? PlayerPlaying;
    public event EventHandler? PlayerPaused;
    public event EventHandler? PlayerStopped;
    public event EventHandler? PlayerEndReached;
    public event EventHandler? PlayerError;

    public MediaPlayer Player => _player;
    private PlayerSlot _slot = null!;
    private MediaPlayer _player = null!;

    private sealed class PlayerSlot
    {
        public required MediaPlayer Player;
        public MediaPlayer.LibVLCVideoFormatCb? Format;
        public MediaPlayer.LibVLCVideoCleanupCb? Cleanup;
        public MediaPlayer.LibVLCVideoLockCb? Lock;
        public MediaPlayer.LibVLCVideoDisplayCb? Display;
        public MediaPlayer.LibVLCAudioPlayCb? Play;
        public MediaPlayer.LibVLCAudioPauseCb? Pause;
        public MediaPlayer.LibVLCAudioResumeCb? Resume;
        public MediaPlayer.LibVLCAudioFlushCb? Flush;
        public MediaPlayer.LibVLCAudioDrainCb? Drain;
        public TimedAudioQueue Queue = null!;
        /// <summary>
        /// These flags are read on VLC's threads, so they are volatile.
        /// </summary>
        public volatile bool Tail, Dead, Ended, Abandoned;
        public volatile float TargetGain = 1f;
        public volatile float GainStep;
        /// <summary>
        /// CurGain is written only by the audio callback.
        /// </summary>
        public float CurGain = 1f;
        public short[] Pcm = Array.Empty<short>();
        public float[] Floats = Array.Empty<float>();
        public nint[] TailPool = Array.Empty<nint>();
        public int TailUv, TailNext;
        public IntPtr Dummy;
        public Media? Media;   // el del corte, que tiene que liberarse al retirarlo
    }

    /// <summary>
    /// Each pool buffer is free, held by the decoder, or the front frame being shown.
    /// </summary>
    private enum Slot : byte
    {
        Free = 0,
        Locked = 1,
        Front = 2,
    }

    private void CreatePlayer(TimedAudioQueue? queue = null)
    {
        // Without a queue, the player feeds the source's own audio queue.
        var p = new PlayerSlot { Player = new MediaPlayer(_vlc), Queue = queue ?? Audio! };
        var mp = p.Player;

        // Los delegados se guardan en el slot para que no los recoja el recolector mientras
        // VLC los tenga.
        p.Format = new MediaPlayer.LibVLCVideoFormatCb((ref IntPtr o, IntPtr chroma, ref uint w, ref uint h, ref uint pitches, ref uint lines) =>
            p.Abandoned || p.Tail ? 0 : OnVideoFormat(p, ref o, chroma, ref w, ref h, ref pitches, ref lines));
        p.Cleanup = new MediaPlayer.LibVLCVideoCleanupCb((ref IntPtr _) => { if (!p.Abandoned) OnVideoCleanup(p); });
        p.Lock = new MediaPlayer.LibVLCVideoLockCb((_, planes) => p.Abandoned ? DummyLock(p, planes) : OnVideoLock(p, planes));
        p.Display = new MediaPlayer.LibVLCVideoDisplayCb((_, picture) => { if (!p.Abandoned) OnVideoDisplay(p, picture); });
        mp.SetVideoFormatCallbacks(p.Format, p.Cleanup);
        mp.SetVideoCallbacks(p.Lock, null, p.Display);

        p.Play = new MediaPlayer.LibVLCAudioPlayCb((_, samples, count, pts) =>
        { if (!p.Abandoned && !p.Dead) OnAudioPlay(p, samples, count, pts); });
        p.Pause = new MediaPlayer.LibVLCAudioPauseCb((_, _) => { if (!p.Abandoned && !p.Dead) p.Queue.Pause(); });
        p.Resume = new MediaPlayer.LibVLCAudioResumeCb((_, _) => { if (!p.Abandoned && !p.Dead) p.Queue.Resume(); });
        p.Flush = new MediaPlayer.LibVLCAudioFlushCb((_, _) => { if (!p.Abandoned && !p.Dead) p.Queue.Flush(); });
        p.Drain = new MediaPlayer.LibVLCAudioDrainCb(_ => { });

        // 48 kHz stereo is what the 48 samples per ms in SetTrackGain and the
        // TimedAudioQueue.SampleRate in ReadAudio assume.
        mp.SetAudioFormat("S16N", 48000, 2);
        mp.SetAudioCallbacks(p.Play, p.Pause, p.Resume, p.Flush, p.Drain);

        mp.Playing  += (_, _) => { if (!p.Abandoned && !p.Tail) { LastError = null; State = InputState.Live; PlayerPlaying?.Invoke(this, EventArgs.Empty); } };
        mp.Paused   += (_, _) => { if (!p.Abandoned && !p.Tail) PlayerPaused?.Invoke(this, EventArgs.Empty); };
        mp.EncounteredError += (_, _) => { if (p.Abandoned || p.Tail) { p.Ended = true; return; } OnFailed("no se pudo abrir o se perdió la señal"); PlayerError?.Invoke(this, EventArgs.Empty); };
        // A tail that ends only sets Ended; ReadAudio retires it once its queue has drained.
        mp.EndReached += (_, _) => { if (p.Tail) { p.Ended = true; return; } if (!p.Abandoned && !p.Tail) { OnEnded(); PlayerEndReached?.Invoke(this, EventArgs.Empty); } };
        mp.Stopped  += (_, _) => { if (!p.Abandoned && !p.Tail) { if (State is InputState.Live or InputState.Starting) State = InputState.Stopped; PlayerStopped?.Invoke(this, EventArgs.Empty); } };

        _slot = p; _player = mp;
    }

    /// <summary>
    /// Abandona el reproductor actual sin liberarlo: sus callbacks de vídeo pasan a escribir en
    /// una zona de descarte y se crea uno nuevo con la misma cola de audio.
    /// </summary>
    private void AbandonPlayer()
    {
        var old = _slot;
        lock (_videoSync)
        {
            // Both planes of an abandoned player point here, so the area is sized to the last
            // pool, with at least 64 bytes plus a margin.
            old.Dummy = Marshal.AllocHGlobal(Math.Max(_poolBytes, 64) + 64);
            // La marca va en el mismo cerrojo que suelta la bolsa.
            old.Abandoned = true;
            FreePool();
        }
        // The static list keeps the slot and its delegates reachable for as long as the process
        // runs.
        lock (Abandoned) Abandoned.Add(old);
        // The new player shares the old queue, so queued audio carries on.
        CreatePlayer(old.Queue);
    }

    /// <summary>
    /// Bloqueo de vídeo de un reproductor abandonado: siempre la zona de descarte.
    /// </summary>
    private unsafe nint DummyLock(PlayerSlot slot, nint planes)
    {
        Marshal.WriteIntPtr(planes, slot.Dummy);
        Marshal.WriteIntPtr(planes, IntPtr.Size, slot.Dummy);
        return 1;
    }

    private void OnVideoCleanup(PlayerSlot slot)
    {
        lock (_videoSync)
        {
            // A tail frees only its own pool; the source's pool belongs to the current player.
            if (slot.Tail) FreeTailPool(slot);
            else FreePool();
        }
    }
}
