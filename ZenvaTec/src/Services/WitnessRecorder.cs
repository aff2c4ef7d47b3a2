/*
 * Records whatever the mix engine is playing into hourly ffmpeg segments, either MP3 audio or
 * MPEG-TS video scaled to the claimed format, and deletes older files past a day limit. Apply
 * drives it: when the mode or folder changes it stops the old output, launches a new FfmpegOutput,
 * prunes once and starts the hourly prune timer. Failures arrive through OnFailed, which
 * relaunches at once after a format change and otherwise waits for the 10-second retry timer.
 * _running remembers the current mode and folder and decides whether the video output claim must
 * be released.
 */
using System.IO;
using System.Windows.Threading;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Output;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Grabación testigo: lo que está sonando, hora a hora, con la fecha y la
/// hora en el nombre y lo que pase de la cota de días fuera sin preguntar más.
/// </summary>
public sealed class WitnessRecorder
{
	const string OutputName = "Testigo";

	/// <remarks>
	/// 854×480 a 25 fps: basta para comprobar lo emitido sin ocupar de más.
	/// </remarks>
	static readonly VideoFormat VideoSize = new(854, 480, 25);

	readonly MixEngine _engine;
	readonly OutputManager _outputs;
	readonly LoggingService _logger;
	FfmpegOutput? _output;
	AppSettings? _settings;
	readonly DispatcherTimer _retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
	readonly DispatcherTimer _prune = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
	/// <summary>
	/// Empty means nothing is recording; a value starting with "Video" tells Stop and OnFailed to
	/// release the output claim.
	/// </summary>
	string _running = string.Empty;

	public WitnessRecorder(MixEngine engine, OutputManager outputs, LoggingService logger)
	{
		this._engine = engine;
		this._outputs = outputs;
		this._logger = logger;
		// The tick stops its own timer so each failure gives one retry, and it relaunches only if
		// the latest settings still enable recording.
		this._retry.Tick += (_, _) =>
		{
			this._retry.Stop();
			if (this._settings is { WitnessEnabled: true })
			{
				Launch();
			}
		};
		this._prune.Tick += (_, _) => Prune();
	}

	public bool IsRecording => this._output is not null;

	/// <summary>Dónde se guarda: por defecto, un «Testigo» dentro de la de las demás.</summary>
	public static string FolderOf(AppSettings s)
		=> !string.IsNullOrWhiteSpace(s.WitnessFolder)
			? s.WitnessFolder
			: Path.Combine(RecordingService.FolderOf(s), "Testigo");

	public void Apply(AppSettings settings)
	{
		this._settings = settings;
		if (!settings.WitnessEnabled)
		{
			Stop();
			return;
		}

		// A mode of Video with folder F gives "Video|F"; an identical key while recording means
		// nothing to restart.
		var wanted = settings.WitnessMode + "|" + FolderOf(settings);
		if (IsRecording && wanted == this._running)
		{
			return;
		}

		// Stopping first disposes the old process and releases its claim before Launch requires a
		// new one.
		Stop();
		Launch();
		Prune();
		this._prune.Start();
	}

	public void Stop()
	{
		this._retry.Stop();
		this._prune.Stop();

		// Clearing the field before disposing makes any late Failed event from this output fail
		// the identity check in OnFailed.
		var running = this._output;
		this._output = null;
		if (running is null)
		{
			return;
		}

		running.Failed -= OnFailed;
		running.Dispose();
		if (this._running.StartsWith("Video"))
		{
			this._outputs.Release(OutputName);
		}
		this._running = string.Empty;
		this._logger.Info("Grabación testigo detenida");
	}

