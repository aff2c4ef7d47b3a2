using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>
/// The Playlist menu's organise commands on a list opened from an M3U, as PlaylistController passes
/// them the row on air.
/// </summary>
public sealed class PlaylistJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-lista-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Opens the list and waits for the background metadata pass to end.</summary>
    private PlaylistService Open(params string[] titledPaths)
    {
        var m3u = Path.Combine(_dir, "lista.m3u");
        File.WriteAllText(m3u, "#EXTM3U\n" + string.Concat(titledPaths.Select(t => $"#EXTINF:{t.Length * 10},{Path.GetFileNameWithoutExtension(t)}\n{Path.Combine(_dir, t)}\n")));
        var log = new LoggingService();
        var list = new PlaylistService(new MetadataService(log), log);
        using var done = new ManualResetEventSlim();
        list.MetadataRefreshed += (_, _) => done.Set();
        list.LoadFromM3U(m3u);
        Assert.True(done.Wait(10000));
        return list;
    }

    private static List<string> Titles(PlaylistService list) => list.Items.Select(i => i.DisplayTitle).ToList();

    [Fact]
    public void SortAndShuffleKeepTheRowOnAirAndTheLiveRowInPlace()
    {
        var list = Open("Ana.mp3", "Beto.mp3", "Zeta.mp3", "Alfa.mp3", "Omega.mp3", "Beta.mp3");
        var onAir = list.Items[1];
        onAir.Status = PlaylistItemStatus.Playing;
        list.Items[0].Status = PlaylistItemStatus.Played;
        var live = list.AddLiveInput(Guid.NewGuid(), "Cámara", TimeSpan.FromMinutes(5), null, 4);

        list.SortByTitle(onAir);
        // Above and at the row on air nothing moves; the live row splits what is sorted.
        Assert.Equal(["Ana", "Beto", "Alfa", "Zeta", "Cámara", "Beta", "Omega"], Titles(list));

        list.Shuffle(onAir);
        Assert.Same(onAir, list.Items[1]);
        Assert.Same(live, list.Items[4]);
        Assert.Equal(["Alfa", "Ana", "Beta", "Beto", "Cámara", "Omega", "Zeta"], Titles(list).Order());
        // The new order opens the round again.
        Assert.DoesNotContain(list.Items, i => i.Status == PlaylistItemStatus.Played);
    }

    [Fact]
    public void MissingFilesAreCountedAndRemoved_ButNotTheOneOnAirNorSpecialRows()
    {
        File.WriteAllBytes(Path.Combine(_dir, "esta.mp3"), [0]);
        var list = Open("esta.mp3", "falta.mp3", "alaire.mp3");
        var hora = list.AddSpecial(SpecialEntries.TimeAnnouncement());
        var (present, onAir) = (list.Items[0], list.Items[2]);

        Assert.Equal(2, list.CountMissing());
        Assert.Equal(1, list.RemoveMissing(onAir));
        Assert.Equal([present, onAir, hora], list.Items);
    }
}
