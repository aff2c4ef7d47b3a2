using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

public sealed class PlaylistM3UTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenvatec-m3u-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SpecialEntriesSurviveSaveAndLoad()
    {
        var input = Guid.NewGuid();
        string jingles = Path.Combine(_dir, "Jingles");
        var log = new LoggingService();
        var list = new PlaylistService(new MetadataService(log), log);
        list.AddSpecial(new MediaItem { FilePath = Path.Combine(_dir, "01.mp3"), Artist = "Ana", Title = "Canción", Duration = TimeSpan.FromSeconds(185) });
        list.AddSpecial(new MediaItem { FilePath = Path.Combine(_dir, "Sin título.mp3"), Duration = TimeSpan.FromSeconds(61) });
        list.AddSpecial(SpecialEntries.TimeAnnouncement());
        list.AddSpecial(SpecialEntries.Pause(30));
        list.AddLiveInput(input, "Cámara estudio", TimeSpan.FromMinutes(5), new TimeSpan(17, 54, 0));
        list.AddSpecial(SpecialEntries.RandomFile(jingles));
        var rows = list.Items.ToList();
        string path = Path.Combine(_dir, "lista.m3u8");

        list.SaveToM3U(path);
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
