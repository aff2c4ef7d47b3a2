using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

/// <summary>
/// Mezclador de video visible: la Vista es el Programa al aire, Previsualización el bus de
/// preparación, y cada entrada tiene una casilla con vista previa en vivo — la arquitectura de
/// switcher de tres buses de vMix.
/// </summary>
public sealed class SwitcherViewModel : ViewModelBase
{
    private readonly MixEngine _engine;
    private readonly PlaybackService _playback;
    private readonly StorageService _storage;
    private readonly LoggingService _logger;
    private readonly AppSettings _settings;
    private readonly Dispatcher _ui;
    private bool _isFadedToBlack;
    private bool _pausedByMixer;
    private readonly DispatcherTimer _saveTimer;

    public SwitcherViewModel(MixEngine engine, PlaybackService playback, StorageService storage,
        LoggingService logger, AppSettings settings)
    {
        _engine = engine;
        _playback = playback;
        _storage = storage;
        _logger = logger;
        _settings = settings;
        _ui = System.Windows.Application.Current.Dispatcher;
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Stopping in Tick makes the timer fire once for each restart.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveLevels(); };

        foreach (InputDefinition def in _storage.LoadInputs())
        {
            // A definition that fails to build is logged and skipped, so the rest of the bank
            // still loads.
            try
            {
                _engine.AddInput(def, start: def.Enabled);
            }
            catch (Exception ex)
            {
                logger.Error($"No se pudo crear la entrada «{def.Name}»", ex);
            }
        }

        // El nivel, el diseño del video, las capas y la carátula de la automatización se guardan
        // en los ajustes y se aplican a su entrada al arrancar.
        InputSource? automationInput = _engine.Inputs.FirstOrDefault(i => i.Kind == InputKind.Automation);
        if (automationInput != null)
        {
            // Built-in inputs are not in the stored bank, so their settings are taken from the app
            // settings instead. A missing layout or layer list becomes empty.
            automationInput.Definition.GainDb = _settings.AutomationGainDb;
            automationInput.Definition.Layout = _settings.AutomationLayout ?? new InputLayout();
            automationInput.Definition.Layers = _settings.AutomationLayers?.ToList() ?? [];
            automationInput.Definition.ShowCover = _settings.AutomationShowCover;
            automationInput.Definition.CoverSize = _settings.AutomationCoverSize;
        }

        // This runs after the automation layers are restored from settings. Pruning earlier would
        // drop layer-only inputs that only the automation refers to, because the automation is
        // never stored with the input bank.
        PruneLayerInputs();
        RebuildTiles();
        UpdateRouting();
        InitOverlays();

