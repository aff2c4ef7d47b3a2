namespace ZenvaTec.Models;

/// <summary>Un gráfico de pantalla: de playlist, de GC o con plantilla.</summary>
public interface IScreenGraphic
{
    /// <summary>
    /// Settable, because TemplatesController assigns the Id when it creates a template graphic.
    /// </summary>
    long Id { get; set; }
    string Name { get; }
    bool IsActive { get; }
    string KindName { get; }
}
