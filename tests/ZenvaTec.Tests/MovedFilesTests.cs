using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>
/// P12: a missing track is looked for the way RelocateThenPlay asks, with the learned moves from
/// the settings and the folders of the other tracks.
/// </summary>
public sealed class MovedFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-movido-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Touch(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void ALearnedMoveFindsTheTrack_ButNotForASiblingFolder_WhichFallsBackToTheOtherTracksFolders()
    {
        var oldFolder = Path.Combine(_dir, "Serie");
        var moved = Touch(Path.Combine("Archivo", "a.mp3"));
        List<MovedFolder> learned = [new() { OldFolder = oldFolder, NewFolder = Path.Combine(_dir, "Archivo") }];

        var found = MovedFileFinder.Find(Path.Combine(oldFolder, "a.mp3"), learned, [], CancellationToken.None);
        Assert.Equal(moved, found?.NewPath);
        Assert.Equal(oldFolder, found?.OldFolder);

        // «Serie extra» is not under «Serie»: the learned move does not take it to «Archivo extra».
        var sibling = Path.Combine(_dir, "Serie extra", "b.mp3");
        Touch(Path.Combine("Archivo extra", "b.mp3"));
        Assert.Null(MovedFileFinder.Find(sibling, learned, [], CancellationToken.None));
        var other = Touch(Path.Combine("Otra", "b.mp3"));
        Assert.Equal(other, MovedFileFinder.Find(sibling, learned, [Path.Combine(_dir, "Otra")], CancellationToken.None)?.NewPath);
    }
}
