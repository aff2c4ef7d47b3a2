using ZenvaTec.Engine;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Streaming;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZenvaTec.ViewModels;

/// <summary>
/// Una pestaña del panel: un <see cref="StreamProfile"/> con el estado en vivo que enseña la
/// tarjeta.
/// </summary>
public sealed class StreamProfileItem : ViewModelBase
{
	private readonly StreamHub _hub;
	private readonly VideoFormat _program;

	public StreamProfileItem(StreamProfile profile, StreamHub hub, VideoFormat program)
	{
		Profile = profile;
		_hub = hub;
		_program = program;
		// The list is built once from the profile's destinations; later changes to that list do
		// not appear here.
		Destinations = new ObservableCollection<StreamDestinationItem>(
			profile.Destinations.Select(d => new StreamDestinationItem(d, this)));
	}

	public StreamProfile Profile { get; }
	public ObservableCollection<StreamDestinationItem> Destinations { get; }
	internal ProfileRunner? Runner => _hub.RunnerOf(Profile);

	/// <summary>Nombre de la pestaña — "TV 01".</summary>
	public string Name => Profile.Name;

	/// <summary>Con qué se contribuye: «RADIO» o «TV».</summary>
	public string TypeLabel => Profile.IsRadio ? "RADIO" : "TV";

	/// <summary>
	/// El resumen del perfil. Si la resolución pedida no cabe en la del programa, avisa de que
	/// sale a la del programa.
	/// </summary>
	public string Summary
	{
		get
		{
			// Nada que comparar cuando va sin codificar —radio o passthrough.
			return !Profile.AudioOnly && !Profile.IsPassthrough
				&& !OutputManager.FitsIn(Profile.Resolution, _program)
				? $"{Profile.Summary} · sale a {_program.Height}p, la del programa"
				: Profile.Summary;
		}
	}

	/// <summary>Cuántos destinos tiene el perfil — «2 destinos» o «3 destinos, 2 en vivo».</summary>
	public string DestinationsSummary
	{
		get
		{
			var total = Destinations.Count;
			if (total == 0)
			{
				return "sin destinos";
			}
			// Counts against the item State strings, so an NDI destination counts as live only
			// while it has receivers.
			var live = Destinations.Count(d => d.State == "live");
			var text = total == 1 ? "1 destino" : $"{total} destinos";
			return live > 0 ? $"{text}, {live} en vivo" : text;
		}
	}

	public bool IsRunning => Runner != null;

	/// <summary>verde, amarillo o apagado — en vivo solo si todas sus salidas lo están.</summary>
	public string State
	{
		get
		{
			// Runner is looked up in the hub on each read; keeping it once means every branch
			// judges the same runner.
			var runner = Runner;
			// Order matters: encoder or NDI trouble is checked before the relays, so it shows as
			// "warn" even with every relay live. With no relays at all, All returns true and a
			// healthy runner reads "live".
			return runner switch
			{
				null => "off",
				// Un fallo que no mató la unidad (el codificador o el NDI con problemas) se
				// pinta como advertencia, no como en vivo.
				_ when !runner.EncoderOk || runner.NdiProblem => "warn",
				_ when runner.Relays.All(x => x.State == RelayState.Live) => "live",
				_ => "warn"
			};
		}
	}

	/// <summary>Qué está haciendo el codificador del perfil ahora.</summary>
	public string EncoderStatus
	{
		get
		{
			var runner = Runner;
			// NeedsEncoder is checked before passthrough, so an NDI-only profile never reports a
			// passthrough state.
			return runner == null
				? "Apagado"
				// Sin codificar (solo salidas NDI): no corre FFmpeg.
				: !runner.NeedsEncoder
					? "Sin codificar: solo salidas NDI (no usa FFmpeg)"
					: Profile.IsPassthrough
						? PassthroughState(runner)
						: !runner.EncoderRunning
							? "Iniciando el codificador…"
							: runner.DirectRadio
								? $"Radio directa: un FFmpeg por destino ({Profile.AudioCodec}, sin bus)"
								: Profile.AudioOnly
									? $"Codificando audio AAC a {Profile.AudioKbps} kbps (sin video)"
									: $"Codificando {runner.EncodedFps:0.0} fps con {VideoEncoders.DisplayName(runner.VideoEncoder)}"
									  + (runner.DroppedFrames > 0 ? $" · {runner.DroppedFrames} cuadros descartados" : "");
		}
	}

