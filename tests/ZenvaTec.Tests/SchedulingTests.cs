using Microsoft.EntityFrameworkCore;
using ZenvaTec.Data;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>
/// The schedule, the transmission log over SQLite and the content of a scheduled break, with
/// their files in App.AppDataPath (a temporary folder, see AppDataFolder).
/// </summary>
public sealed class SchedulingTests
{
    [Fact]
    public void SchedulerFiresADailyEventOnceAtItsTime_NotOnAnExcludedDay()
    {
        var log = new LoggingService();
        var storage = new StorageService(log);
        // A time past midnight would fall on another day: start clear of it.
        var toMidnight = DateTime.Today.AddDays(1) - DateTime.Now;
        if (toMidnight < TimeSpan.FromSeconds(30)) Thread.Sleep(toMidnight + TimeSpan.FromSeconds(1));
        var now = DateTime.Now;
        // The next whole second at least one second away: the scheduler's clock is DateTime.Now.
        var at = TimeSpan.FromSeconds(Math.Ceiling(now.TimeOfDay.TotalSeconds) + 1);
        var allDays = Enum.GetValues<DayOfWeek>().ToList();
        var scheduler = new SchedulerService(storage, log);
        scheduler.AddEvent(new ScheduledEvent { Name = "Noticias", TriggerTime = at, Days = allDays });
        scheduler.AddEvent(new ScheduledEvent { Name = "Otro día", TriggerTime = at, Days = allDays.Where(d => d != now.DayOfWeek).ToList() });
        var fired = new List<(string Name, DateTime At)>();
        scheduler.EventTriggered += (_, ev) => { lock (fired) fired.Add((ev.Name, DateTime.Now)); };

        scheduler.Start();
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 30000) { lock (fired) if (fired.Count > 0) break; Thread.Sleep(20); }
            Thread.Sleep(1200);                                   // more ticks: the same time fires once
            lock (fired) Assert.Equal(["Noticias"], fired.Select(f => f.Name));
            Assert.True(fired[0].At >= now.Date + at);            // not before its time
        }
        finally { scheduler.Stop(); }

        // Saved before firing, so a restart doesn't fire it again.
        Assert.NotNull(new StorageService(log).LoadEvents().Single(e => e.Name == "Noticias").LastExecuted);
    }

    [Fact]
    public void AnAiredEntryStartedAndFinishedIsReadBackWithItsTimes_AndTheProofCountsIt()
    {
        // The schema as the program's start creates it.
        using (var db = AppDbContext.Create())
        {
            db.Database.EnsureCreated();
            AppDbContext.UpgradeSchema(db);
        }
        var service = new TransmissionLogService(new LoggingService());
        var start = new DateTime(2026, 3, 2, 10, 15, 30, 250);
        var entry = new TransmissionLogEntry
        {
            Timestamp = start, Type = "Comercial", ItemName = "Cuña verano", FilePath = "/tandas/cuna.mp3",
            PlaylistName = "Tanda 10:15", Client = "Tienda", SpotCode = "TV-01", Status = "Started",
        };

        service.Log(entry);
        Assert.NotEqual(0, entry.Id);
        Assert.Equal("Started", service.Query(start, start, 10).Single(e => e.Id == entry.Id).Status);

        entry.Finish(start.AddSeconds(25), 30);
        service.Update(entry);
        var back = service.Query(start.AddMinutes(-1), start.AddMinutes(1), 10).Single(e => e.Id == entry.Id);

        Assert.Equal((start, 25.0, "Interrupted", "TV-01"), (back.Timestamp, back.DurationPlayed, back.Status, back.SpotCode));
        Assert.Empty(service.Query(start.AddSeconds(1), start.AddMinutes(1), 10).Where(e => e.Id == entry.Id));
        Assert.Contains("Total: 1 emisiones",
            ProofOfPlayReport.Html("Radio", "Tienda", start, start, service.Query(start.Date, start.Date.AddDays(1), 100).Where(e => e.Client == "Tienda")));
    }

    [Fact]
    public void ABreakSavedWithSpotsReadsThemBackByBreakId_AndDeletingItRemovesThem()
    {
        using (var db = AppDbContext.Create())
        {
            db.Database.EnsureCreated();
            AppDbContext.UpgradeSchema(db);
        }
        var cb = new CommercialBreak { Name = "Tanda 12:00", Spots = [new() { FilePath = "/tandas/a.mp3" }, new() { FilePath = "/tandas/b.mp3", SortOrder = 1 }] };
        using (var db = AppDbContext.Create()) { db.CommercialBreaks.Add(cb); db.SaveChanges(); }

        using (var db = AppDbContext.Create())
        {
            var spots = db.CommercialSpots.Where(s => s.BreakId == cb.Id).OrderBy(s => s.SortOrder).ToList();
            Assert.Equal(["a.mp3", "b.mp3"], spots.Select(s => s.FileName));
            Assert.Equal(2, db.CommercialBreaks.Include(b => b.Spots).Single(b => b.Id == cb.Id).Spots.Count);
        }
        // As CommercialService deletes: the break alone, its spots not loaded.
        using (var db = AppDbContext.Create()) { db.CommercialBreaks.Remove(db.CommercialBreaks.Find(cb.Id)!); db.SaveChanges(); }
        using (var db = AppDbContext.Create()) Assert.Empty(db.CommercialSpots.Where(s => s.BreakId == cb.Id));
    }

    [Fact]
    public void APlaylistBreakTakesTheListsFiles_StopsASelfNestedBlock_AndMeasuresNoMissingFile()
    {
        var dir = Directory.CreateTempSubdirectory("zt-corte-").FullName;
        var spot = Path.Combine(dir, "spot.wav");
        File.WriteAllBytes(spot, [0]);
        var gone = Path.Combine(dir, "falta.mp3");
        var list = Path.Combine(dir, "corte.m3u");
        File.WriteAllText(list, $"#EXTM3U\n#EXTINF:12,Spot\n{spot}\n#EXTINF:30,Falta\n{gone}\n{list}\n");

        // As the view model builds a "Playlist de corte" event.
        var entries = BreakContent.FilesOfPlaylist(list, out int skipped);
        var cb = BreakContent.FromFiles("Corte", entries.Select(e => e.File), "Evento", AfterBreak.NextTrack, 2,
            f => entries.First(e => e.File == f).Seconds);

        // The list, then itself four levels deep; the fifth block is cut.
        Assert.Equal(1, skipped);
        Assert.Equal(10, cb.Spots.Count);
        Assert.Equal(Enumerable.Range(0, 10), cb.Spots.Select(s => s.SortOrder));
        Assert.All(cb.Spots, s => Assert.Equal(s.FilePath == spot ? 12.0 : 0.0, s.Duration));
        Assert.Equal((AfterBreak.NextTrack, 2, "Evento"), (cb.AfterBreak, cb.RewindSeconds, cb.Spots[0].LogType));
        Directory.Delete(dir, true);
    }
}
