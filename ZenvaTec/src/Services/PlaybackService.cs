using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using NAudio.CoreAudioApi;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;

namespace ZenvaTec.Services
{
    /// <summary>
    /// La reproducción de Playlist no posee un <c>MediaPlayer</c> propio: es la entrada
    /// <c>automation</c> del <see cref="MixEngine"/>, y su sonido se suma al máster junto con el
    /// resto de entradas. Las rampas de volumen son una curva de fader sobre esa entrada.
    /// </summary>
    public class PlaybackService : IDisposable
    {
        /// <summary>
        /// El motor identifica cada entrada por este <see cref="Guid"/>.
        /// </summary>
        public static readonly Guid AutomationInputId = new("0A170000-0000-4000-8000-000000000001");

        /// <summary>
        /// Ventana de fundido armada pero sin consumir: la comprueba y la retira <see cref="Play"/>
        /// cuando arranca la pista siguiente.
        /// </summary>
        private sealed class Armed
        {
            public (int FadeOutMs, int FadeInMs) Value;
        }

        private readonly LoggingService _logger;
        private readonly MixEngine _engine;
        private Armed? _armed;

        public event EventHandler? EndReached;
        public event EventHandler? PlaybackStarted;
        public event EventHandler? PlaybackStopped;
        public event EventHandler? PlaybackPaused;
        public event EventHandler<string>? PlaybackError;

        /// <summary>
        /// Último volumen fijado desde la superficie (0-100).
        /// </summary>
        private int _lastSliderVolume = 80;

