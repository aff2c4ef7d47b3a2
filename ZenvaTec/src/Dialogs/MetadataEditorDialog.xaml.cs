/*
 * Shows a playlist item's title, artist, album, genre and year in text boxes. On save it writes
 * the trimmed values into the file's tags with TagLib#, then copies the same values onto the item
 * passed to the constructor, so the caller sees the changes. Saved and DialogResult become true
 * only after the file has been written.
 */
using System;
using System.IO;
using System.Windows;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using TagLib;

namespace ZenvaTec.Dialogs;

/// <summary>Editor de metadatos de archivos de música con TagLib#.</summary>
public partial class MetadataEditorDialog : Window
{
    private readonly PlaylistItem _item;
    public bool Saved { get; private set; }

    public MetadataEditorDialog(PlaylistItem item)
    {
        InitializeComponent();
        // Tamaño para cualquier resolución.
        DialogHelper.AutoSize(this, 0.32, 0.42, 420, 320, 700, 500);
        _item = item;
        TxtTitle.Text = item.Title;
        TxtArtist.Text = item.Artist;
        TxtAlbum.Text = item.Album;
        TxtGenre.Text = item.Genre;
        // A year of 0 or less shows as an empty box instead of "0".
        TxtYear.Text = item.Year > 0 ? item.Year.ToString() : "";
        LblFilePath.Text = item.FilePath;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A missing file gets a plain warning here instead of a TagLib# exception message.
        if (!System.IO.File.Exists(_item.FilePath))
        {
            ThemedMessageBox.Show("El archivo no existe o no se puede acceder.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            using var tagFile = TagLib.File.Create(_item.FilePath);
            tagFile.Tag.Title = TxtTitle.Text.Trim();
            // The single box replaces any existing list with one entry, so extra performers or
            // genres are dropped.
            tagFile.Tag.Performers = new[] { TxtArtist.Text.Trim() };
            tagFile.Tag.Album = TxtAlbum.Text.Trim();
            tagFile.Tag.Genres = new[] { TxtGenre.Text.Trim() };
            // Text that does not parse as a uint, such as "abc" or an empty box, leaves the stored
            // year unchanged.
            if (uint.TryParse(TxtYear.Text.Trim(), out var year))
                tagFile.Tag.Year = year;
            // The file is saved before the item is touched, so if writing fails the catch reports
            // it and the item keeps its old values.
            tagFile.Save();

            // Actualizar el item en memoria
            _item.Title = TxtTitle.Text.Trim();
            _item.Artist = TxtArtist.Text.Trim();
            _item.Album = TxtAlbum.Text.Trim();
            _item.Genre = TxtGenre.Text.Trim();
            if (uint.TryParse(TxtYear.Text.Trim(), out var y2))
                _item.Year = y2;
            // Notificar a la UI que DisplayTitle cambió (la fila de la playlist
            // depende de ese property y no se actualizaba).
            _item.OnPropertyChanged(nameof(PlaylistItem.DisplayTitle));

            Saved = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show($"No se pudo guardar los metadatos:\n\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
