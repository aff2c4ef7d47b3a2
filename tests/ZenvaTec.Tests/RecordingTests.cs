using System.Diagnostics;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

[Collection(EngineCollection.Name)]
public class RecordingServiceTests
{
    [Fact]
    public async Task RecordsTheProgramToAFileOfTheRecordingSize()
    {
        var log = ServiceTestKit.Logger();
        using var engine = new MixEngine(new VideoFormat(1280, 720, 25), new LibVLCSharp.Shared.LibVLC("--quiet"));
        engine.Video.SetProgram(engine.AddInput(new InputDefinition { Kind = InputKind.Color, Color = "#ff0000", Layout = new InputLayout() }));
        engine.Video.Start();
        var outputs = new OutputManager(engine, log);
        var recording = new RecordingService(engine, outputs, log);
        var notices = new List<string>();
        recording.Notice += notices.Add;
        var settings = new AppSettings
        {
            RecordingFolder = Directory.CreateTempSubdirectory("rec").FullName, RecordingResolution = "480p",
            FfmpegPath = "ffmpeg", RecordingBitrate = 1000, Recording = new RecordingOptions { Format = "mkv", Chosen = true },
        };

        Assert.True(recording.Start(settings));
        Assert.True(recording.IsRecording);
        await Task.Delay(3000);
        recording.Stop();

        Assert.False(recording.IsRecording);
        Assert.Empty(outputs.Active);
        Assert.Equal(["Grabado: " + recording.LastFile], notices);
        using var probe = Process.Start(new ProcessStartInfo("ffprobe",
            $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{recording.LastFile}\"")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        Assert.Equal("854,480", (await probe.StandardOutput.ReadToEndAsync()).Trim());
    }
}
