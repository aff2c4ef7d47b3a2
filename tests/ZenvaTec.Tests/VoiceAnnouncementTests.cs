/*
 * Tests two voice features apart from the rest of the program: TimeAnnouncer.FilesFor, which picks
 * the clips that say a time from a folder of named files, and AudioMixer's manual duck, driven by
 * reading blocks and watching IsDucking. Each test gets its own temporary folder, deleted in
 * Dispose with errors ignored.
 */
using ZenvaTec.Engine.Audio;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>Say the time (the clips TimeAnnouncer picks) and the Pisador (the program mix's manual duck).</summary>
public sealed class VoiceAnnouncementTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-voces-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void TimeVoices_HourThenMinute_OClockAlone_NothingWithoutTheHour()
    {
        // Empty files suffice since only names are matched; notas.txt and hora 17 test that other
        // files are not picked.
        foreach (var name in new[] { "hora 7.mp3", "min 30.mp3", "min 05.mp3", "h8 en punto.mp3", "hora 17.mp3", "notas.txt" })
            File.WriteAllBytes(Path.Combine(_dir, name), []);
        string[] Names(int h, int m) =>
            TimeAnnouncer.FilesFor(_dir, new DateTime(2026, 1, 1, h, m, 0)).Select(f => Path.GetFileName(f)).ToArray();

        Assert.Equal(["hora 7.mp3", "min 30.mp3"], Names(7, 30));
        Assert.Equal(["hora 7.mp3", "min 05.mp3"], Names(7, 5));
        Assert.Equal(["hora 7.mp3"], Names(7, 45));          // no minute clip: the hour alone
        // At minute 0 the hour's en punto clip is chosen alone instead of hour plus minute.
        Assert.Equal(["h8 en punto.mp3"], Names(8, 0));
        Assert.Empty(Names(1, 30));                          // "hora 17" is not the hour 1
        // A folder that does not exist gives an empty result rather than an exception.
        Assert.Empty(TimeAnnouncer.FilesFor(Path.Combine(_dir, "no"), DateTime.Now));
    }

    [Fact]
    public void TimeVoices_ShipBesideTheProgramForEveryHourAndMinute()
    {
        // Minute files may be written without a leading zero, as here (min 7), or with one, as min
        // 05 above.
        Assert.Equal((24, 59), TimeAnnouncer.Coverage(TimeAnnouncer.BundledFolder));
        Assert.Equal(["hora 0.mp3", "min 7.mp3"],
            TimeAnnouncer.FilesFor(TimeAnnouncer.BundledFolder, new DateTime(2026, 1, 1, 0, 7, 0)).Select(f => Path.GetFileName(f)));
    }

    [Fact]
    public void Pisador_DucksTheMusic_HoldsAfterRelease_ThenComesBack()
    {
        // The clock is fixed at 0, so the 500 ms hold can only be measured in samples read.
        var mix = new AudioMixer(() => 0, () => [], _ => 1f);
        var block = new float[960];                           // 10 ms of 48 kHz stereo
        void Run(int blocks) { for (int i = 0; i < blocks; i++) mix.Read(block, 0, block.Length); }

        Run(10);
        Assert.False(mix.IsDucking);
        mix.ManualDuck = true;
        Run(5);
        Assert.True(mix.IsDucking);
        mix.ManualDuck = false;
        Run(40);                                              // 400 ms, within the 500 ms hold
        Assert.True(mix.IsDucking);
        // 300 more blocks are 3 s, enough for the hold to end and the music to come back.
        Run(300);
        Assert.False(mix.IsDucking);
    }
}