	/// <summary>
	/// El estado del passthrough: el problema que lo impide, o lo que <b>está</b> saliendo ahora.
	/// </summary>
	private static string PassthroughState(ProfileRunner runner)
	{
		// A passthrough problem is shown even while the encoder is running.
		if (runner.PassthroughProblem is not null)
		{
			return runner.PassthroughProblem;
		}
		return !runner.EncoderRunning
			? "Revisando la fuente…"
			: $"Passthrough ({runner.PassthroughCodecs}) · sin gráficos, CPU mínima";
	}

	public string ToggleText => IsRunning ? "Apagar" : "Encender";
	public bool AutoStart => Profile.AutoStart;

	/// <summary>
	/// Repinta los textos vivos de la pestaña y los de sus destinos —el estado, el «esperando
	/// el audio» y el tiempo en vivo. No dispara el reinicio: se refresca sobre lo que ya hay.
	/// </summary>
	public void Refresh()
	{
		// An empty property name tells WPF that every property changed, so all bindings re-read,
		// including the time on air, which has no change event of its own.
		OnPropertyChanged(string.Empty);
		foreach (var item in Destinations)
		{
			item.Refresh();
		}
	}
}

/// <summary>
/// Un destino dentro de su pestaña, con su estado y el de su enlace.
/// </summary>
public sealed class StreamDestinationItem : ViewModelBase
{
	public StreamDestinationItem(StreamDestination destination, StreamProfileItem owner)
	{
		Destination = destination;
		Owner = owner;
	}

	public StreamDestination Destination { get; }
	public StreamProfileItem Owner { get; }

	public string Name => Destination.Name;
	public string KindName => Destination.KindName;

	/// <summary>
	/// Adónde va, como lo recibe el otro — la URL ya armada para mostrarla.
	/// </summary>
	public string Address => StreamArgs.DisplayAddress(Destination, ProfileRunner.Slug(Owner.Profile));

	/// <summary>Si la dirección se puede copiar y compartir.</summary>
	public bool CanShare => Destination.Kind is "SRTL" or "HLS" or "UDP" or "SRT" or "NDI" or "ICECAST" or "SHOUTCAST";

	/// <summary>La que se abre para mirarla: la dirección armada para SRTL, HLS, NDI y
	/// SHOUTCAST; las demás, la URL tal cual.</summary>
	public string ShareUrl => Destination.Kind is "SRTL" or "HLS" or "NDI" or "SHOUTCAST"
		? Address
		: Destination.Url;

	/// <summary>
	/// Un glifo por clase de destino.
	/// </summary>
	public string KindGlyph => Destination.Kind switch
	{
		"RTMP" => "\uE753",
		"HLS" => "\uE774",
		"ICECAST" or "SHOUTCAST" => "\uE8D6",
		"NDI" => "\uE7F4",
		_ => "\uE839"
	};

	public bool Enabled => Destination.Enabled;

	/// <summary>El enlace de ESTE destino si el perfil corre — la fase por salida vive en él.</summary>
	private DestinationRelay? Relay => Owner.Runner?.Relays.FirstOrDefault(r => r.Destination.Id == Destination.Id);

	/// <summary>El emisor NDI de ESTE destino, si se está corriendo.</summary>
	private ZenvaTec.Engine.Output.NdiOutput? Ndi => Owner.Runner?.NdiOf(Destination.Id);

	/// <summary>Falta el runtime de NDI: la salida no va a existir hasta que esté instalado.</summary>
	public bool NeedsNdiRuntime => Ndi?.State == ZenvaTec.Engine.Output.NdiState.NoRuntime;

	/// <summary>El instalador oficial del runtime — el botón lo abre.</summary>
	public static string NdiRuntimeUrl => ZenvaTec.Engine.Output.NdiOutput.RuntimeDownloadUrl;

