using System.IO;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Output;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Grabación del programa a pedido (botón GRABAR): la carpeta, el nombre, el formato y la
/// calidad del diálogo de grabación, por FFmpeg como la testigo. Los formatos de solo audio
/// graban la mezcla sin imagen.
/// </summary>
public sealed class RecordingService
{
	const string OutputName = "Grabación";

	readonly MixEngine _engine;
	readonly OutputManager _outputs;
	readonly LoggingService _logger;
	FfmpegOutput? _output;
	AppSettings? _settings;
	bool _video;

	public RecordingService(MixEngine engine, OutputManager outputs, LoggingService logger)
	{
		this._engine = engine;
		this._outputs = outputs;
		this._logger = logger;
	}

	/// <summary>Dónde se graba: la carpeta elegida o, sin ella, «ZenvaTec» en Vídeos.</summary>
	public static string FolderOf(AppSettings s)
		=> !string.IsNullOrWhiteSpace(s.RecordingFolder)
			? s.RecordingFolder
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ZenvaTec");

	public bool IsRecording => this._output is not null;

	public string? CurrentFile { get; private set; }

	/// <summary>El último archivo terminado; sigue después de detener, para «Abrir».</summary>
	public string? LastFile { get; private set; }

	/// <summary>Hora local del arranque, para el cronómetro de la barra de estado.</summary>
	public DateTime StartedAt { get; private set; }

	public event EventHandler? StatusChanged;

	/// <summary>Avisos para la operadora; «Grabado: …» ofrece abrir el archivo.</summary>
	public event Action<string>? Notice;

	/// <summary>False when the recording could not start; the reason is in the log.</summary>
	public bool Start(AppSettings settings)
	{
		if (IsRecording)
		{
			return true;
		}
		this._settings = settings;
		var options = settings.Recording;
		var video = !RecordingOptions.IsAudioOnly(options.Format);
		try
		{
			var folder = FolderOf(settings);
			Directory.CreateDirectory(folder);
			var file = RecordingOptions.FreePath(folder, options.BaseName(DateTime.Now), options.Format);
			string ffmpeg = FfmpegLocator.Resolve(settings.FfmpegPath);
			string args;
			if (video)
			{
				// Never above the program: OutputManager fits the size and the rate to it.
				var format = this._outputs.Require(OutputName, OutputManager.ParseResolution(settings.RecordingResolution, this._engine.Format.Fps));
				var encoder = VideoEncoders.Resolve(settings.VideoEncoder, settings.DetectedEncoders);
				ffmpeg = FfmpegLocator.ForEncoder(settings, encoder);
				args = $"-vf scale={format.Width}:{format.Height} -r {format.Fps} "
					+ VideoEncoders.Args(encoder, settings.RecordingBitrate, false)
					+ $" -g {format.Fps * 2} " // un punto de entrada cada 2 s
					+ "-c:a aac -b:a 192k -ar 48000 ";
			}
			else
			{
				args = options.Format == "wav" ? "-c:a pcm_s16le -ar 48000 " : "-c:a libmp3lame -b:a 192k -ar 48000 ";
			}

			this._video = video;
			this._output = new FfmpegOutput(this._engine, ffmpeg, args + $"\"{file}\"", OutputName, video);
			this._output.Failed += OnFailed;
			this._output.Start();
			this.CurrentFile = file;
			this.StartedAt = DateTime.Now;
			this._logger.Info($"Grabación ({options.Format}) en {file}");
		}
		catch (Exception ex)
		{
			this._logger.Error("No se pudo iniciar la grabación", ex);
			var failed = this._output;
			this._output = null;
			if (failed is not null)
			{
				failed.Failed -= OnFailed;
				failed.Dispose();
			}
			if (video)
			{
				this._outputs.Release(OutputName);
			}
			this.CurrentFile = null;
			return false;
		}
		StatusChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}

	public void Stop()
	{
		var running = this._output;
		this._output = null;
		if (running is null)
		{
			return;
		}

		// Unhooked first, so the exit of a stopped FFmpeg is not taken for a failure.
		running.Failed -= OnFailed;
		running.Dispose();
		Finish();
		Notice?.Invoke("Grabado: " + this.LastFile);
	}

	void Finish()
	{
		if (this._video)
		{
			this._outputs.Release(OutputName);
		}
		this.LastFile = this.CurrentFile;
		this.CurrentFile = null;
		this._logger.Info("Grabación terminada: " + this.LastFile);
		StatusChanged?.Invoke(this, EventArgs.Empty);
	}

	void OnFailed(FfmpegOutput output, string reason)
	{
		// Failed comes off the UI thread; a stale output is ignored.
		System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
		{
			if (output != this._output)
			{
				return;
			}

			this._output = null;
			output.Dispose();
			Finish();
			// Un cambio de formato no es un fallo: la grabación sigue en un archivo nuevo.
			if (output.StoppedForFormatChange && this._settings is not null)
			{
				Start(this._settings);
				return;
			}
			this._logger.Warn("La grabación se cortó (" + reason + ")");
			Notice?.Invoke("La grabación se cortó: " + reason);
		});
	}
}