	void Launch()
	{
		var s = this._settings!;
		try
		{
			var folder = FolderOf(s);
			Directory.CreateDirectory(folder);
			var video = s.WitnessMode == "Video";
			var pattern = Path.Combine(folder, "testigo_%Y-%m-%d_%H-%M." + (video ? "ts" : "mp3"));

			// Segments are cut every 3600 s aligned to the clock hour, and strftime fills the file
			// pattern with each segment's start time.
			var cut = $"-f segment -segment_time 3600 -segment_atclocktime 1 "
				+ $"-reset_timestamps 1 -strftime 1 \"{pattern}\"";
			string args;
			string ffmpeg = FfmpegLocator.Resolve(s.FfmpegPath);
			if (video)
			{
				// The format returned by Require, not VideoSize itself, sets the scale and frame
				// rate; at 25 fps the keyframe gap is 50 frames.
				var format = this._outputs.Require(OutputName, VideoSize);
				var encoder = VideoEncoders.Resolve(s.VideoEncoder, s.DetectedEncoders);
				ffmpeg = FfmpegLocator.ForEncoder(s, encoder);
				args = $"-vf scale={format.Width}:{format.Height} -r {format.Fps} "
					+ VideoEncoders.Args(encoder, 500, false)
					+ $" -g {format.Fps * 2} " // un punto de entrada cada 2 s
					+ "-c:a aac -b:a 64k -ar 48000 -segment_format mpegts " + cut;
			}
			else
			{
				args = "-c:a libmp3lame -b:a 64k -ar 48000 " + cut;
			}

			// _running is set only after Start returns, so a throwing launch leaves it empty and
			// arms the retry.
			this._output = new FfmpegOutput(this._engine, ffmpeg, args, OutputName, video);
			this._output.Failed += OnFailed;
			this._output.Start();
			this._running = s.WitnessMode + "|" + folder;
			this._logger.Info("Grabación testigo (" + (video ? "audio y video 480p" : "solo audio") + ") en " + folder);
		}
		catch (Exception ex)
		{
			this._logger.Error("No se pudo iniciar la grabación testigo; se reintenta en 10 s", ex);
			this._output?.Dispose();
			this._output = null;
			if (s.WitnessMode == "Video")
			{
				this._outputs.Release(OutputName);
			}
			this._retry.Start();
		}
	}

	void OnFailed(FfmpegOutput output, string reason)
	{
		// The handler is marshalled onto the UI dispatcher; with no current application the event
		// is dropped.
		System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
		{
			// Events from an output already replaced or stopped are ignored.
			if (output != this._output)
			{
				return;
			}

			output.Dispose();
			this._output = null;
			if (this._running.StartsWith("Video"))
			{
				this._outputs.Release(OutputName);
			}
			this._running = string.Empty;

			// Un cambio de formato no es un fallo: se relanza al momento,
			// sin esperar los 10 s.
			if (!output.StoppedForFormatChange)
			{
				this._logger.Warn("La grabación testigo se cortó (" + reason + "); se reintenta en 10 s");
			}
			if (output.StoppedForFormatChange)
			{
				Launch();
				return;
			}
			this._retry.Start();
		});
	}

	/// <summary>Borra las grabaciones con más días de los que marca la cota.</summary>
	void Prune()
	{
		var settings = this._settings;
		if (settings is null)
		{
			return;
		}

		try
		{
			var folder = FolderOf(settings);
			if (!Directory.Exists(folder))
			{
				return;
			}

			// Math.Max keeps at least one day, so a setting of 0 or less never deletes the current
			// recordings; with 7, files last written over 7 days ago go.
			var limit = DateTime.Now.AddDays(-Math.Max(1, settings.WitnessDays));
			// Only testigo_ files ending in .mp3 or .ts are candidates, so other files in a shared
			// folder stay.
			var old = Directory.EnumerateFiles(folder, "testigo_*.*")
				.Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
					|| f.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
				.Where(f => File.GetLastWriteTime(f) < limit)
				.ToList();
			foreach (var f in old)
			{
				File.Delete(f);
			}
			if (old.Count > 0)
			{
				this._logger.Info($"Grabación testigo: se borraron {old.Count} archivos de más de {settings.WitnessDays} días");
			}
		}
		catch (Exception ex)
		{
			// A failure ends this pass without throwing; the hourly timer tries again.
			this._logger.Warn("Grabación testigo: no se pudo limpiar la carpeta (" + ex.Message + ")");
		}
	}
}
