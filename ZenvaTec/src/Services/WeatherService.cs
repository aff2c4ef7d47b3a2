using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Clima de la ciudad elegida (Reproducción → Ajustes del clima) con
/// Open-Meteo: el reloj de «Clips del clima» pone «La temperatura es de
/// {temp} grados y la humedad {hum} por ciento» tal cual, salvo que la
/// ciudad tenga los clips propios hechos con tmpN.mp3 / humN.mp3.
/// </summary>
public sealed class WeatherService
{
	/// <summary>
	/// Plantilla pedida tal cual: «la temperatura es de 23 grados y la
	/// humedad 40 por ciento», con los espacios que quiera la persona.
	/// </summary>
	public const string DefaultTemplate = "La temperatura es de {temp} grados y la humedad {hum} por ciento";

	public sealed record Reading(double TempC, int Humidity, DateTime At, string Source)
	{
		/// <remarks>Una décima, con la coma decimal del español.</remarks>
		public string Summary => $"{TempC.ToString("0.#", CultureInfo.GetCultureInfo("es"))} °C, {Humidity} %";
	}

	private readonly Func<AppSettings> _settings;
	private readonly LoggingService _logger;

	/// <remarks>El dato se reutiliza durante 15 minutos.</remarks>
	private Reading? _last;
	private Task<Reading?>? _inFlight;

	public static readonly TimeSpan Refresh = TimeSpan.FromMinutes(15);

	/// <summary>
	/// One shared client for both services; a 10 s timeout throws, which FetchAsync turns into null
	/// but SearchAsync lets reach its caller.
	/// </summary>
	private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

	public WeatherService(Func<AppSettings> settings, LoggingService logger)
	{
		this._settings = settings;
		this._logger = logger;
	}

	/// <summary>Lo último que se tiene leído.</summary>
	public Reading? Last => this._last;

	/// <summary>
	/// Coordinates 0,0 count as "no city chosen", so a place at exactly latitude 0 and longitude 0
	/// is treated as unconfigured.
	/// </summary>
	public bool IsConfigured => this._settings().WeatherManual || HasCoordinates(this._settings());

	private static bool HasCoordinates(AppSettings s)
		=> s.WeatherLatitude != 0 || s.WeatherLongitude != 0;

	/// <summary>
	/// La temperatura con la humedad de ese instante (HTTPS). Null si sale
	/// mal: el reloj pasa de la frase.
	///
	/// Sin red o con Open-Meteo caído el reloj NO se queda mudo: se sigue
	/// sirviendo el último dato leído hasta que vuelva la consulta (el de
	/// hace una hora no es el de ahora, pero el reloj nunca calla y a
	/// partir de la primera consulta correcta siempre hay un dato).
	/// </summary>
	public async Task<Reading?> GetAsync(bool force = false)
	{
		var cfg = this._settings();

		if (cfg.WeatherManual)
		{
			return new Reading(cfg.WeatherManualTemp, cfg.WeatherManualHumidity,
				DateTime.Now, "a mano");
		}

		// Manual mode has already returned, so only Open-Meteo readings are cached; a forced call
		// skips the 15-minute reuse.
		if (!force && this._last is { } cached && DateTime.Now - cached.At < Refresh)
		{
			return cached;
		}

		if (!HasCoordinates(cfg))
		{
			this._logger.Warn("Clima: no hay ciudad elegida (Reproducción → Ajustes del clima)");
			return null;
		}

		// Concurrent callers share one pending fetch; the finally clears it so the next call after
		// this one starts a new request.
		Task<Reading?> task = this._inFlight ??= FetchAsync(cfg.WeatherLatitude, cfg.WeatherLongitude);

		try
		{
			var reading = await task;
			if (reading is not null)
			{
				this._last = reading;
			}

			// A failed fetch never erases the last good reading, which may be older than Refresh;
			// null only before the first success.
			return reading ?? this._last;
		}
		finally
		{
			this._inFlight = null;
		}
	}

