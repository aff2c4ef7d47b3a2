using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Models
{
    /// <summary>
    /// Every property starts from its initializer, so a settings file that lacks a key keeps that
    /// default when read with System.Text.Json.
    /// </summary>
    public class AppSettings
    {
        public int DefaultVolume { get; set; } = 80;
        public bool AutoMode { get; set; } = true;
        public string LastPlaylistPath { get; set; } = string.Empty;
        public bool VmixEnabled { get; set; } = false;
        public bool LoopPlaylist { get; set; } = false;
        public bool AutoLoadLastPlaylist { get; set; } = true;
        public bool ResumeAfterRestart { get; set; } = true;
        public string FillerFolder { get; set; } = string.Empty;
        public string VmixHost { get; set; } = "127.0.0.1";
        public int VmixPort { get; set; } = 8088;
        public string ProgramResolution { get; set; } = string.Empty;
        public int ProgramFps { get; set; } = 30;
        public string RecordingFolder { get; set; } = string.Empty;
        public string RecordingResolution { get; set; } = "720p";
        public int RecordingBitrate { get; set; } = 6000;
        public int TransitionMs { get; set; } = 500;
        public bool AutomationPausesOffAir { get; set; } = true;
        public bool ScheduledEventsTakeAir { get; set; } = true;
        public string Theme { get; set; } = "System";
        public bool ShowNowPlayingCaption { get; set; } = true;
        public NowPlayingCaptionSettings NowPlayingCaption { get; set; } = new();
        public bool ShowWatchingCaption { get; set; } = true;
        /// <summary>
        /// Starts from WatchingDefaults rather than new(), so the two captions share a type but
        /// begin with different values.
        /// </summary>
        public NowPlayingCaptionSettings WatchingCaption { get; set; } = NowPlayingCaptionSettings.WatchingDefaults();
        public ContentRules ContentRules { get; set; } = new();
        public LoudnessSettings Loudness { get; set; } = new();
        public CrossfadeSettings Crossfade { get; set; } = new();
        public RecordingOptions Recording { get; set; } = new();
        public string LogPath { get; set; } = string.Empty;
        public bool EnableFileLogging { get; set; } = true;
        public string PlayMode { get; set; } = string.Empty;
        public bool ExternalPlayoutEnabled { get; set; } = false;
        public int ExternalPlayoutMonitorIndex { get; set; } = 1;
        public string StreamingType { get; set; } = "RTMP";
        public string StreamingUrl { get; set; } = "rtmp://a.rtmp.youtube.com/live2";
        public string StreamingKey { get; set; } = "";
        public string StreamingSrtUrl { get; set; } = "srt://127.0.0.1:9000?mode=caller";
        public string StreamingUdpUrl { get; set; } = "udp://127.0.0.1:1234";
        public string FfmpegPath { get; set; } = "ffmpeg.exe";
        public bool StreamingEnabled { get; set; } = false;
        public string PgmAudioDevice { get; set; } = "default";
        public string CueAudioDevice { get; set; } = "";
        /// <summary>
        /// Gains here are in dB, where 0 leaves the level unchanged and a positive value raises it.
        /// </summary>
        public double CueGainDb { get; set; } = 0;
        /// <summary>
        /// A display string with the size first, unlike RecordingResolution's bare "720p", so code
        /// that parses one cannot assume the other's format.
        /// </summary>
        public string StreamingResolution { get; set; } = "1280x720 (720p)";
        public int StreamingBitrate { get; set; } = 2500;
        public int StreamingFps { get; set; } = 30;
        public int LastVolume { get; set; } = 80;
        public bool IsPlaylistFromFile { get; set; } = false;
        public bool TouchMode { get; set; } = false;
        public double MasterGainDb { get; set; } = 0;
        public double AutomationGainDb { get; set; } = 0;
        /// <summary>
        /// This is a positive amount to lower by, while DuckThresholdDb is a negative level. With
        /// 12, music at -6 dB drops to -18 dB.
        /// </summary>
        public int DuckDb { get; set; } = 12;
        public int DuckAttackMs { get; set; } = 150;
        public int DuckHoldMs { get; set; } = 500;
        public int DuckReleaseMs { get; set; } = 600;
        public int DuckThresholdDb { get; set; } = -45;   // nivel al que el hablar baja la música
        public double WindowWidth { get; set; } = 0;   // 0 = dejar la predeterminada
        public double WindowHeight { get; set; } = 0;
        public double GraphicEditorWidth { get; set; } = 0;
        public double GraphicEditorHeight { get; set; } = 0;
        public double TemplateGalleryWidth { get; set; } = 0;
        public double TemplateGalleryHeight { get; set; } = 0;
        public bool LockPanels { get; set; } = false;
        public string PerformanceMode { get; set; } = "Auto"; // Auto · Normal · Ahorro (instancia única)
        public InputLayout AutomationLayout { get; set; } = new();
        public List<InputLayer> AutomationLayers { get; set; } = new();
        public bool AutomationShowCover { get; set; } = true;
        /// <summary>
        /// 1.0 keeps the cover at its base size, and 0.5 halves it.
        /// </summary>
        public double AutomationCoverSize { get; set; } = 1.0;   // factor del tamaño del cover
        public bool GpuDecoding { get; set; } = true;     // vista previa por GPU cuando hay ámbito
        public bool GpuCompose { get; set; } = true;
        public string VideoEncoder { get; set; } = "auto"; // auto · libx264 · h264_nvenc · h264_amf · h264_qsv
        public List<string> DetectedEncoders { get; set; } = new();
        public List<string> EncoderNotes { get; set; } = new();
        public string EncodersTestedWith { get; set; } = string.Empty;
        public Dictionary<string, string> EncoderFfmpeg { get; set; } = new();
        public string NvencApi { get; set; } = string.Empty;
        public BrandTheme Brand { get; set; } = new();
        public string WorkspacePreset { get; set; } = "Radio";     // plantilla base del espacio de trabajo
        public string CustomLayoutBase { get; set; } = "Radio";     // cuadros base para recolocar por arrastre
        public bool WitnessEnabled { get; set; } = false;
        public string InputsView { get; set; } = "Cuadros";        // Fader · Cuadros · Lista
        public Dictionary<string, string> GraphicsViewByWorkspace { get; set; } = new();
        public bool PadsExclusive { get; set; } = false;
        public int PadsPage { get; set; } = 0;
        public string LicenseServer { get; set; } = "https://licensing.example";
        public Dictionary<string, long> CommunityLastRead { get; set; } = new();   // último mensaje leído por sala
        public string CommunityRoom { get; set; } = "soporte";   // última sala abierta en la mensajería
        public bool SendErrorReports { get; set; } = true;        // informes de errores al desarrollo (sin datos personales)
        public string TimeVoicesFolder { get; set; } = "";        // carpeta de las locuciones numeradas de la hora
        public string YouTubeFolder { get; set; } = "";           // carpeta donde se descargan los vídeos de YouTube
        public string YouTubeCookiesBrowser { get; set; } = "";   // navegador para las cookies (vídeos con edad o privados)
        public int SilenceSeconds { get; set; } = 20;             // tras cuánto en silencio salta (0 = nunca)
        public string SilenceAction { get; set; } = "Next";       // qué hace: Next · Filler · Alert
        public bool WeatherManual { get; set; } = false;          // previsión puesta a mano
        /// <summary>
        /// These have no initializer, so both start at 0, and an unset location cannot be told
        /// apart from a real one at 0,0.
        /// </summary>
        public double WeatherLatitude { get; set; }
        public double WeatherLongitude { get; set; }
        public string WeatherCity { get; set; } = "";
        public double WeatherManualTemp { get; set; } = 20.0;
        public int WeatherManualHumidity { get; set; } = 50;
        /// <summary>
        /// The default text carries the {temp} and {hum} placeholders for the two readings.
        /// </summary>
        public string WeatherTemplate { get; set; } = "La temperatura es de {temp} grados y la humedad {hum} por ciento";
        public string WeatherVoice { get; set; } = "";            // voz del TTS para la locución
        public string WeatherVoicesFolder { get; set; } = "";     // frases ya grabadas
        public string WitnessMode { get; set; } = "Audio";    // Audio · Video · Ambos · Ninguno
        public string WitnessFolder { get; set; } = string.Empty; // carpeta de los testigos
        public int WitnessDays { get; set; } = 30;                // cuántos días se guardan
        public string StationName { get; set; } = string.Empty;       // nombre de la emisora, para el informe
        public List<MovedFolder> MovedFolders { get; set; } = new();  // carpetas del ELVEVAN movidas (antigua→nueva)
        public List<OverlayChannelSetting> OverlayChannels { get; set; } = new();  // canales DSK del mezclador (.zenvatec)
    }

    /// <summary>Un canal DSK del mezclador, con su estado al abrirse el .zenvatec.</summary>
    public class OverlayChannelSetting
    {
        /// <summary>
        /// Not initialized, so an entry that was never bound stays Guid.Empty.
        /// </summary>
        public Guid Input { get; set; }        // el cuadro al que está ligado
        public bool OnAir { get; set; }        // estaba en el aire al abrir
        public bool Fade { get; set; } = true; // misma transición difuminando (si no, corte)
        public int DurationMs { get; set; } = 500; // del difuminado, como en GC
    }

    /// <summary>Carpeta de media que ha cambiado de sitio: las listas cuelgan del antiguo.</summary>
    public class MovedFolder
    {
        public string OldFolder { get; set; } = string.Empty;
        public string NewFolder { get; set; } = string.Empty;
    }

    /// <summary>
    /// Un canal auxiliar con su reproducción propia, independiente del PGM y la cola
    /// manual: su propio archivo o su listado de carpeta, su máster, último índice y su
    /// posición, y con el menú completo de botonera (Loop, Shuffle, Crossfade). Su
    /// audio sale por su dispositivo y es lo que vigila la ducking.
    /// </summary>
    public class AuxDefinition
    {
        /// <summary>
        /// Each new instance gets a fresh Id, and the stored Id overwrites it when read back, so a
        /// channel keeps its identity across restarts.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "AUX 1";
        /// <summary>
        /// No initializer, so this starts at the enum's zero value.
        /// </summary>
        public AuxTarget Target { get; set; }
        public double GainDb { get; set; }
        public bool Muted { get; set; }
        public bool Ducking { get; set; }   // ¿la ducking le baja la música?
        public bool Loop { get; set; }      // se auto-repite la pista suelta
        public bool Shuffle { get; set; }   // playlist aparte: el siguiente al azar
        public bool Crossfade { get; set; } // playlist aparte: funde al cambiar de pista
        // Destino de su audio: el ID de la interfaz (si sigue conectada) y su rótulo.
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// Starts at -1, below any valid list position.
        /// </summary>
        public int Index { get; set; } = -1;
        // Archivo puntual de la cola manual (TS/Jingles): se reanuda al abrir o tras un corte.
        public string File { get; set; } = string.Empty;
        // Estado del canal auxiliar al cerrarse la ventana, para reanudarlo al volver
        public long PositionMs { get; set; }     // posición guardada al cerrar (reanuda donde paró)
        public bool WasPlaying { get; set; }     // si estaba rodando (reanuda; ahí donde venía sonando)
    }
}
