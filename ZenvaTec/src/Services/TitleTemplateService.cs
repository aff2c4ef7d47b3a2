using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Registro de las plantillas de títulos: las que trae el programa (<see cref="BuiltInTemplates"/>),
/// las del usuario (un JSON por plantilla en <c>TitleTemplates\</c> de la carpeta de datos) y los
/// títulos de vMix importados (índice <c>vmix_titles.json</c>, archivos en <see cref="VmixFolder"/>).
/// Los ids se comparan sin distinguir mayúsculas.
/// </summary>
public sealed class TitleTemplateService
{
    private readonly LoggingService _logger;
    private readonly string _userFolder;
    private readonly string _vmixIndex;
    private readonly List<TitleTemplate> _builtIn;
    private readonly List<TitleTemplate> _user = new();
    private readonly List<VmixTitleEntry> _vmix = new();
    /// <summary>The vMix index as templates, rebuilt whenever the index changes.</summary>
    private List<TitleTemplate> _vmixTemplates = new();

    /// <summary>Se guardó, borró o importó una plantilla.</summary>
    public event Action? Changed;

    public TitleTemplateService(string appDataPath, LoggingService logger)
    {
        _logger = logger;
        _userFolder = Path.Combine(appDataPath, "TitleTemplates");
        _vmixIndex = Path.Combine(appDataPath, "vmix_titles.json");
        VmixFolder = Path.Combine(appDataPath, "vmix_templates");
        _builtIn = BuiltInTemplates.Create();
        LoadUserTemplates();
        LoadVmixIndex();
    }

    /// <summary>Carpeta donde el importador copia los títulos de vMix con sus recursos.</summary>
    public string VmixFolder { get; }

    /// <summary>Todas: integradas, del usuario y de vMix, en ese orden.</summary>
    public IReadOnlyList<TitleTemplate> All()
        => _builtIn.Concat(_user).Concat(_vmixTemplates).ToList();

    public TitleTemplate? Find(string id)
        => All().FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Copia completa (campos y elementos incluidos) para que el diseñador no toque la original.</summary>
    public static TitleTemplate Clone(TitleTemplate t)
    {
        var copy = JsonConvert.DeserializeObject<TitleTemplate>(JsonConvert.SerializeObject(t))!;
        // The two paths are not serialized, so they are carried over by hand.
        copy.XamlPath = t.XamlPath;
        copy.ThumbnailPath = t.ThumbnailPath;
        return copy;
    }

    /// <summary>
    /// Id apto para archivo: minúsculas sin tildes, con guiones en lugar de todo lo demás.
    /// «Zócalo: Nombre y cargo» da «zocalo-nombre-y-cargo».
    /// </summary>
    public static string SafeId(string name)
    {
        var sb = new StringBuilder();
        foreach (char c in (name ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            // Runs of anything else collapse into one dash.
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var id = sb.ToString().Trim('-');
        return id.Length == 0 ? "plantilla" : id;
    }

    /// <summary>
    /// Guarda una plantilla del usuario. Una integrada (o una sin id propio) se guarda como plantilla
    /// nueva con un id nuevo; una del usuario se sobrescribe.
    /// </summary>
    public void SaveUserTemplate(TitleTemplate t)
    {
        var existing = _user.FindIndex(u => string.Equals(u.Id, t.Id, StringComparison.OrdinalIgnoreCase));
        var saved = t;
        if (t.BuiltIn || existing < 0)
        {
            // A built-in is never changed: its copy becomes the user's. Any other id that is empty
            // or taken by a built-in or vMix title gets a fresh one as well.
            if (t.BuiltIn) saved = Clone(t);
            saved.BuiltIn = false;
            if (saved.Id.Length == 0 || Find(saved.Id) != null) saved.Id = FreshId(saved.Name);
        }
        Directory.CreateDirectory(_userFolder);
        File.WriteAllText(FileOf(saved.Id), JsonConvert.SerializeObject(saved, Formatting.Indented));
        if (existing >= 0 && !t.BuiltIn) _user[existing] = saved;
        else _user.Add(saved);
        _logger.Info($"Plantilla guardada: «{saved.Name}» ({saved.Id})");
        Changed?.Invoke();
    }

    /// <summary>Borra una plantilla del usuario o quita un título de vMix del índice; las integradas quedan.</summary>
    public void DeleteUserTemplate(string id)
    {
        var user = _user.FindIndex(u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase));
        if (user >= 0)
        {
            var path = FileOf(_user[user].Id);
            if (File.Exists(path)) File.Delete(path);
            _logger.Info($"Plantilla borrada: «{_user[user].Name}» ({_user[user].Id})");
            _user.RemoveAt(user);
        }
        else if (_vmix.RemoveAll(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            SaveVmixIndex();
            _logger.Info($"Título de vMix quitado de la lista: {id}");
        }
        else return;
        Changed?.Invoke();
    }

    /// <summary>Agrega al índice los títulos de vMix ya copiados a <see cref="VmixFolder"/>; un id repetido se reemplaza.</summary>
    public void RegisterVmixTitles(IEnumerable<VmixTitleEntry> entries)
    {
        var list = entries.ToList();
        if (list.Count == 0) return;
        foreach (var entry in list)
        {
            _vmix.RemoveAll(v => string.Equals(v.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
            _vmix.Add(entry);
        }
        SaveVmixIndex();
        Changed?.Invoke();
    }

    private TitleTemplate FromVmix(VmixTitleEntry e) => new()
    {
        Id = e.Id,
        Name = e.Name,
        Category = e.Category,
        Fields = e.Fields,
        XamlPath = Path.Combine(VmixFolder, e.File),
        ThumbnailPath = e.Thumbnail.Length > 0 ? Path.Combine(VmixFolder, e.Thumbnail) : "",
    };

    private string FreshId(string name)
    {
        var baseId = SafeId(name);
        string id;
        do id = $"{baseId}-{Guid.NewGuid().ToString("N")[..6]}";
        while (Find(id) != null);
        return id;
    }

    private string FileOf(string id) => Path.Combine(_userFolder, SafeId(id) + ".json");

    private void LoadUserTemplates()
    {
        if (!Directory.Exists(_userFolder)) return;
        foreach (var file in Directory.GetFiles(_userFolder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var t = JsonConvert.DeserializeObject<TitleTemplate>(File.ReadAllText(file));
                if (t == null || t.Id.Length == 0) continue;
                t.BuiltIn = false;
                _user.Add(t);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Plantilla omitida, no se pudo leer {Path.GetFileName(file)}: {ex.Message}");
            }
        }
    }

    private void LoadVmixIndex()
    {
        if (!File.Exists(_vmixIndex)) return;
        try
        {
            _vmix.AddRange(JsonConvert.DeserializeObject<List<VmixTitleEntry>>(File.ReadAllText(_vmixIndex)) ?? new());
        }
        catch (Exception ex)
        {
            _logger.Warn($"No se pudo leer la lista de títulos de vMix ({ex.Message})");
        }
        _vmixTemplates = _vmix.Select(FromVmix).ToList();
    }

    private void SaveVmixIndex()
    {
        _vmixTemplates = _vmix.Select(FromVmix).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(_vmixIndex)!);
        File.WriteAllText(_vmixIndex, JsonConvert.SerializeObject(_vmix, Formatting.Indented));
    }
}
