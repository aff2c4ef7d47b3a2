using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Output;

namespace ZenvaTec.Tests;

public class NdiRuntimeTests
{
    // No NDI runtime is installed here: every NDI user reports it as missing and carries on, without a crash.
    [Fact]
    public void MissingRuntimeGivesNoRuntimeEverywhere()
    {
        // Without a runtime the output stops before it ever reaches the engine.
        var output = new NdiOutput(null!, "Prueba");
        using var changed = new ManualResetEventSlim();
        output.Changed += changed.Set;
        output.Start();
        Assert.True(changed.Wait(5000));
        Assert.Equal(NdiState.NoRuntime, output.State);
        Assert.Equal("Falta NDI Runtime", output.Problem);

        (int Sources, string? Message) found = (-1, null);
        using var searched = new ManualResetEventSlim();
        using var finder = new NdiFinder();
        finder.Changed += (sources, message) => { found = (sources.Count, message); searched.Set(); };
        finder.Start();
        Assert.True(searched.Wait(5000));
        Assert.Equal((0, "Falta NDI Runtime (gratis): ndi.link/NDIRedistV6"), found);

        using var input = new NdiInputSource(new InputDefinition { Kind = InputKind.Ndi, Name = "NDI", Source = "PC (OBS)" },
            new VideoFormat(1280, 720, 30), () => 0, _ => (false, false));
        using var failed = new ManualResetEventSlim();
        input.StateChanged += (_, _) => { if (input.State == InputState.Error) failed.Set(); };
        input.Start();
        Assert.True(failed.Wait(5000));
        Assert.Equal(NdiInputSource.NoRuntimeText, input.LastError);
    }
}
