using System.Collections.ObjectModel;

namespace ZenvaTec.Models;

/// <summary>Un nodo del explorador de archivos: unidad, carpeta, archivo o el hijo «...» de relleno.</summary>
public sealed class FileBrowserNode
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }

    /// <summary>El hijo provisional que da el triángulo antes de leer la carpeta.</summary>
    public bool IsDummy { get; set; }

    public ObservableCollection<FileBrowserNode> Children { get; } = new();
}
