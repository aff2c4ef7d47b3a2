/*
 * Runs YouTubeService.DetectAsync against a shell script written as yt-dlp.exe in the test output
 * folder, which answers by its last argument: the Answer JSON for abc123def45, a bot-check error
 * for robot, and a removed-video error otherwise. It checks the parsed title, channel, duration
 * and live flag, the quality list built from the formats, and that each error becomes the matching
 * exception. The script is deleted in finally.
 */
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>yt-dlp's answers without the network: a stand-in yt-dlp beside the tests prints what
/// the real one prints for a video, a removed video and a sign-in demand.</summary>
public class YouTubeServiceTests
{
    /// <summary>
    /// One audio-only format and three video ones; the expected list has 1080 once and 720 once,
    /// labelled H.264, which only the avc1 720 format carries.
    /// </summary>
    private const string Answer = """
        {"id":"abc123def45","title":"Concierto en vivo","channel":"Canal Uno","channel_url":"https://www.youtube.com/channel/UC1",
         "webpage_url":"https://www.youtube.com/watch?v=abc123def45","live_status":"not_live","is_live":false,"duration":95.0,
         "thumbnail":"https://i.ytimg.com/vi/abc123def45/maxresdefault.jpg",
         "formats":[{"format_id":"251","vcodec":"none","acodec":"opus"},
                    {"format_id":"248","height":1080,"vcodec":"vp09.00.40.08"},
                    {"format_id":"136","height":720,"vcodec":"avc1.4d401f"},
                    {"format_id":"247","height":720,"vcodec":"vp09.00.31.08"}]}
        """;

    [Fact]
    public async Task DetectReadsYtDlpsAnswerAndTurnsItsErrorsIntoWords()
    {
        // The script needs a POSIX shell and Unix file modes, so elsewhere the test returns early
        // and passes.
        if (!OperatingSystem.IsLinux()) return;
        var tool = Path.Combine(AppContext.BaseDirectory, "yt-dlp.exe");
        var answer = Path.Combine(Directory.CreateTempSubdirectory("yt").FullName, "answer.json");
        File.WriteAllText(answer, Answer);
        // With $$ only {{answer}} is interpolated and the shell's single $ signs stay literal;
        // carriage returns are removed so the script runs even if this source has Windows line
        // ends.
        File.WriteAllText(tool, $$"""
            #!/bin/sh
            for a in "$@"; do last="$a"; done
            case "$last" in
              *abc123def45*) cat "{{answer}}" ;;
              *robot*) echo "ERROR: [youtube] robot: Sign in to confirm you're not a bot. Use --cookies-from-browser" >&2; exit 1 ;;
              *) echo "ERROR: [youtube] gone1234567: Video unavailable. This video has been removed by the uploader" >&2; exit 1 ;;
            esac
            """.Replace("\r", ""));
        // Without the execute bit the script could not be launched.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var info = await YouTubeService.DetectAsync("https://www.youtube.com/watch?v=abc123def45", CancellationToken.None);
            Assert.Equal(("Concierto en vivo", "Canal Uno", 95.0, false), (info.Title, info.Channel, info.DurationSeconds, info.IsLive));
            Assert.Equal([new YouTubeQuality("1080", "1080p"), new YouTubeQuality("720", "720p · H.264")], info.Qualities);

            var gone = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                YouTubeService.DetectAsync("https://www.youtube.com/watch?v=gone1234567", CancellationToken.None));
            // The removed-video error becomes a Spanish message, while the bot check gets its own
            // exception type.
            Assert.Equal("el video no existe o no está disponible", gone.Message);
            await Assert.ThrowsAsync<YouTubeBotException>(() =>
                YouTubeService.DetectAsync("https://www.youtube.com/watch?v=robot", CancellationToken.None));
        }
        finally
        {
            File.Delete(tool);
        }
    }
}
