using System;
using System.Collections.Generic;

namespace ZenvaTec.Models;

/// <summary>
/// Plantilla .gtzip importada de vMix GT. Funciona como un lower-third:
/// el motor WPF renderiza el SVG con los campos sustituidos y la superpone a la
/// salida durante show_duration; el audio de la transmisión sigue intacto.
/// La biblioteca se guarda en data/vmix_titles.json en training/fm.
/// </summary>
public sealed class VmixTitleEntry
{
    /// <summary>
    /// Starts empty; nothing in this class generates an id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Category given to templates that arrive without one.
    /// </summary>
    public string Category { get; set; } = "Importados";
    /// <summary>Ruta de la plantilla dentro de data/vmix_templates.</summary>
    public string File { get; set; } = string.Empty;
    /// <summary>Ruta de la miniatura (thumbnail.png o primer frame si era .gtvp).</summary>
    public string Thumbnail { get; set; } = string.Empty;
    /// <summary>Campos detectados en el Definition del GT (Title.Text, Image.Source, …).</summary>
    public List<TemplateField> Fields { get; set; } = new();
    /// <summary>"in" de Scenes.Scene en AnimationSettings — para la animación de entrada.</summary>
    public string In { get; set; } = string.Empty;
    /// <summary>"out" de Scenes.Scene en AnimationSettings.</summary>
    public string Out { get; set; } = string.Empty;
    /// <summary>
    /// Stays at default(DateTime) unless set when the template is imported.
    /// </summary>
    public DateTime Imported { get; set; }
}
