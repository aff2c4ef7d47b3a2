/*
 * An editor panel for the weather settings. The host calls Load with the settings object, the
 * weather service and a preview callback, then calls Apply to copy the form into the settings or
 * Revert to restore the values captured at Load. The radio buttons switch between a manual mode,
 * with a fixed temperature and humidity, and an internet mode, with coordinates that a city search
 * can fill in. Refresh and Preview both run Apply first and stop on its first problem, which
 * appears in a themed warning box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

public partial class WeatherEditor : UserControl
{
    /// <summary>
    /// The Spanish culture is used to display numbers, so 20.5 shows as "20,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es");

    private AppSettings? _settings;
    private WeatherService? _weather;
    private System.Func<Task<string?>>? _preview;
    /// <summary>
    /// JSON of Snapshot taken at Load. Until Load runs it stays empty and Revert does nothing.
    /// </summary>
    private string _original = "";
    /// <summary>
    /// Results of the last search, in the same order as the CmbPlaces items, so the selected index
    /// maps straight into this list.
    /// </summary>
    private List<WeatherService.Place> _places = [];

    public WeatherEditor() => InitializeComponent();

    public void Load(AppSettings settings, WeatherService weather, Func<Task<string?>> preview)
    {
        _settings = settings;
        _weather = weather;
        _preview = preview;
        // The snapshot is taken before any field is shown or applied. Revert therefore restores
        // the settings as they arrived, even after Apply has written into the same object.
        _original = JsonConvert.SerializeObject(Snapshot());

        RdoManual.IsChecked = _settings.WeatherManual;
        RdoInternet.IsChecked = !_settings.WeatherManual;
        TxtCity.Text = _settings.WeatherCity;
        // "0.####" keeps up to four decimals and drops trailing zeros.
        TxtLat.Text = _settings.WeatherLatitude.ToString("0.####", Es);
        TxtLon.Text = _settings.WeatherLongitude.ToString("0.####", Es);
        TxtTemp.Text = _settings.WeatherManualTemp.ToString("0.#", Es);
        TxtHum.Text = _settings.WeatherManualHumidity.ToString(Es);
        TxtTemplate.Text = string.IsNullOrWhiteSpace(_settings.WeatherTemplate)
            ? "La temperatura es de {temp} grados y la humedad {hum} por ciento"
            : _settings.WeatherTemplate;
        TxtClips.Text = _settings.WeatherVoicesFolder;

        CmbVoice.Items.Clear();
        CmbVoice.Items.Add(new ComboBoxItem
        {
            Content = "Primera en español de Windows", Tag = "",
        });
        var voices = SpeechSynth.IsAvailable ? SpeechSynth.Voices() : [];
        foreach (var voice in voices)
        {
            CmbVoice.Items.Add(new ComboBoxItem { Content = voice, Tag = voice });
        }
        // Finds the saved voice by Tag. A name that is no longer in the list falls back to the
        // first item.
        CmbVoice.SelectedItem = CmbVoice.Items.OfType<ComboBoxItem>()
                                    .FirstOrDefault(i => (string?)i.Tag == _settings.WeatherVoice) ??
                                CmbVoice.Items[0];

        // Shows one of three cases: no voices at all, a voice whose name mentions Spanish or
        // Español (empty hint, so it is hidden), or voices with no Spanish one.
        TxtVoiceHint.Text = voices.Count == 0
            ? "Windows no tiene voces para leer texto: usa clips grabados."
            : voices.Any(v => v.Contains("Spanish", System.StringComparison.OrdinalIgnoreCase) ||
                              v.Contains("Español", System.StringComparison.OrdinalIgnoreCase))
                ? ""
                : "No hay voz en español (Windows → Hora e idioma → Voz): los números saldrán en otro idioma.";
        TxtVoiceHint.Visibility = TxtVoiceHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        ShowReading(_weather.Last);
        UpdateVisibility();
    }

    /// <summary>
    /// An anonymous object holding only the weather fields. Revert's PopulateObject writes exactly
    /// these back by property name and leaves other settings untouched.
    /// </summary>
    private object Snapshot() => new
    {
        _settings!.WeatherCity, _settings.WeatherLatitude, _settings.WeatherLongitude,
        _settings.WeatherManual, _settings.WeatherManualTemp, _settings.WeatherManualHumidity,
        _settings.WeatherTemplate, _settings.WeatherVoice, _settings.WeatherVoicesFolder,
    };

    public void Revert()
    {
        if (_settings is not null && _original.Length > 0)
        {
            JsonConvert.PopulateObject(_original, _settings);
        }
    }

    private void UpdateVisibility()
    {
        var manual = RdoManual.IsChecked == true;
        InternetBlock.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        ManualBlock.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Source_Click(object sender, RoutedEventArgs e) => UpdateVisibility();

    private void ShowReading(WeatherService.Reading? r) =>
        TxtNow.Text = r is null
            ? "Sin datos todavía."
            : $"Ahora: {r.Summary} ({r.Source}, {r.At:HH:mm}).";

    private void City_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the city box runs the search. Handled stops the key from routing any further.
        if (e.Key is System.Windows.Input.Key.Return or System.Windows.Input.Key.Enter)
        {
            Search_Click(sender, e);
            e.Handled = true;
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        var city = TxtCity.Text.Trim();
        if (city.Length == 0)
        {
            return;
        }
        // The list is hidden while the search runs. If the search fails, _places keeps the
        // previous results.
        CmbPlaces.Visibility = Visibility.Collapsed;
        try
        {
            _places = await WeatherService.SearchAsync(city);
        }
        catch (System.Exception ex)
        {
            Problem("No se pudo buscar la ciudad: " + ex.Message);
            return;
        }
        if (_places.Count == 0)
        {
            Problem("No se encontró «" + city + "». Prueba sin el país, o escribe las coordenadas.");
            return;
        }
        CmbPlaces.Items.Clear();
        foreach (var place in _places)
        {
            CmbPlaces.Items.Add(
                $"{place.Name} ({place.Latitude.ToString("0.##", Es)}, {place.Longitude.ToString("0.##", Es)})");
        }
        CmbPlaces.Visibility = Visibility.Visible;
        // Selecting index 0 fires Place_Changed, which fills the city and coordinate boxes from
        // the first match.
        CmbPlaces.SelectedIndex = 0;
    }

    private void Place_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Guards against index -1, which comes from clearing the items or having no selection.
        if (CmbPlaces.SelectedIndex < 0 || CmbPlaces.SelectedIndex >= _places.Count)
        {
            return;
        }
        var place = _places[CmbPlaces.SelectedIndex];
        TxtCity.Text = place.Name;
        TxtLat.Text = place.Latitude.ToString("0.####", Es);
        TxtLon.Text = place.Longitude.ToString("0.####", Es);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The form is checked and written to the settings before the service is queried.
        var problem = Apply();
        if (problem is not null)
        {
            Problem(problem);
            return;
        }
        TxtNow.Text = "Consultando…";
        ShowReading(await _weather!.GetAsync(true));
        // If Last is still null after the call, this message replaces the text ShowReading just
        // wrote.
        if (_weather.Last is null)
        {
            TxtNow.Text = "No llegó el dato: revisa internet o las coordenadas.";
        }
    }

    private void BrowseClips_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Carpeta con los clips del clima (TMP020, TMPN003, HUM060…)",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        // A folder is rejected only when it has no temperature clips. Zero humidity clips is
        // accepted.
        var (temps, hums) = WeatherService.ClipCoverage(dialog.FolderName);
        if (temps == 0)
        {
            Problem("En esa carpeta no hay clips de temperatura (TMP000 … TMP050).");
            return;
        }
        TxtClips.Text = dialog.FolderName;
        TxtClipsHint.Text = $"{temps} temperaturas (-20 a 50 °C) y {hums} humedades (0 a 100 %) " +
                            "tienen clip. Donde falte, lee la voz de Windows.";
    }

    private void ClearClips_Click(object sender, RoutedEventArgs e) => TxtClips.Text = "";

    /// <summary>
    /// Lleva lo escrito a los ajustes. Devuelve el problema, o null.
    /// </summary>
    public string? Apply()
    {
        if (_settings is null)
        {
            return null;
        }
        var manual = RdoManual.IsChecked == true;

        if (manual)
        {
            // A dot is turned into a comma before parsing with the Spanish culture, so "21.5"
            // becomes "21,5", which parses as 21.5. The range is -60 to 60 inclusive.
            if (!double.TryParse(TxtTemp.Text.Replace('.', ','), NumberStyles.Float, Es, out var temp) ||
                temp is < -60 or > 60)
            {
                return "La temperatura a mano va de -60 a 60 °C.";
            }
            // Humidity is a whole number from 0 to 100, parsed with the current culture.
            if (!int.TryParse(TxtHum.Text, out var hum) || hum is < 0 or > 100)
            {
                return "La humedad a mano va de 0 a 100 %.";
            }
            _settings.WeatherManualTemp = temp;
            _settings.WeatherManualHumidity = hum;
        }
        else
        {
            // Coordinates are parsed the other way round: a comma becomes a dot under the
            // invariant culture, so "-34,6" gives -34.6, and the absolute limit is inclusive.
            if (!TryCoordinate(TxtLat.Text, 90, out var lat) ||
                !TryCoordinate(TxtLon.Text, 180, out var lon))
            {
                return "Busca la ciudad, o escribe latitud (-90 a 90) y longitud (-180 a 180).";
            }
            // Coordinates of 0,0 together with a typed city name count as a city that was never
            // looked up.
            if (lat == 0 && lon == 0 && TxtCity.Text.Trim().Length > 0)
            {
                return "Busca la ciudad por nombre (o escribe sus coordenadas).";
            }
            _settings.WeatherLatitude = lat;
            _settings.WeatherLongitude = lon;
        }

        if (!TxtTemplate.Text.Contains("{temp}", System.StringComparison.OrdinalIgnoreCase) &&
            !TxtTemplate.Text.Contains("{hum}", System.StringComparison.OrdinalIgnoreCase))
        {
            return "La frase tiene que llevar {temp} o {hum}.";
        }

        // The shared fields are written only after every check passes. An early return can still
        // leave temp and humidity, or latitude and longitude, already written. Values in the
        // hidden mode's block keep their old settings.
        _settings.WeatherManual = manual;
        _settings.WeatherCity = TxtCity.Text.Trim();
        _settings.WeatherTemplate = TxtTemplate.Text.Trim();
        // No selection and the default entry both store "".
        _settings.WeatherVoice = (CmbVoice.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _settings.WeatherVoicesFolder = TxtClips.Text.Trim();
        return null;
    }

    private static bool TryCoordinate(string text, double limit, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) &&
        System.Math.Abs(value) <= limit;

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        var problem = Apply();
        if (problem is not null)
        {
            Problem(problem);
            return;
        }
        // Disabled while the callback runs so a second preview cannot start. The finally block
        // turns it back on even if the callback throws.
        BtnPreview.IsEnabled = false;
        try
        {
            // The callback returns an error message, or null on success.
            var error = await _preview!();
            if (error is not null)
            {
                Problem(error);
                return;
            }
            // Manual mode shows "no data yet", and internet mode shows the latest reading.
            ShowReading(RdoManual.IsChecked == true ? null : _weather!.Last);
        }
        finally
        {
            BtnPreview.IsEnabled = true;
        }
    }

    private void Problem(string text) => ThemedMessageBox.Show(
        Window.GetWindow(this), text, "Clima", MessageBoxButton.OK, MessageBoxImage.Warning);
}
