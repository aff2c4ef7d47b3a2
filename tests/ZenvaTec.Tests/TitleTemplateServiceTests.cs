using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>The title template registry: built-ins, the user's own templates and imported vMix titles, on a data folder of its own.</summary>
public sealed class TitleTemplateServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-templates-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static LoggingService Logger() => new LoggingService();

    [Fact]
    public void SavedBuiltInBecomesANewUserTemplateThatIsOverwrittenFoundDeletedAndKeptAcrossRestarts()
    {
        var service = new TitleTemplateService(_dir, Logger());
        int changed = 0;
        service.Changed += () => changed++;
        var builtIn = service.All().First(t => t.BuiltIn);
        int count = service.All().Count;

        // A built-in saved as it is: the built-in stays, the copy gets an id of its own.
        var copy = TitleTemplateService.Clone(builtIn);
        copy.Name = "Mi zócalo";
        service.SaveUserTemplate(copy);
        var mine = Assert.Single(service.All(), t => !t.BuiltIn);
        Assert.False(string.Equals(builtIn.Id, mine.Id, StringComparison.OrdinalIgnoreCase));
        Assert.Equal("Mi zócalo", mine.Name);
        Assert.Equal(builtIn.Name, service.Find(builtIn.Id)!.Name);
        Assert.True(service.Find(builtIn.Id)!.BuiltIn);

        // The designer hands back a built-in's copy unmarked and without id (TemplateDesignerDialog):
        // it is found afterwards under the id it was given.
        var designed = TitleTemplateService.Clone(builtIn);
        designed.BuiltIn = false;
        designed.Id = "";
        service.SaveUserTemplate(designed);
        Assert.NotEqual("", designed.Id);
        Assert.Same(designed, service.Find(designed.Id));
        Assert.Equal(count + 2, service.All().Count);

        // A user template saved again is overwritten, not added; ids are found in any case.
        var edit = TitleTemplateService.Clone(mine);
        edit.Name = "Mi zócalo 2";
        service.SaveUserTemplate(edit);
        Assert.Equal(count + 2, service.All().Count);
        Assert.Equal("Mi zócalo 2", service.Find(mine.Id.ToUpperInvariant())!.Name);

        var again = new TitleTemplateService(_dir, Logger());
        Assert.Equal(count + 2, again.All().Count);
        Assert.Equal("Mi zócalo 2", again.Find(mine.Id)!.Name);
        Assert.False(again.Find(mine.Id)!.BuiltIn);

        again.DeleteUserTemplate(mine.Id.ToUpperInvariant());
        again.DeleteUserTemplate(builtIn.Id);
        Assert.Null(again.Find(mine.Id));
        Assert.NotNull(again.Find(builtIn.Id));
        Assert.Null(new TitleTemplateService(_dir, Logger()).Find(mine.Id));
        Assert.Equal(3, changed);
    }

    [Fact]
    public void RegisteredVmixTitlesPointIntoTheVmixFolderReplaceTheSameIdAndSurviveARestart()
    {
        var service = new TitleTemplateService(_dir, Logger());
        VmixTitleEntry Entry(string name) => new()
        {
            Id = "vmix-" + TitleTemplateService.SafeId("Gol: Último minuto") + "-1a2b3c4d", Name = name, Category = "Marcadores",
            File = Path.Combine("pack", "gol.xaml"), Thumbnail = Path.Combine("pack", "gol.xaml.png"),
            Fields = [new TemplateField { Key = "Equipo", Default = "Local" }],
        };
        service.RegisterVmixTitles([Entry("gol")]);
        service.RegisterVmixTitles([Entry("gol 2")]);

        var t = new TitleTemplateService(_dir, Logger()).Find("VMIX-GOL-ULTIMO-MINUTO-1A2B3C4D");
        Assert.NotNull(t);
        Assert.Equal("gol 2", t.Name);
        Assert.True(t.IsXaml);
        Assert.Equal(Path.Combine(service.VmixFolder, "pack", "gol.xaml"), t.XamlPath);
        Assert.Equal(Path.Combine(service.VmixFolder, "pack", "gol.xaml.png"), t.ThumbnailPath);
        Assert.Equal("Equipo", Assert.Single(t.Fields).Key);
        Assert.Single(service.All(), x => x.IsXaml);
    }
}
