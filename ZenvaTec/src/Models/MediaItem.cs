using System.IO;

namespace ZenvaTec.Models;

/// <summary>
/// Un medio de la lista con sus metadatos: lo que leen MetadataService y M3UParser y la base de
/// PlaylistItem (que avisa de sus cambios por su cuenta).
/// </summary>
public class MediaItem
{
    public PlaylistEntryKind EntryKind { get; set; } = PlaylistEntryKind.File;
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public uint Year { get; set; }
    public TimeSpan Duration { get; set; }
    public MediaType Type { get; set; }
    public byte[]? CoverArt { get; set; }

    /// <summary>Carpeta de la que sale una entrada «al azar».</summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>Entrada del mezclador de una entrada en vivo.</summary>
    public Guid? InputId { get; set; }

    /// <summary>Hora «hasta» de una entrada en vivo o una emisora.</summary>
    public TimeSpan? Until { get; set; }

    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// The title, or the file name without extension when the title is blank. The artist is not
    /// part of it: M3UParser.Export puts it in front itself.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title : Path.GetFileNameWithoutExtension(FilePath);
}
