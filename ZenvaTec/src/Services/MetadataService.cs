/*
 * Builds a MediaItem for a path, starting with the file name as title and a detected type, then
 * overwriting fields from TagLib tags when the file exists. Read failures are logged and the
 * partly filled item is still returned; ReadAsync runs the same work on the thread pool.
 */
using ZenvaTec.Models;
using TagLib;
using TagLibFile = TagLib.File;

namespace ZenvaTec.Services;

public class MetadataService
{
    private readonly LoggingService _logger;

    public MetadataService(LoggingService logger)
    {
        _logger = logger;
    }

    public MediaItem Read(string filePath)
    {
        var item = new MediaItem
        {
            FilePath = filePath,
            Title    = System.IO.Path.GetFileNameWithoutExtension(filePath),
            Type     = ZenvaTec.Helpers.MediaTypeDetector.Detect(filePath)
        };

        if (!System.IO.File.Exists(filePath))
        {
            _logger.Warn($"Archivo no encontrado al leer metadatos: {filePath}");
            // A missing file still yields an item with the name-based title and detected type,
            // never null.
            return item;
        }

        try
        {
            using var file = TagLibFile.Create(filePath);
            // A blank tag title keeps the file-name title.
            if (!string.IsNullOrWhiteSpace(file.Tag.Title))
                item.Title  = file.Tag.Title;
            item.Artist = file.Tag.FirstPerformer ?? string.Empty;
            item.Album  = file.Tag.Album ?? string.Empty;
            item.Genre  = file.Tag.FirstGenre ?? string.Empty;
            item.Year   = file.Tag.Year;
            if (file.Properties != null && file.Properties.Duration.TotalSeconds > 0)
                item.Duration = file.Properties.Duration;

            // Only the first embedded picture becomes the cover.
            if (file.Tag.Pictures != null && file.Tag.Pictures.Length > 0)
                item.CoverArt = file.Tag.Pictures[0].Data.Data;
        }
        catch (Exception ex)
        {
            // Fields assigned before the exception stay set on the returned item.
            _logger.Debug($"TagLib no pudo leer {filePath}: {ex.Message}");
        }

        return item;
    }

    public Task<MediaItem> ReadAsync(string filePath)
        => Task.Run(() => Read(filePath));
}
