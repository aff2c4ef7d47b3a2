using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Tests;

public sealed class PlaylistM3UTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenvatec-m3u-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A list row made from an entry, field for field as PlaylistService.CreateItem does.</summary>
    private static PlaylistItem Row(MediaItem m) => new()
    {
        EntryKind = m.EntryKind, FilePath = m.FilePath, Title = m.Title, Artist = m.Artist,
        Duration = m.Duration, Type = m.Type, InputId = m.InputId, Until = m.Until, Folder = m.Folder,
    };

    [Fact]
    public void SpecialEntriesSurviveSaveAndLoad()
    {
        var input = Guid.NewGuid();
        string jingles = Path.Combine(_dir, "Jingles");
        var rows = new[]
        {
            Row(new MediaItem { FilePath = Path.Combine(_dir, "01.mp3"), Artist = "Ana", Title = "Canción", Duration = TimeSpan.FromSeconds(185) }),
            Row(new MediaItem { FilePath = Path.Combine(_dir, "Sin título.mp3"), Duration = TimeSpan.FromSeconds(61) }),
            Row(SpecialEntries.TimeAnnouncement()),
            Row(SpecialEntries.Pause(30)),
            Row(new MediaItem
            {
                EntryKind = PlaylistEntryKind.LiveInput, InputId = input, Title = "Cámara estudio",
                FilePath = "zenvatec://entrada/" + input, Duration = TimeSpan.FromMinutes(5), Until = new TimeSpan(17, 54, 0),
            }),
            Row(SpecialEntries.RandomFile(jingles)),
        };
        string path = Path.Combine(_dir, "lista.m3u8");

        M3UParser.Export(rows, path);
        var back = M3UParser.Parse(path);

        Assert.Equal(
            [PlaylistEntryKind.File, PlaylistEntryKind.File, PlaylistEntryKind.TimeAnnounce, PlaylistEntryKind.Pause,
             PlaylistEntryKind.LiveInput, PlaylistEntryKind.RandomFile],
            back.Select(i => i.EntryKind));
        // The artist goes in front of the title once, and comes back apart from it.
        Assert.Equal(("Ana", "Canción", "Canción"), (back[0].Artist, back[0].Title, back[0].DisplayTitle));
        Assert.Equal("Sin título", back[1].DisplayTitle);
        Assert.Equal(rows.Select(r => r.DisplayTitle), back.Select(i => i.DisplayTitle));
        Assert.Equal(rows.Select(r => r.Duration), back.Select(i => i.Duration));
        Assert.Equal((input, new TimeSpan(17, 54, 0)), (back[4].InputId, back[4].Until));
        Assert.Equal(jingles, back[5].Folder);
    }
}