        // Engine events are posted to the UI dispatcher, so tiles and bound properties only change
        // on the UI thread.
        _engine.InputsChanged += (_, _) => _ui.BeginInvoke(RebuildTiles);
        _engine.Video.RoutingChanged += (_, _) => _ui.BeginInvoke(UpdateRouting);
    }

    /// <summary>Salida del Programa para la vitrina.</summary>
    public IFrameSource ProgramOutput => _engine.Video.ProgramOutput;

    /// <summary>Cuántas entradas son de usuario (medio, cámara, red, navegador, negro).</summary>
    public int UserInputCount => _engine.Inputs.Count(i => !i.Kind.IsBuiltIn() && !i.Definition.LayerOnly);

    /// <summary>Entradas con video, candidatas a recuadro y capa de archivo.</summary>
    public IEnumerable<InputSource> VideoInputs => _engine.Inputs.Where(i => i.HasVideo && !i.Definition.LayerOnly);

    /// <summary>Foto de trabajo de una entrada para pintarla como capa de archivo.</summary>
    public IFrameSource? SceneOf(InputSource input) => _engine.Video.ThumbnailOf(input);

    public string ComposerName => _engine.Video.ComposerName;
    public IFrameSource PreviewOutput => _engine.Video.PreviewOutput;

    public string ProgramName
    {
        get;
        private set => SetProperty(ref field, value);
    } = "—";

    public InputTileViewModel? ProgramTile
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public InputTileViewModel? PreviewTile
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public string PreviewName
    {
        get;
        private set => SetProperty(ref field, value);
    } = "—";

    public bool IsFadedToBlack
    {
        get => _isFadedToBlack;
        private set => SetProperty(ref _isFadedToBlack, value);
    }

    /// <summary>Duración de transiciones del mezclador (Fade, Fade a negro), en ms.</summary>
    public int TransitionMs
    {
        get => _settings.TransitionMs;
        set
        {
            // The value is clamped to 0–10000 ms, so -5 becomes 0 and 20000 becomes 10000.
            // Settings are written only when the clamped value changes.
            var clamped = Math.Clamp(value, 0, 10000);
            if (_settings.TransitionMs == clamped) return;
            _settings.TransitionMs = clamped;
            _storage.SaveSettings(_settings);
            OnPropertyChanged();
        }
    }

    public ObservableCollection<InputTileViewModel> Tiles { get; } = new();

    public ObservableCollection<OverlayChannelViewModel> OverlayChannels { get; } = new();

    private InputSource Automation => _playback.Automation;

    #region Acciones del mezclador

    /// <summary>Coloca una entrada en el bus de Previsualización (F1–F8, y doble clic).</summary>
    public void Preview(InputTileViewModel tile)
    {
        _engine.Video.SetPreview(tile.Input);
    }

    /// <summary>Lleva una entrada directo al aire, sin transición (Shift+F1–F8).</summary>
    public void Program(InputTileViewModel tile)
    {
        _engine.Video.SetProgram(tile.Input);
        _logger.Info($"Mezclador: «{tile.Input.Name}» directo a programa");
    }

    /// <summary>CUT: intercambio instantáneo entre Previsualización y Programa.</summary>
    public void Cut()
    {
        _engine.Video.Cut();
        _logger.Info($"Mezclador: CUT → {_engine.Video.Program?.Name}");
    }

    /// <summary>FADE: intercambio animado entre Previsualización y Programa.</summary>
    public void Fade()
    {
        // The name is read before Fade because the swap changes what Preview holds.
        var target = _engine.Video.Preview?.Name;
        _engine.Video.Fade(TransitionMs);
        _logger.Info($"Mezclador: FADE {TransitionMs} ms → {target}");
    }

    /// <summary>FADE a negro: disuelve hacia la negrura o vuelve trayendo el corte al aire.</summary>
    public void FadeToBlack()
    {
        // A fade to black is never shorter than 300 ms. A TransitionMs of 0 gives 300, and 1000
        // gives 1000.
        _engine.Video.FadeToBlack(Math.Max(300, TransitionMs));
        _logger.Info(_engine.Video.IsFadedToBlack ? "Mezclador: fundido a negro" : "Mezclador: vuelta del negro");
    }

    /// <summary>Selecciona la entrada al aire o a la vista por número 1–9 (F1–F8 / Shift+F1–F8).</summary>
    public void SelectByNumber(int number, bool toProgram)
    {
        // The number is matched against the 1-based tile index. A number with no tile is ignored.
        var tile = Tiles.FirstOrDefault(t => t.Index == number);
        if (tile == null) return;
        if (toProgram) Program(tile); else Preview(tile);
    }

    /// <summary>
    /// Poner una entrada al aire, invocado por su propio botón ⚡ Al aire: a la vista y
    /// transición al aire.
    /// </summary>
    public void TakeInputToAir(InputTileViewModel tile, string reason)
    {
        var video = _engine.Video;
        // A second press while already on air, or while fading toward this input, is ignored
        // rather than restarting the fade.
        if (ReferenceEquals(video.Program, tile.Input) || ReferenceEquals(video.TransitionTarget, tile.Input)) return;
        // A call while faded to black toggles back out in 300 ms before the new fade starts.
        if (video.IsFadedToBlack) video.FadeToBlack(300);
        video.SetPreview(tile.Input);
        video.Fade(TransitionMs);
        _logger.Info($"Mezclador: «{tile.Input.Name}» toma el aire ({reason})");
    }

    /// <summary>Eventos automáticos: el bus de automatización toma el aire.</summary>
    public void TakeAutomationToAir(string reason)
    {
        var video = _engine.Video;
        if (ReferenceEquals(video.Program, Automation) || ReferenceEquals(video.TransitionTarget, Automation)) return;
        if (video.IsFadedToBlack) video.FadeToBlack(300);
        video.SetPreview(Automation);
        video.Fade(TransitionMs);
        _logger.Warn($"Mezclador: la automatización toma el aire ({reason})");
    }

    /// <summary>
    /// Encender o apagar una entrada con su botón de poder. Off suelta la fuente: el monitor
    /// pasa a «Sin señal», pero la entrada y sus escenas siguen en el banco.
    /// </summary>
    public void SetPower(InputTileViewModel tile, bool on)
    {
        // The automation tile has no power switch. Asking for the current state does nothing,
        // which avoids a needless Start or Stop and a save.
        if (tile.IsAutomation || tile.Input.Definition.Enabled == on) return;
        tile.Input.Definition.Enabled = on;
        if (on) tile.Input.Start();
        else tile.Input.Stop();
        tile.RefreshState();
        SaveInputs();
        _logger.Info($"Entrada «{tile.Input.Name}» {(on ? "encendida" : "apagada")}");
    }

    #endregion

    #region Ruteo

    private void UpdateRouting()
    {
        var program = _engine.Video.Program;
        var preview = _engine.Video.Preview;

        // With nothing on Program, the label shows NEGRO.
        ProgramName = program?.Name ?? "NEGRO";
        PreviewName = preview?.Name ?? "—";
        IsFadedToBlack = _engine.Video.IsFadedToBlack;
        foreach (var tile in Tiles)
        {
            tile.IsProgram = ReferenceEquals(tile.Input, program);
            tile.IsPreview = ReferenceEquals(tile.Input, preview);
        }
        // This is null when the program input has no tile.
        ProgramTile = Tiles.FirstOrDefault(t => t.IsProgram);
        PreviewTile = Tiles.FirstOrDefault(t => t.IsPreview);

        ApplyAutomationPause();
    }

    /// <summary>
    /// La automatización se congela cuando otra entrada se lleva el aire y reanuda al volver,
    /// desde donde quedó — sin tocar si estaba pausada por su motivo propio.
    /// </summary>
    private void ApplyAutomationPause()
    {
        var video = _engine.Video;
        // A fade already heading to the automation counts as on air. Playback therefore resumes as
        // soon as the fade starts, and is not paused again while that fade is running.
        var onAir = ReferenceEquals(video.Program, Automation) || ReferenceEquals(video.TransitionTarget, Automation);
        // It only pauses playback that is actually Playing, so a pause the operator chose is never
        // flagged. _pausedByMixer makes sure resuming only undoes the mixer's own pause.
        if (!onAir && _settings.AutomationPausesOffAir && _playback.GetState() == PlaybackState.Playing)
        {
            _playback.Pause();
            _pausedByMixer = true;
            _logger.Info("Automatización en pausa mientras otra entrada está al aire");
        }
        else if (onAir && _pausedByMixer)
        {
            // The flag is cleared first. If playback was resumed or stopped in the meantime,
            // Resume is not called, and a later program change cannot trigger a stale resume.
            _pausedByMixer = false;
            if (_playback.GetState() == PlaybackState.Paused)
            {
                _playback.Resume();
                _logger.Info("Automatización reanudada al volver al aire");
            }
        }
    }

    /// <summary>Regenera las casillas desde las entradas vivas del motor.</summary>
    private void RebuildTiles()
    {
        Tiles.Clear();
        // The numbers count only inputs that get a tile, starting at 1. These are the numbers
        // SelectByNumber looks up.
        var index = 1;
        foreach (var input in _engine.Inputs)
        {
            // Las listas de reproducción (los AUX) y las capas de archivo no llevan casilla.
            if (input.Kind == InputKind.Aux || input.Definition.LayerOnly) continue;
            var tile = new InputTileViewModel(input, index++);
            tile.SetThumbnail(_engine.Video.ThumbnailOf(input));
            RefreshOverlayFlags(tile);
            tile.PropertyChanged += OnTileChanged;
            // Removing the handler first keeps each rebuild from stacking duplicate handlers on an
            // input that survives it.
            input.StateChanged -= OnInputStateChanged;
            input.StateChanged += OnInputStateChanged;
            Tiles.Add(tile);
        }
        UpdateRouting();
    }

    private void OnTileChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Nivel, mute y sincronía de audio de una entrada se guardan solos.
        if (e.PropertyName is not (nameof(InputTileViewModel.GainDb) or nameof(InputTileViewModel.IsMuted)
            or nameof(InputTileViewModel.AudioFollowsVideo)))
            return;
        // Restarting the one-second timer means a burst of level or mute changes is saved once,
        // one second after the last change.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Persiste niveles, entradas y la automatización — preservando su foto de diseño del video.</summary>
    private void SaveLevels()
    {
        SaveInputs();
        var automationInput = _engine.Inputs.FirstOrDefault(i => i.Kind == InputKind.Automation);
        // The automation gain is kept only in settings. Settings are written again only when that
        // gain differs from the stored value.
        if (automationInput == null || _settings.AutomationGainDb == automationInput.Definition.GainDb) return;
        _settings.AutomationGainDb = automationInput.Definition.GainDb;
        _storage.SaveSettings(_settings);
    }

    private void OnInputStateChanged(object? sender, EventArgs e)
    {
        _ui.BeginInvoke(() =>
        {
            // The sender is matched by reference. After a rebuild the input may have no tile, and
            // then nothing happens.
            Tiles.FirstOrDefault(t => ReferenceEquals(t.Input, sender))?.RefreshState();
        });
    }

    private int _meterTicks;

    /// <summary>Vúmetros de todas las casillas: llamar a 25 ms desde el reloj de la ventana.</summary>
    public void UpdateMeters()
    {
        foreach (var tile in Tiles)
            if (tile.HasAudio) tile.UpdateMeter();
        // Positions update every fifth call. At 25 ms per call that is every 125 ms, about 8 Hz.
        if (++_meterTicks % 5 == 0)
            foreach (var tile in Tiles) tile.UpdatePosition(); // ~8 Hz: no pierde eventos al ojo
    }

    #endregion

    #region CRUD de entradas

    private static readonly HashSet<string> ImageExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif" };

    /// <param name="definition">Entrada nueva ya armada, con su Source apuntando al archivo guardado en el banco.</param>
    public void AddInput(InputDefinition definition)
    {
        _engine.AddInput(definition, start: true);
        SaveInputs();
    }

    /// <summary>
    /// Agrega al banco como entradas nuevas los archivos que soltaron en el mezclador.
    /// Devuelve cuántos se agregaron.
    /// </summary>
    public int AddInputsFromFiles(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var path in paths.Where(File.Exists))
        {
            var ext = Path.GetExtension(path);
            // Images are recognised by extension first, then other files by media detection.
            // Anything else is skipped without a log entry.
            InputKind? kind = ImageExtensions.Contains(ext)
                ? InputKind.Image
                : Helpers.MediaTypeDetector.IsSupportedMedia(path) ? InputKind.Video : null;
            if (kind == null) continue;
            // The path SafeImage returns becomes the Source. Null means the image cannot be used.
            var source = kind == InputKind.Image ? SafeImage.UsablePath(path) : path;
            if (source == null)
            {
                _logger.Warn($"Imagen no agregada (formato que no se puede usar): {Path.GetFileName(path)}");
                continue;
            }
            _engine.AddInput(new InputDefinition
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Kind = kind.Value,
                Source = source,
                Loop = true,
            }, start: true);
            added++;
        }
        // The bank is saved once per batch. Nothing is saved or logged when no file was added.
        if (added > 0)
        {
            SaveInputs();
            _logger.Info($"Entradas agregadas arrastrando archivos: {added}");
        }
        return added;
    }

    /// <summary>Sustituye por completo el tipo y la fuente de una entrada, conservando su sitio en la fila.</summary>
    public void ReplaceInput(InputTileViewModel tile, InputDefinition updated)
    {
        InputSource source = tile.Input;
        var def = source.Definition;
        updated.Id = def.Id; // la entrada sigue siendo ella misma: no rompe EQ ni a la vista
        updated.GainDb = def.GainDb;
        updated.Muted = def.Muted;
        updated.Enabled = def.Enabled;
        updated.Layout = def.Layout; // el video queda perfecto entre cambio y cambio de tipo
        updated.Layers = def.Layers; // y las capas de archivo son del slot, no del tipo de fuente

        // Si la señal no cambia, basta con actualizar los datos de la misma entrada.
        if (updated.Kind == def.Kind && updated.Source == def.Source
         && updated.AudioDevice == def.AudioDevice && updated.Color == def.Color
         && updated.Loop == def.Loop && updated.Quality == def.Quality
         && updated.NdiGroups == def.NdiGroups && updated.UseAlpha == def.UseAlpha
         && updated.CameraWidth == def.CameraWidth && updated.CameraHeight == def.CameraHeight
         && updated.CameraFps == def.CameraFps && updated.CameraFormat == def.CameraFormat
         && Equals(updated.Capture, def.Capture))
        {
            // Solo datos que no mueven la fuente ni reconfiguran el grafo: se guardan como van.
            def.Name = updated.Name;
            def.AudioFollowsVideo = updated.AudioFollowsVideo;
            def.DucksMusic = updated.DucksMusic;
            def.SetBoxes = updated.SetBoxes;
            RebuildTiles();
            SaveInputs();
            _logger.Info($"Entrada editada: «{def.Name}»");
            return;
        }

        // The position and bus flags are read before removal. The position is an index into the
        // full engine list, hidden inputs included. Routing compares by reference, so the new
        // instance has to be put back on Program and Preview by hand.
        var position = _engine.Inputs.ToList().IndexOf(source);
        var wasProgram = ReferenceEquals(_engine.Video.Program, source);
        var wasPreview = ReferenceEquals(_engine.Video.Preview, source);

        // Quitar y crear de nuevo: la fuente vieja se suelta por completo — jamás dos
        // consumidores de una misma cámara o red.
        _engine.RemoveInput(source);
        var created = _engine.AddInput(updated, start: updated.Enabled);
        _engine.MoveInput(created, position);
        if (wasProgram) _engine.Video.SetProgram(created);
        if (wasPreview) _engine.Video.SetPreview(created);

        SaveInputs();
        _logger.Info($"Entrada cambiada: «{updated.Name}» ({updated.Kind})");
    }

    /// <summary>Mueve una entrada una casilla arriba (-1) o abajo (+1) en la regla.</summary>
    public void MoveInput(InputTileViewModel tile, int delta)
    {
        var inputs = _engine.Inputs.ToList();
        // Same filter as RebuildTiles, so positions match the tile order. Example: engine
        // [automation, aux, A, B] gives visible [automation, A, B]. Moving B up targets A,
        // which is engine index 2.
        var visible = inputs.Where(i => i.Kind != InputKind.Aux && !i.Definition.LayerOnly).ToList();
        var visiblePosition = visible.IndexOf(tile.Input);
        var target = visiblePosition + delta;
        // When the automation is first, index 0 is off limits. Moving the first user input up does
        // nothing.
        var floor = visible.Count > 0 && visible[0].Kind == InputKind.Automation ? 1 : 0; // la automatización queda primera
        if (visiblePosition < 0 || target < floor || target >= visible.Count) return;
        _engine.MoveInput(tile.Input, inputs.IndexOf(visible[target]));
        SaveInputs();
    }

    /// <summary>Quita la entrada del banco y de la regla.</summary>
    public void RemoveInput(InputTileViewModel tile)
    {
        if (!tile.CanRemove) return;
        // Una entrada que servía de capa de otra limpia su uso.
        foreach (var other in _engine.Inputs)
            if (other.Definition.Layers.Any(l => l.Input == tile.Input.Id))
                other.Definition.Layers = other.Definition.Layers.Where(l => l.Input != tile.Input.Id).ToList();

        // Lo mismo con las ventanas de información que la mostraban.
        foreach (var other in _engine.Inputs)
            if (other.Definition.SetBoxes.Any(b => b.Input == tile.Input.Id))
                other.Definition.SetBoxes = other.Definition.SetBoxes
                    .Select(b => b.Input == tile.Input.Id ? b with { Input = Guid.Empty } : b).ToList();

        _engine.RemoveInput(tile.Input);
        // The removed input's own Layers went away with it. Layer-only inputs that only it used
        // are now unreferenced and get pruned.
        PruneLayerInputs();
        SaveInputs();
    }

    /// <summary>Clic izquierdo: cicla el encaje del Programa Encajar → Llenar → Estirar.</summary>
    public string? CycleProgramFit()
    {
        // This returns null when no tile is on Program.
        var program = ProgramTile?.Input;
        if (program == null) return null;
        var definition = program.Definition;
        // The cycle is Fit, Fill, Stretch, then back to Fit. Any other value starts over at Fit.
        var next = definition.Layout.Fit switch
        {
            LayoutFit.Fit => LayoutFit.Fill,
            LayoutFit.Fill => LayoutFit.Stretch,
            _ => LayoutFit.Fit,
        };
        // Layout is replaced with a modified copy rather than edited in place.
        definition.Layout = definition.Layout with { Fit = next };
        SaveInputs();
        return next switch
        {
            LayoutFit.Stretch => "Estirar",
            LayoutFit.Fill => "Llenar",
            _ => "Encajar",
        };
    }

    /// <summary>Fija el modo de encaje de una entrada vía el clic derecho del Programa.</summary>
    public void SetFit(InputTileViewModel tile, LayoutFit fit)
    {
        var definition = tile.Input.Definition;
        definition.Layout = definition.Layout with { Fit = fit };
        SaveInputs();
    }

    /// <summary>Persiste el banco de entradas (se llama tras alta, baja o edición de ajustes).</summary>
    public void SaveInputs()
    {
        // Built-in inputs are left out of the input file. The automation's layout, layers and
        // cover settings are written to the settings instead.
        _storage.SaveInputs(_engine.Inputs.Where(i => !i.Kind.IsBuiltIn()).Select(i => i.Definition));
        // El diseño del video, las capas y la carátula de la automatización van en los ajustes.
        var automationInput = _engine.Inputs.FirstOrDefault(i => i.Kind == InputKind.Automation);
        if (automationInput != null)
        {
            _settings.AutomationLayout = automationInput.Definition.Layout;
            _settings.AutomationLayers = automationInput.Definition.Layers;
            _settings.AutomationShowCover = automationInput.Definition.ShowCover;
            _settings.AutomationCoverSize = automationInput.Definition.CoverSize;
            _storage.SaveSettings(_settings);
        }
    }

    /// <summary>
    /// Capa de archivo: una fuente nueva en un slot propio del video, sin entrar en la regla de
    /// entradas.
    /// </summary>
    /// <param name="definition">Entrada ya armada, con <see cref="InputDefinition.LayerOnly"/> puesto.</param>
    public InputSource AddLayerInput(InputDefinition definition)
    {
        definition.LayerOnly = true;
        // Flujos en bucle, como cualquier capa: es un medio de complemento, no un corte programado.
        if (definition.Kind == InputKind.Video)
        {
            definition.Loop = true;
            definition.Muted = true; // su audio no compite con lo de al aire hasta que lo decidan
        }
        var created = _engine.AddInput(definition, start: true);
        _logger.Info($"Capa de archivo agregada: «{definition.Name}» ({definition.Kind})");
        return created;
    }

    /// <summary>Entrada viva por su ID.</summary>
    public InputSource? FindInput(Guid id) => _engine.Find(id);

    /// <summary>Quita del motor las capas de archivo que nadie usa ya.</summary>
    public void PruneLayerInputs()
    {
        var used = _engine.Inputs.SelectMany(i => i.Definition.Layers).Select(l => l.Input).ToHashSet();
        // ToList takes a snapshot first, because RemoveInput changes the engine list while it is
        // being walked.
        foreach (var input in _engine.Inputs.Where(i => i.Definition.LayerOnly && !used.Contains(i.Id)).ToList())
        {
            _engine.RemoveInput(input);
            _logger.Info($"Capa de archivo quitada: «{input.Name}»");
        }
    }

    #endregion

    #region Superposiciones

    public string OverlaySummary
    {
        get;
        private set => SetProperty(ref field, value);
    } = "";

    private void InitOverlays()
    {
        var saved = _settings.OverlayChannels ?? [];
        // There are always four channels. Saved entries beyond the list become defaults, and a
        // duration of 0 or less becomes 500 ms.
        for (var i = 0; i < 4; i++)
        {
            var setting = i < saved.Count ? saved[i] : new OverlayChannelSetting();
            OverlayChannels.Add(new OverlayChannelViewModel(i + 1)
            {
                IsFade = setting.Fade,
                DurationMs = setting.DurationMs > 0 ? setting.DurationMs : 500,
            });
            // Channels whose saved input no longer exists start empty.
            if (setting.Input != Guid.Empty && _engine.Find(setting.Input) is { } input)
                _engine.Video.RestoreOverlay(i, input, setting.OnAir);
        }
        // The handler is attached after restoring, and one direct update then syncs the panel with
        // the engine.
        _engine.Video.OverlaysChanged += (_, _) => _ui.BeginInvoke(UpdateOverlays);
        UpdateOverlays();
    }

    /// <summary>
    /// Duración de la superposición: 0 si el canal es Cut (corta), la suya si es Fade.
    /// </summary>
    private int OverlayMs(int channel)
    {
        var vm = OverlayChannels[channel];
        return vm.IsFade ? vm.DurationMs : 0;
    }

    /// <summary>Atajo de la casilla: si ya está en ese canal la quita, si no la deja al aire en ese overlay.</summary>
    public void ToggleOverlay(InputTileViewModel tile, int number)
    {
        // Numbers 1–4 map to channels 0–3. Inputs without video cannot be overlays.
        if (number is < 1 or > 4 || !tile.Input.HasVideo) return;
        _engine.Video.ToggleOverlay(number - 1, tile.Input, OverlayMs(number - 1));
        _logger.Info($"Mezclador: superposición {number} {(_engine.Video.OverlayOnAir(number - 1) ? "pone" : "quita")} «{tile.Input.Name}»");
    }

    /// <summary>Interruptor del panel: pone o quita la entrada que ya está en ese canal (Cut o Fade por el switcher).</summary>
    public void ToggleOverlayChannel(int number)
    {
        if (number is < 1 or > 4) return;
        var video = _engine.Video;
        var channel = number - 1;
        var input = video.OverlayInput(channel);
        // An empty channel has nothing to switch on or off.
        if (input == null) return;
        video.SetOverlayOnAir(channel, !video.OverlayOnAir(channel), OverlayMs(channel));
        _logger.Info($"Mezclador: superposición {number} {(video.OverlayOnAir(channel) ? "pone" : "quita")} «{input.Name}»");
    }

    /// <summary>Vacía el canal de superposición N (1–4), quita la capa del switcher.</summary>
    public void ClearOverlayChannel(int number)
    {
        if (number is < 1 or > 4) return;
        _engine.Video.ClearOverlay(number - 1);
    }

    /// <summary>Guarda el transicionador y la duración de un canal (barra de opciones).</summary>
    public void SetOverlayTransition(int number, bool fade, int durationMs)
    {
        var vm = OverlayChannels[number - 1];
        vm.IsFade = fade;
        // A duration of 0 or less keeps the current one. Otherwise the value is clamped to
        // 50–10000 ms, so 20 becomes 50.
        if (durationMs > 0) vm.DurationMs = Math.Clamp(durationMs, 50, 10000);
        SaveOverlays();
    }

    private void UpdateOverlays()
    {
        var video = _engine.Video;
        for (var c = 0; c < OverlayChannels.Count; c++)
        {
            var input = video.OverlayInput(c);
            OverlayChannels[c].InputName = input?.Name;
            // An empty channel never shows as on air.
            OverlayChannels[c].IsOnAir = input != null && video.OverlayOnAir(c);
        }
        foreach (var tile in Tiles) RefreshOverlayFlags(tile);
        OverlaySummary = string.Join("  ", OverlayChannels
            .Where(c => c.IsOnAir)
            .Select(c => $"{c.Number} {c.InputName}"));
        // This runs on every overlay change. SaveOverlays skips the write when nothing changed.
        SaveOverlays();
    }

    /// <summary>Iluminado del botón 1–4 en la tira de una entrada: ¿está esa entrada al aire en ESE canal?</summary>
    private void RefreshOverlayFlags(InputTileViewModel tile)
    {
        var video = _engine.Video;
        // The button is lit only when this input is on that channel and the channel is on air. A
        // loaded but off-air overlay stays unlit.
        bool On(int i) => video.OverlayOnAir(i) && ReferenceEquals(video.OverlayInput(i), tile.Input);
        tile.Overlay1 = On(0);
        tile.Overlay2 = On(1);
        tile.Overlay3 = On(2);
        tile.Overlay4 = On(3);
    }

    private void SaveOverlays()
    {
        // Before InitOverlays fills the channels, nothing is saved, so the stored channels are not
        // overwritten by an empty list.
        if (OverlayChannels.Count == 0) return;
        var video = _engine.Video;
        var state = OverlayChannels
            .Select((c, i) => new OverlayChannelSetting
            {
                Input = video.OverlayInput(i)?.Id ?? Guid.Empty,
                OnAir = video.OverlayOnAir(i),
                Fade = c.IsFade,
                DurationMs = c.DurationMs,
            }).ToList();
        var existing = _settings.OverlayChannels ?? [];
        // Settings are written only when a channel differs field by field. A different count
        // always writes.
        if (existing.Count == state.Count && existing.Zip(state).All(p =>
                p.First.Input == p.Second.Input && p.First.OnAir == p.Second.OnAir
                && p.First.Fade == p.Second.Fade && p.First.DurationMs == p.Second.DurationMs))
            return;
        _settings.OverlayChannels = state;
        _storage.SaveSettings(_settings);
    }

    #endregion

    #region Sets virtuales

    /// <summary>Duración de la transición al cambiar de plano, en milisegundos.</summary>
    public const int ShotTransitionMs = 700;

    /// <summary>Cambia el plano activo de un set virtual y guarda el banco.</summary>
    public void GoToShot(InputTileViewModel tile, string shot)
    {
        if (tile.Input is not VirtualSetSource set) return;
        // Con composición en GPU el cambio de plano se funde; si no, corta.
        var fade = _engine.Video.UsesGpu ? ShotTransitionMs : 0;
        // When GoToShot reports no change, the tile is not refreshed and nothing is saved.
        if (!set.GoToShot(shot, fade)) return;
        tile.RefreshShots();
        SaveInputs();
    }

    /// <summary>Entradas con video candidatas a ventana de información.</summary>
    public IEnumerable<InputSource> BoxCandidates =>
        _engine.Inputs.Where(i => i.HasVideo);

    #endregion
}
