/*
 * Checks ContentRules.IsMovie. An explicit Movie or Music mark decides the class. Otherwise only
 * video can be a movie, either through a length of at least MinMinutes or through a path under a
 * listed folder.
 */
using ZenvaTec.Models;

namespace ZenvaTec.Tests;

public sealed class MixRulesTests
{
    [Fact]
    public void MovieClassComesFromMarkLengthOrFolder()
    {
        var rules = new ContentRules { MinMinutes = 60, Folders = [@"D:\Pelis\"] };
        var hour = TimeSpan.FromMinutes(60);
        var short_ = TimeSpan.FromMinutes(4);

        Assert.True(rules.IsMovie(@"E:\x.mp4", true, hour, ContentKind.Auto));
        // One second short of 60 minutes is not enough.
        Assert.False(rules.IsMovie(@"E:\x.mp4", true, hour - TimeSpan.FromSeconds(1), ContentKind.Auto));
        // Folder matching ignores case and needs the whole folder name: «Peliculas» does not count
        // as being under «Pelis».
        Assert.True(rules.IsMovie(@"d:\pelis\Serie\cap1.mkv", true, short_, ContentKind.Auto));
        Assert.False(rules.IsMovie(@"D:\Peliculas\x.mkv", true, short_, ContentKind.Auto));
        // Audio is never a movie by the rules, only by the operator's mark.
        Assert.False(rules.IsMovie(@"D:\Pelis\banda.mp3", false, hour, ContentKind.Auto));
        Assert.True(rules.IsMovie(@"E:\a.mp3", false, short_, ContentKind.Movie));
        Assert.False(rules.IsMovie(@"D:\Pelis\x.mkv", true, hour, ContentKind.Music));
    }
}