        public PlaybackService(MixEngine engine, LoggingService logger)
        {
            _engine = engine;
            _logger = logger;

            Automation = new VlcInputSource(engine.Vlc,
                new InputDefinition
                {
                    Id = AutomationInputId,
                    Name = "PLAYLIST",
                    Kind = InputKind.Automation,
                    AudioFollowsVideo = true
                }, engine.Format);
            engine.AttachInput(Automation);

            // El aviso de fin llega desde el hilo de VLC, así que se cede el hilo antes de que
            // los suscriptores arranquen la pista siguiente.
            var input = Automation;
            input.PlayerEndReached += (s, e) =>
                ThreadPool.QueueUserWorkItem(_ => EndReached?.Invoke(this, EventArgs.Empty));
            input.PlayerPlaying += (s, e) => PlaybackStarted?.Invoke(this, EventArgs.Empty);
            input.PlayerPaused += (s, e) => PlaybackPaused?.Invoke(this, EventArgs.Empty);
            input.PlayerStopped += (s, e) => PlaybackStopped?.Invoke(this, EventArgs.Empty);
            input.PlayerError += (s, e) =>
            {
                // Streams are logged with their full location, local files only by name.
                _logger.Error($"El reproductor de la Playlist no pudo reproducir «{(CurrentFile is not null && !CurrentFile.Contains("://") ? Path.GetFileName(CurrentFile) : CurrentFile ?? "?")}» ({Path.GetExtension(CurrentFile ?? "")})");
                ThreadPool.QueueUserWorkItem(_ => PlaybackError?.Invoke(this, "Error del reproductor"));
            };
        }

        /// <summary>
        /// Normalización de pista: se pregunta una vez por pista local, al arrancarla;
        /// null cuando no se quiere.
        /// </summary>
        public Func<string, float>? TrackGain { get; set; }

        /// <summary>
        /// Cambia la ganancia de pista de la entrada con una rampa de <paramref name="rampMs"/>.
        /// </summary>
        public void SetTrackGain(float gain, int rampMs) => Automation.SetTrackGain(gain, rampMs);

        /// <summary>La entrada de automatización (audio y vídeo).</summary>
        public VlcInputSource Automation { get; }

        private MediaPlayer Player => Automation.Player;

        /// <param name="startMs">
        /// Desde dónde empezar, en milisegundos.
        /// </param>
        public bool Play(string filePath, long startMs = 0)
        {
            try
            {
                // The lead silence is used only when starting at zero, so an explicit resume
                // position always wins. A null provider or a result of zero or less skips nothing.
                if (startMs == 0 && LeadSilence?.Invoke(filePath) is > 0 and var lead)
                {
                    startMs = lead;
                    _logger.Info($"Silencio inicial saltado: {lead} ms");
                }

                bool isUri = filePath.Contains("://");
                var media = new Media(_engine.Vlc, filePath,
                    isUri ? FromType.FromLocation : FromType.FromPath);
                media.AddOption($":file-caching={EngineTuning.FileCachingMs}");

                HardwareDecode.Apply(media, !isUri);

                // The invariant culture keeps a point as the decimal separator, so 1500 ms becomes
                // ":start-time=1.5".
                if (startMs > 0) media.AddOption(":start-time=" + (startMs / 1000.0).ToString(CultureInfo.InvariantCulture));

                // Sin ajuste en streams: ni se conoce su volumen ni suele ser material de programa.
                float gain = 1f;
                // The gain provider is asked once per Play, and only for local files. If it
                // throws, the gain stays at 1.
                if (!isUri && TrackGain is { } getGain)
                {
                    try { gain = getGain(filePath); }
                    catch (Exception ex) { _logger.Debug("Normalizar: " + ex.Message); }
                }

                // La ventana del auto-DJ: si hay una armada y la pista actual suena, se cruza;
                // si no, la pista arranca directamente.
                var armed = Interlocked.Exchange(ref _armed, null);
                // The armed window is taken out before this check, so one armed while nothing
                // plays, or before a stream, is dropped rather than kept for a later Play. A
                // crossfade happens only into a local file while the current track is still
                // playing.
                if (armed is not null && !isUri && Automation.Player.IsPlaying)
                {
                    Automation.OpenAndPlayCrossfade(media, armed.Value.FadeOutMs, armed.Value.FadeInMs, gain);
                    _logger.Info($"Crossfade: Fade out {armed.Value.FadeOutMs / 1000.0:0.#} s, Fade in {armed.Value.FadeInMs / 1000.0:0.#} s");
                }
                else Automation.OpenAndPlay(media, gain);

                // This is set only after the open succeeded. After an exception it still names the
                // previous file, and the error log above reads it.
                CurrentFile = filePath;
                // Whole seconds only: 2500 ms is logged as "2 s".
                _logger.Info(startMs > 0
                    ? $"Reproduciendo desde {startMs / 1000} s: {filePath}"
                    : "Reproduciendo: " + filePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error al reproducir " + filePath, ex);
                // Unlike the player error above, this one is raised on the caller's thread.
                PlaybackError?.Invoke(this, ex.Message);
                return false;
            }
        }

        public void Pause()
        {
            Automation.CutTail();
            if (Player.CanPause) Player.SetPause(true);
        }

        public void Resume()
        {
            Player.SetPause(false);
        }

        public void Stop()
        {
            // Una ventana de fundido sin gastar no debe aplicarse al arranque siguiente.
            DisarmCrossfade();
            Automation.CutTail();

            try { Player.Stop(); }
            catch (Exception ex) { _logger.Debug("Stop: " + ex.Message); }

            // La cola del medio parado ya no suena más, así que la salida se vacía.
            Automation.Audio.Flush();
        }

        /// <summary>
        /// Cuántos milisegundos de silencio al principio saltarse (0 si ninguno).
        /// Lo provee la aplicación.
        /// </summary>
        public Func<string, long>? LeadSilence { get; set; }

        public string? CurrentFile { get; private set; }

        /// <summary>
        /// Arma la ventana del auto-DJ para el siguiente cruce; se gasta en el
        /// <see cref="Play"/> que la use.
        /// </summary>
        public void ArmCrossfade(int fadeOutMs, int fadeInMs) =>
            Volatile.Write(ref _armed, new Armed { Value = (fadeOutMs, fadeInMs) });

        /// <summary>Desarma una ventana que no llegó a gastarse. True si había una puesta.</summary>
        public bool DisarmCrossfade() => Interlocked.Exchange(ref _armed, null) is not null;

        /// <param name="volume">De la superficie: 0-100. Se aplica al fader de la entrada
        /// <c>automation</c> con curva cuadrática.</param>
        public void SetVolume(int volume)
        {
            // The stored slider value is the clamped one, so GetVolume always returns 0-100.
            volume = Math.Clamp(volume, 0, 100);
            _lastSliderVolume = volume;
            // The quadratic curve gives finer control at low levels: 50 gives a fader of 0.25 and
            // 80 gives 0.64.
            Automation.Fader = (float)Math.Pow(volume / 100.0, 2.0);
        }

        /// <summary>Volumen 0-100 seleccionado actualmente en la superficie.</summary>
        public int GetVolume() => _lastSliderVolume;

        /// <summary>
        /// Silencio de la entrada.
        /// </summary>
        public void SetMute(bool mute) => Automation.Definition.Muted = mute;

        /// <summary>
        /// Fundido: baja el volumen, para la pista y deja el volumen donde estaba.
        /// </summary>
        public async Task FadeOutAndStopAsync(int durationMs, CancellationToken cancellationToken = default)
        {
            // If nothing is playing, or the duration is zero or negative, the track stops at once
            // and the volume is left as it is.
            if (!Player.IsPlaying || durationMs <= 0)
            {
                Stop();
                return;
            }
            // The starting volume has to be read first, because every ramp step goes through
            // SetVolume and overwrites the stored slider value.
            int original = GetVolume();
            await RampAsync(original, 0, durationMs, cancellationToken);
            Stop();
            // Se restaura el volumen de antes del fundido para la pista siguiente.
            SetVolume(original);
        }

        /// <summary>
        /// Entrada con fundido: sube el volumen desde 0 hasta <paramref name="targetVolume"/>.
        /// </summary>
        public async Task FadeInAsync(int targetVolume, int durationMs, CancellationToken cancellationToken = default)
        {
            if (durationMs <= 0)
            {
                SetVolume(targetVolume);
                return;
            }
            SetVolume(0);
            await RampAsync(0, targetVolume, durationMs, cancellationToken);
        }

        private async Task RampAsync(int from, int to, int durationMs, CancellationToken token)
        {
            // At 1000 ms this is 50 steps of 20 ms each. Anything under 40 ms is a single step.
            // The integer division below can make the total slightly shorter, for example 1010 ms
            // runs as 50 × 20 ms.
            int steps = Math.Max(1, durationMs / 20); // ~50 actualizaciones por segundo
            for (int i = 1; i <= steps; i++)
            {
                // Cancellation throws out of the ramp and leaves the fader wherever the ramp had
                // got to. The callers' later steps do not run.
                token.ThrowIfCancellationRequested();
                // Counting from 1 means the first step already moves away from the start value,
                // and the last step lands exactly on the target.
                SetVolume((int)Math.Round(from + ((to - from) * (double)i / steps)));
                await Task.Delay(durationMs / steps, token);
            }
        }

        public long GetTimeMs() => Player.Time;
        public long GetLengthMs() => Player.Length;
        public void Seek(long timeMs) => Player.Time = timeMs;
        public bool IsPlaying => Player.IsPlaying;

        public PlaybackState GetState() => Player.State switch
        {
            VLCState.Playing => PlaybackState.Playing,
            VLCState.Paused => PlaybackState.Paused,
            VLCState.Buffering => PlaybackState.Buffering,
            VLCState.Opening => PlaybackState.Buffering,
            VLCState.Error => PlaybackState.Error,
            _ => PlaybackState.Stopped
        };

        public List<(string Id, string Name)> GetAudioDevices()
        {
            // The default entry always comes first, so the list is never empty, even if
            // enumeration fails.
            var devices = new List<(string Id, string Name)>
            {
                ("default", "Dispositivo por defecto de Windows")
            };

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // Only active output endpoints are listed; disabled or unplugged ones are left
                // out.
                foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    devices.Add((device.ID, device.FriendlyName));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudieron listar los dispositivos de audio", ex);
            }

            return devices;
        }

        /// <summary>
        /// La Playlist no tiene su propia salida de audio: suena por el máster del
        /// <see cref="MixEngine"/>, y el dispositivo que se elige aquí es el de ese motor.
        /// </summary>
        public void ApplyAudioDevice(string deviceId)
        {
            _engine.Audio.Start(deviceId);
            _logger.Info("Audio: salida del máster por «" + (_engine.Audio.OutputDeviceName ?? "(sin dispositivo)") + "»");
        }

        public void Dispose()
        {
            // Dispose only stops the player, and any exception from that is swallowed.
            try { Player.Stop(); }
            catch { /* ya disposed o sin estado */ }
        }
    }
}
