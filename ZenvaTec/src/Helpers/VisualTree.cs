using System.Windows;
using System.Windows.Media;

namespace ZenvaTec.Helpers;

/// <summary>
/// Buscador de ancestro en el árbol visual/lógico WPF.
/// </summary>
public static class VisualTree
{
    /// <summary>
    /// Returns current itself when it already is a T. Returns null for a null start, or when the
    /// top is reached with no match.
    /// </summary>
    public static T? FindAncestor<T>(this DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T t)
                return t;

            // Los Visual suben por el árbol visual; lo que no es visual (p.ej. contenido de documentos) sube por el lógico.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return default;
    }
}