	/// <summary>verde, amarillo o apagado, según el enlace o el emisor NDI.</summary>
	public string State => Destination.IsNdi ? NdiStateName : Relay?.State switch
	{
		RelayState.Live => "live",
		RelayState.Connecting or RelayState.Retrying => "warn",
		_ => "off"
	};

	/// <summary>
	/// A running emitter with no receivers reads "off", not "warn".
	/// </summary>
	private string NdiStateName => Ndi is not { } n ? "off" : n.State switch
	{
		ZenvaTec.Engine.Output.NdiState.Ready => n.Connections > 0 ? "live" : "off",
		ZenvaTec.Engine.Output.NdiState.NoRuntime or ZenvaTec.Engine.Output.NdiState.Failed => "warn",
		_ => "off"
	};

	private string NdiStatus()
	{
		if (Ndi is not { } ndi)
		{
			// A running profile with no emitter for this destination gets the Pro notice; a
			// stopped one reads "Listo".
			return Owner.IsRunning ? "Solo en ZenvaTec Pro" : "Listo";
		}
		return ndi.State switch
		{
			ZenvaTec.Engine.Output.NdiState.Starting => "Iniciando NDI…",
			ZenvaTec.Engine.Output.NdiState.NoRuntime => "Falta NDI Runtime: instálalo gratis desde ndi.link/NDIRedistV6",
			ZenvaTec.Engine.Output.NdiState.Failed => "NDI no sale: " + (ndi.Problem ?? "error"),
			ZenvaTec.Engine.Output.NdiState.Ready => ndi.Connections switch
			{
				1 => "Listo · 1 receptor conectado",
				> 1 => $"Listo · {ndi.Connections} receptores conectados",
				_ => "Sin receptores"
			},
			_ => "Apagado"
		};
	}

	public string StatusText
	{
		get
		{
			// Disabled wins over everything; NDI destinations then return early and never go
			// through StreamArgs.Problem.
			if (!Destination.Enabled)
			{
				return "Desactivado";
			}
			if (Destination.IsNdi)
			{
				return NdiStatus();
			}
			// Antes de conectar: si el destino está mal configurado, decirlo en vez de «Listo».
			if (StreamArgs.Problem(Destination) is { } problem)
			{
				// Upper-cases only the first character, e.g. "falta la clave" becomes "Falta la
				// clave".
				return char.ToUpper(problem[0]) + problem[1..];
			}
			var relay = Relay;
			if (relay == null)
			{
				// A running profile without a relay for this destination reads "Esperando".
				return Owner.IsRunning ? "Esperando" : "Listo";
			}
			return relay.State switch
			{
				RelayState.Live => relay.Kbps > 0
					? $"EN VIVO · {relay.Kbps:0} kbps · {Elapsed(relay.LiveSince)}"
					: "EN VIVO · " + Elapsed(relay.LiveSince),
				// Un SRTL espera a que llegue un receptor: eso no es un fallo.
				RelayState.Connecting => Destination.Kind == "SRTL"
					? "Esperando que se conecte un receptor"
					: (relay.Handshaken ? "Conectado · esperando el audio" : "Conectando…"),
				RelayState.Retrying => "Reintentando" + (relay.LastError != null ? ": " + relay.LastError : ""),
				_ => "Apagado"
			};
		}
	}

	/// <summary>
	/// DateTime.Now is local time, so LiveSince must be local too. "hh" covers only the hours
	/// within a day: 25 hours on air reads 01:00:00. A null start gives "", leaving "EN VIVO · "
	/// with nothing after it.
	/// </summary>
	private static string Elapsed(DateTime? since) =>
		since is not { } start ? "" : (DateTime.Now - start).ToString(@"hh\:mm\:ss");

	/// <summary>Repinta los textos vivos — el estado, el «esperando el audio» y el tiempo en
	/// vivo cambian solos, y sin esto quedaban clavados hasta apagar y reencender.</summary>
	public void Refresh() => OnPropertyChanged(string.Empty);
}
