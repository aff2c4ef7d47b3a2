using System.Windows;

namespace ZenvaTec.Services;

/// <summary>
/// Densidad de la interfaz: Compacta / Táctil. Cambia el diccionario de densidad fusionado en
/// los recursos de la aplicación.
/// </summary>
public static class DensityService
{
    public static bool IsTouch { get; private set; }

    public static void Apply(bool touch)
    {
        // Indexado: se reemplaza en su sitio el diccionario de densidad entre los fusionados
        // de la aplicación.
        var merged = Application.Current.Resources.MergedDictionaries;
        // When nothing matches, FirstOrDefault returns the default tuple and index is 0. That is
        // why the entry is checked again below before it is replaced.
        var index = merged.Select((d, i) => (d, i))
            .FirstOrDefault(x => x.d.Source?.OriginalString.Contains("Density.", StringComparison.OrdinalIgnoreCase) ?? false)
            .i;
        if (merged.Count == 0 || merged[index].Source?.OriginalString.Contains("Density.") != true)
            return;
        merged[index] = new ResourceDictionary
        {
            Source = new Uri(touch ? TouchUri : CompactUri, UriKind.Relative),
        };
        // Only set after a successful swap, so it reflects the dictionary actually loaded.
        IsTouch = touch;
    }

    private const string CompactUri = "Themes/Density.Compact.xaml";
    private const string TouchUri = "Themes/Density.Touch.xaml";
}
