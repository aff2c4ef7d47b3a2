/*
 * Tests YouTubeLink.Normalize, which turns YouTube addresses into a plain watch link or a
 * channel's live page and gives null for anything else, and IsChannelLive, which tells channel
 * live pages apart.
 */
using ZenvaTec.Helpers;

namespace ZenvaTec.Tests;

public sealed class YouTubeLinkTests
{
    private const string Watch = "https://www.youtube.com/watch?v=dQw4w9WgXcQ";

    /// <summary>
    /// Playlist, time and si parameters are dropped, surrounding spaces and a missing scheme are
    /// accepted, shorts become watch links, a handle gets /live, and a too-short id such as corto
    /// is refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=PL1&t=42s", Watch)]
    [InlineData("  youtu.be/dQw4w9WgXcQ?si=abc ", Watch)]
    [InlineData("https://m.youtube.com/shorts/dQw4w9WgXcQ", Watch)]
    [InlineData("https://www.youtube.com/@canal", "https://www.youtube.com/@canal/live")]
    [InlineData("https://www.youtube.com/channel/UC123/live", "https://www.youtube.com/channel/UC123/live")]
    [InlineData("", null)]
    [InlineData("https://vimeo.com/watch?v=dQw4w9WgXcQ", null)]
    [InlineData("https://www.youtube.com/watch?v=corto", null)]
    public void NormalizeKeepsOnlyYouTubeLinks(string text, string? expected)
        => Assert.Equal(expected, YouTubeLink.Normalize(text));

    [Fact]
    public void OnlyChannelLiveAddressesFollowTheChannel()
    {
        Assert.True(YouTubeLink.IsChannelLive("https://www.youtube.com/@canal/live"));
        Assert.True(YouTubeLink.IsChannelLive("https://www.youtube.com/channel/UC123/live"));
        Assert.False(YouTubeLink.IsChannelLive(Watch));
        // A /live/ address with a video id normalizes to something that is not a channel live
        // page.
        Assert.False(YouTubeLink.IsChannelLive(YouTubeLink.Normalize("https://www.youtube.com/live/dQw4w9WgXcQ")!));
    }
}