	private async Task<Reading?> FetchAsync(double lat, double lon)
	{
		var inv = CultureInfo.InvariantCulture;
		// Invariant culture keeps a dot as decimal separator in the query; four decimals, e.g.
		// 40.41678 becomes "40.4168".
		var url = "https://api.open-meteo.com/v1/forecast"
			+ $"?latitude={lat.ToString("0.####", inv)}&longitude={lon.ToString("0.####", inv)}"
			+ "&current=temperature_2m,relative_humidity_2m";

		try
		{
			var json = await Http.GetStringAsync(url).ConfigureAwait(false);
			var current = JObject.Parse(json)["current"]
				?? throw new FormatException("la respuesta no trae «current»");

			var temp = current.Value<double?>("temperature_2m")
				?? throw new FormatException("sin temperatura");
			var humidity = current.Value<double?>("relative_humidity_2m")
				?? throw new FormatException("sin humedad");
			// Math.Round defaults to round-half-to-even here: 40.5 % gives 40, 41.5 % gives 42.
			var reading = new Reading(temp, (int)Math.Round(humidity), DateTime.Now, "Open-Meteo");
			this._logger.Info($"Clima: Open-Meteo dice {reading.Summary} ({lat.ToString("0.##", inv)}, {lon.ToString("0.##", inv)})");
			return reading;
		}
		catch (Exception ex)
		{
			if (this._last is { } last)
			{
				this._logger.Warn($"Clima: no se pudo consultar Open-Meteo ({ex.Message}); se usa el dato de las {last.At:HH:mm}");
			}
			else
			{
				this._logger.Warn($"Clima: no se pudo consultar Open-Meteo ({ex.Message})");
			}
			return null;
		}
	}

	/// <summary>
	/// Busca una localidad por su nombre (geocoding de Open-Meteo, por
	/// HTTPS): el nombre entero y sus acentos, escapados en la dirección.
	/// </summary>
	public static async Task<List<Place>> SearchAsync(string city)
	{
		var url = "https://geocoding-api.open-meteo.com/v1/search"
			+ $"?name={Uri.EscapeDataString(city.Trim())}&count=6&language=es&format=json";

		var json = await Http.GetStringAsync(url).ConfigureAwait(false);
		var places = new List<Place>();

		// No matches means no "results" key; that yields an empty list, not an exception.
		foreach (var item in (JObject.Parse(json)["results"] as JArray) ?? new JArray())
		{
			var parts = new List<string> { item.Value<string>("name") ?? "" };
			var region = item.Value<string>("admin1");
			if (!string.IsNullOrEmpty(region))
			{
				parts.Add(region);
			}

			var country = item.Value<string>("country");
			if (!string.IsNullOrEmpty(country))
			{
				parts.Add(country);
			}

			places.Add(new Place(
				string.Join(", ", parts),
				item.Value<double>("latitude"),
				item.Value<double>("longitude")));
		}

		return places;
	}

	public sealed record Place(string Name, double Latitude, double Longitude);

	/// <summary>
	/// Los clips de la ciudad para ese instante: «tmpNN.mp3» y, si lo hay,
	/// «humNN.mp3». Vacío si no hay de la temperatura: la plantilla con las
	/// palabras hace la faena.
	/// </summary>
	public static IReadOnlyList<string> ClipsFor(string folder, Reading reading)
	{
		if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
		{
			return [];
		}

		var files = Directory.EnumerateFiles(folder)
			.Where(MediaTypeDetector.IsSupportedMedia)
			.ToList();

		// Away-from-zero matches Phrase, so the clip and the spoken number agree: 22.5 gives 23,
		// -2.5 gives -3.
		var temp = (int)Math.Round(reading.TempC, MidpointRounding.AwayFromZero);
		var tempClip = FindClip(files, "tmp|temp|temperatura", temp);
		// Humidity clip is optional, temperature is not: without it the caller falls back to the
		// worded template.
		if (tempClip is null)
		{
			return [];
		}

		var humClip = FindClip(files, "hum|humedad", reading.Humidity);
		return humClip is null ? [tempClip] : [tempClip, humClip];
	}

	/// <summary>
	/// Los números que tiene grabados la ciudad, para avisar con letras gordas si
	/// la mitad de los clips no existe: el reloj calla sin avisar y el problema
	/// aparecería horas después (el día que arranque la suspensión, a cada hora
	/// en silencio).
	/// </summary>
	public static (int Temps, int Humidities) ClipCoverage(string folder)
	{
		if (!Directory.Exists(folder))
		{
			return (0, 0);
		}

		var files = Directory.EnumerateFiles(folder).Where(MediaTypeDetector.IsSupportedMedia).ToList();
		// Counts temperatures from -20 to 50 inclusive (71 values) and humidities from 0 to 100.
		var temps = Enumerable.Range(-20, 71).Count(t => FindClip(files, "tmp|temp|temperatura", t) is not null);
		var humidities = Enumerable.Range(0, 101).Count(h => FindClip(files, "hum|humedad", h) is not null);
		return (temps, humidities);
	}

	/// <remarks>
	/// «tmp5», «temp_05» y «temperatura 5» valen igual: se ignoran los ceros a
	/// la izquierda y, para los negativos, se acepta «n5» o «-5».
	/// </remarks>
	private static string? FindClip(List<string> files, string words, int value)
	{
		// Positive values get no sign group, so "tmp-5" never matches 5; negatives accept "n5",
		// "-5", " -5" or "_-5".
		var sign = value < 0 ? "(?:n|[ _]?-)" : "";
		// Anchored at both ends: "tmp15" does not match 5, while "tmp005" does.
		var pattern = new Regex($@"^(?:{words})[ _]?{sign}0*{Math.Abs(value)}$", RegexOptions.IgnoreCase);

		// If several files match, the first in enumeration order wins.
		return files.FirstOrDefault(f => pattern.IsMatch(Path.GetFileNameWithoutExtension(f)));
	}

	/// <summary>
	/// La frase leída: {temp} es el número redondeado y bonito («23» o «menos
	/// 3»), {hum} el porcentaje y {ciudad} el nombre de la localidad hasta la
	/// primera coma. Los espacios dobles se quedan en uno.
	/// </summary>
	public static string Phrase(string template, Reading reading, string city)
	{
		var t = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template;
		var temp = (int)Math.Round(reading.TempC, MidpointRounding.AwayFromZero);
		// -0.4 rounds to 0 and reads "0"; -3.2 reads "menos 3".
		var spoken = temp < 0 ? $"menos {-temp}" : temp.ToString(CultureInfo.InvariantCulture);
		// "Madrid, Comunidad de Madrid, España" becomes "Madrid"; null city gives an empty name.
		var name = (city ?? "").Split(',')[0].Trim();

		return t.Replace("{temp}", spoken, StringComparison.OrdinalIgnoreCase)
			.Replace("{hum}", reading.Humidity.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
			.Replace("{ciudad}", name, StringComparison.OrdinalIgnoreCase)
			.Replace("  ", " ").Trim();
	}
}
